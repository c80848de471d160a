// Stand-in for the image generation service (OpenAI Images API), for local runs and tests; not the
// real service. It draws plain images and knows only what OpenAiImageGenerator sends:
//   every request needs "Authorization: Bearer <key>" (any non-empty key), else 401;
//   POST /v1/images/generations (JSON: model, prompt, size "WxH", ...) -> {"data":[{"b64_json": PNG}]},
//     a plain drawing of the requested size; 404 for a model it does not know;
//   POST /v1/images/edits (multipart: model, prompt, size, image[] parts) -> the same answer, made from
//     the first image part resized to the requested size; 400 without an image part;
//   GET /v1/models/{model} -> 200 for the models in Models, else 404.
// Errors carry {"error":{"message":"..."}} like the real service.
using System.Text.Json;
using ImageMagick;
using ImageMagick.Drawing;

namespace ImageService;

public static class ImageServiceStub
{
    public static readonly string[] Models = ["gpt-image-1", "gpt-image-1-mini", "dall-e-3", "dall-e-2"];

    /// <summary>Starts on 127.0.0.1:<paramref name="port"/> (0: a free port). Returns the app and its base URL ("http://127.0.0.1:PORT/v1").</summary>
    public static async Task<(WebApplication app, string baseUrl)> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            string auth = ctx.Request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth[7..].Trim().Length == 0)
                await Error(401, "Incorrect API key provided or no API key given.").ExecuteAsync(ctx);
            else
                await next(ctx);
        });

        var v1 = app.MapGroup("/v1");
        v1.MapPost("/images/generations", async (HttpRequest req) =>
        {
            JsonDocument doc;
            try { doc = await JsonDocument.ParseAsync(req.Body); }
            catch (JsonException) { return Error(400, "The body is not valid JSON."); }
            using var _ = doc;
            var root = doc.RootElement;
            var model = root.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "";
            if (!Models.Contains(model)) return UnknownModel(model);
            if (!ParseSize(root.TryGetProperty("size", out var s) ? s.GetString() : null, out var w, out var h))
                return Error(400, "Invalid value for 'size'.");

            using var img = new MagickImage(MagickColors.Transparent, (uint)w, (uint)h);
            new Drawables().FillColor(MagickColors.SteelBlue).Ellipse(w / 2.0, h / 2.0, w / 3.0, h / 3.0, 0, 360).Draw(img);
            return Png(img);
        });

        v1.MapPost("/images/edits", async (HttpRequest req) =>
        {
            if (!req.HasFormContentType) return Error(400, "Expected multipart/form-data.");
            var form = await req.ReadFormAsync();
            string model = form["model"].ToString();
            if (!Models.Contains(model)) return UnknownModel(model);
            if (!ParseSize(form["size"].ToString(), out var w, out var h))
                return Error(400, "Invalid value for 'size'.");
            var file = form.Files.FirstOrDefault(f => f.Name is "image[]" or "image");
            if (file is null) return Error(400, "No image given: send at least one 'image[]' part.");

            try
            {
                using var stream = file.OpenReadStream();
                using var img = new MagickImage(stream);
                img.Resize(new MagickGeometry((uint)w, (uint)h) { IgnoreAspectRatio = true });
                return Png(img);
            }
            catch (MagickException)
            {
                return Error(400, "The image part is not a readable image.");
            }
        });

        v1.MapGet("/models/{model}", (string model) => Models.Contains(model)
            ? Results.Json(new { id = model, @object = "model", created = 0, owned_by = "stand-in" })
            : UnknownModel(model));

        await app.StartAsync();
        return (app, app.Urls.First().TrimEnd('/') + "/v1");
    }

    private static IResult Png(MagickImage img)
    {
        img.Format = MagickFormat.Png;
        return Results.Json(new { created = 0, data = new[] { new { b64_json = Convert.ToBase64String(img.ToByteArray()) } } });
    }

    private static IResult UnknownModel(string model) => Error(404, $"The model '{model}' does not exist or you do not have access to it.");

    private static IResult Error(int status, string message) =>
        Results.Json(new { error = new { message } }, statusCode: status);

    /// <summary>"WxH" to width and height; a missing size means 1024x1024.</summary>
    private static bool ParseSize(string? size, out int w, out int h)
    {
        w = h = 1024;
        if (string.IsNullOrEmpty(size)) return true;
        var p = size.Split('x');
        return p.Length == 2 && int.TryParse(p[0], out w) && int.TryParse(p[1], out h) && w is > 0 and <= 4096 && h is > 0 and <= 4096;
    }
}
