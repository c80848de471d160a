/*
 * Sends image prompts over HTTP and returns the decoded image bytes. Without reference images it
 * posts JSON to /images/generations. With references it posts multipart form data to
 * /images/edits, which is allowed only for gpt-image models. Every request goes through one static
 * HttpClient to an address read from OPENAI_BASE_URL each time, and carries a bearer key.
 * Non-success replies become InvalidOperationException with the service's error message when one
 * can be parsed.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RacePaintShop.Core.Ai;

/// <summary>
/// OpenAI-Bildgenerierung (Images API). Bild→(Referenzen+Prompt)→Bild, transparenter Hintergrund.
/// </summary>
public sealed class OpenAiImageGenerator : IImageGenerator
{
    private readonly string _apiKey;
    private readonly string _model;
    /// <summary>Service address: OPENAI_BASE_URL if set (read per request), else the OpenAI address.</summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("OPENAI_BASE_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://api.openai.com/v1";
    /// <summary>
    /// Static and shared by all instances, so the three-minute timeout applies to every call,
    /// connection tests included.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    public OpenAiImageGenerator(string apiKey, string model)
    {
        _apiKey = apiKey;
        _model = model;
    }

    public string ProviderName => "OpenAI";

    /// <summary>Unterstützt die Modellfamilie gpt-image (transparenter Hintergrund, Referenzbilder)?</summary>
    public bool SupportsTransparency => _model.StartsWith("gpt-image", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the body as text before checking the status so the error message can be included. Only
    /// the first entry of "data" is used, and it must carry "b64_json", or the call throws.
    /// </summary>
    public async System.Threading.Tasks.Task<byte[]> GenerateImageAsync(
        string prompt, IReadOnlyList<byte[]>? referenceImagesPng = null,
        System.Threading.CancellationToken ct = default, Bildformat format = Bildformat.Quadrat)
    {
        // Any non-null list, even an empty one, takes the edit path.
        using var request = referenceImagesPng is null
            ? BuildGenerationRequest(prompt, format)
            : BuildEditRequest(prompt, referenceImagesPng, format);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

        using var response = await Http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"OpenAI-Fehler ({(int)response.StatusCode}): {ExtractError(body)}");

        using var doc = JsonDocument.Parse(body);
        var item = doc.RootElement.GetProperty("data")[0];
        if (item.TryGetProperty("b64_json", out var b64))
            return Convert.FromBase64String(b64.GetString()!);

        throw new InvalidOperationException("OpenAI hat kein Bild als Base64 geliefert.");
    }

    /// <summary>
    /// Breit gives 1536x1024; every other format gives 1024x1024.
    /// </summary>
    private static string Groesse(Bildformat format) => format == Bildformat.Breit ? "1536x1024" : "1024x1024";

    private HttpRequestMessage BuildGenerationRequest(string prompt, Bildformat format)
    {
        var size = Groesse(format);
        // gpt-image models get a transparent background and PNG output; other models must be asked
        // for response_format b64_json. Either way the reply is read from b64_json.
        object body = SupportsTransparency
            ? new { model = _model, prompt, size, background = "transparent", output_format = "png" }
            : new { model = _model, prompt, size, response_format = "b64_json" };

        return new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/images/generations")
        {
            Content = JsonContent.Create(body),
        };
    }

    private HttpRequestMessage BuildEditRequest(string prompt, IReadOnlyList<byte[]> referenceImagesPng, Bildformat format = Bildformat.Quadrat)
    {
        // Rejects non-gpt-image models before any request is built.
        if (!SupportsTransparency)
            throw new InvalidOperationException($"Das Modell '{_model}' unterstützt keine Referenzbilder — bitte ein gpt-image-Modell verwenden.");

        var content = new MultipartFormDataContent
        {
            { new StringContent(_model), "model" },
            { new StringContent(prompt), "prompt" },
            { new StringContent(Groesse(format)), "size" },
        };
        // Each reference becomes an "image[]" part typed image/png and named reference_0.png,
        // reference_1.png and so on, in list order.
        for (int i = 0; i < referenceImagesPng.Count; i++)
        {
            var part = new ByteArrayContent(referenceImagesPng[i]);
            part.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            content.Add(part, "image[]", $"reference_{i}.png");
        }

        return new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/images/edits") { Content = content };
    }

    /// <summary>
    /// Probes the model with GET models/{model}. Any exception, cancellation included, is turned
    /// into (false, message), so the caller gets a result instead of a throw.
    /// </summary>
    public async System.Threading.Tasks.Task<(bool ok, string message)> TestConnectionAsync(System.Threading.CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/models/{_model}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            using var response = await Http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
                return (true, $"Verbindung OK — Modell '{_model}' ist verfügbar.");

            var body = await response.Content.ReadAsStringAsync(ct);
            return (false, $"Fehler {(int)response.StatusCode}: {ExtractError(body)}");
        }
        catch (Exception ex)
        {
            return (false, $"Verbindung fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns error.message when the body is JSON with that property. A parse failure or a missing
    /// property returns the raw body, cut to 300 characters.
    /// </summary>
    private static string ExtractError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("error").GetProperty("message").GetString() ?? body;
        }
        catch { return body.Length > 300 ? body[..300] : body; }
    }
}
