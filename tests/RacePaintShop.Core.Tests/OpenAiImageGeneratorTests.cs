using ImageMagick;
using RacePaintShop.Core.Ai;

namespace RacePaintShop.Core.Tests;

/// <summary>Starts the image service stand-in on 127.0.0.1 and points OPENAI_BASE_URL at it.</summary>
public sealed class ImageServiceFixture : IAsyncLifetime
{
    private IAsyncDisposable? _app;

    public async Task InitializeAsync()
    {
        var (app, url) = await ImageService.ImageServiceStub.StartAsync();
        _app = app;
        // The variable is process-wide and is not reset on disposal.
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", url);
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

public sealed class OpenAiImageGeneratorTests : IClassFixture<ImageServiceFixture>
{
    private static OpenAiImageGenerator Gen(string model = "gpt-image-1", string key = "k") => new(key, model);

    private static MagickImage Png(byte[] bytes)
    {
        var img = new MagickImage(bytes);
        Assert.Equal(MagickFormat.Png, img.Format);
        return img;
    }

    private static byte[] Ref(MagickColor c)
    {
        using var img = new MagickImage(c, 64, 32) { Format = MagickFormat.Png };
        return img.ToByteArray();
    }

    [Fact]
    public async Task Generation_ReturnsPngOfRequestedSize()
    {
        using var q = Png(await Gen().GenerateImageAsync("car"));
        // The default format is 1024 square; Breit gives 1536 × 1024 for both models.
        Assert.Equal((1024u, 1024u), (q.Width, q.Height));
        using var b = Png(await Gen("dall-e-3").GenerateImageAsync("car", format: Bildformat.Breit));
        Assert.Equal((1536u, 1024u), (b.Width, b.Height));
    }

    [Fact]
    public async Task Edit_SendsReferencesInOrder_OnlyForGptImage()
    {
        byte[][] refs = [Ref(MagickColors.Red), Ref(MagickColors.Blue)];
        using var e = Png(await Gen().GenerateImageAsync("car", refs, format: Bildformat.Breit));
        Assert.Equal((1536u, 1024u), (e.Width, e.Height));
        // References are sent in order; the result carries the first one's red.
        Assert.Equal(MagickColors.Red, e.GetPixels().GetPixel(700, 500).ToColor());

        // dall-e-3 refuses reference images with a message naming gpt-image.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Gen("dall-e-3").GenerateImageAsync("car", refs));
        Assert.Contains("gpt-image", ex.Message);
    }

    [Fact]
    public async Task FailedRequests_ThrowWithServiceMessage()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Gen(key: "").GenerateImageAsync("car"));
        Assert.StartsWith("OpenAI-Fehler (401): Incorrect API key", ex.Message);
        // An empty reference array still counts as an edit and fails with 400.
        ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Gen().GenerateImageAsync("car", []));
        Assert.StartsWith("OpenAI-Fehler (400): No image given", ex.Message);
    }

    [Fact]
    public async Task TestConnection_KnownAndUnknownModel()
    {
        var (ok, msg) = await Gen().TestConnectionAsync();
        Assert.True(ok, msg);
        (ok, msg) = await Gen("gpt-image-9").TestConnectionAsync();
        Assert.False(ok);
        Assert.Equal("Fehler 404: The model 'gpt-image-9' does not exist or you do not have access to it.", msg);
    }
}
