using RacePaintShop.Core.Ai;

namespace RacePaintShop.Core.Tests;

/// <summary>
/// Tests in this collection share the app data folder and are not run in parallel with each other.
/// </summary>
[Collection("AppData")]
public class DecomposerTests
{
    /// <summary>
    /// Returns fixed elements and keeps the PNG it was sent, so the test can check the upscaled
    /// input.
    /// </summary>
    private sealed class Boxes(params DetectedElement[] e) : IVisionAnalyzer
    {
        public byte[]? Seen;
        public Task<IReadOnlyList<DetectedElement>> DetectElementsAsync(byte[] png, CancellationToken ct)
        { Seen = png; return Task.FromResult<IReadOnlyList<DetectedElement>>(e); }
    }

    [Fact]
    public async Task DecomposeAsync_CropsElementsWithoutBackground()
    {
        var png = Pic.Png("l.png", 256, 256, "#FFFFFF",
            ("#FF0000", 40, 40, 89, 79), ("#0000FF", 150, 150, 209, 199));
        // Boxes are fractions of the image; 0.14 × 256 ≈ 36 lies just outside the red square at
        // 40.
        var vision = new Boxes(new(DetectedElementType.Logo, "a", 0.14, 0.14, 0.36, 0.32),
            new(DetectedElementType.Emblem, "b", 0.6, 0.6, 0.8, 0.75));
        var r = await new LiveryDecomposer(vision).DecomposeAsync(png, 128, 3);
        try
        {
            // The analyzer gets a 2048-pixel-wide image although the source is only 256.
            Assert.Equal(2048u, new ImageMagick.MagickImageInfo(vision.Seen!).Width);
            var (a, b) = (r.Elements[0], r.Elements[1]);
            // Crops are written to the shared generated folder, hence the deletion in finally.
            Assert.All(r.Elements, e => Assert.Equal(AppPaths.Generated, Path.GetDirectoryName(e.ImagePath)));
            // Centres follow the coloured content, not the box: red spans 40..89, centre 65 of
            // 256, times 128/256 gives 32.5; Scale 0.5 is 128/256.
            Assert.Equal((32.5, 30.0, 0.5, true), (a.CenterX, a.CenterY, a.Scale, a.BackgroundRemoved));
            Assert.Equal((90.0, 87.5), (b.CenterX, b.CenterY));
            // The white background is removed, so the crop's corner is transparent.
            Assert.Equal(0, Pic.A(a.ImagePath, 0, 0));
            Assert.Equal("#FF0000", Pic.At(a.ImagePath, 20, 20).ToHexString());
            Assert.Equal(new RgbColor(255, 255, 255), r.BaseColors[0]);
        }
        finally { foreach (var e in r.Elements) File.Delete(e.ImagePath); }
    }

    [Fact]
    public void BaseColors_And_PaintableMask()
    {
        var dir = TestData.NewDir();
        var png = Pic.Png(Path.Combine(dir, "l.png"), 64, 64, "#FFFFFF", ("#00FF00", 0, 0, 31, 15));
        Pic.Png(Path.Combine(dir, "cov.png"), 64, 64, "#000000", ("none", 0, 0, 31, 15));
        Pic.Png(Path.Combine(dir, "full.png"), 64, 64, "#000000");
        var m = new TemplateManifest { Directory = dir, Layers = [new() { Role = LayerRole.CoverageMask, File = "cov.png" }] };
        var mask = LiveryDecomposer.TryPaintableMask(m, 64)!;
        // Transparent pixels of the coverage layer are paintable: 32 × 16 = 512 of 64 × 64.
        Assert.Equal(512, mask.Count(x => x));
        Assert.True(mask[10 * 64 + 10]);
        // With the manifest only the paintable area is sampled, giving green; without it white
        // dominates.
        var (g, w) = (LiveryDecomposer.ExtractBaseColors(png, 2, m)[0], LiveryDecomposer.ExtractBaseColors(png, 2)[0]);
        Assert.True(g.G > 250 && g.R < 8 && w.R > 250 && w.B > 250);
        // A missing file gives an empty list, not an exception.
        Assert.Empty(LiveryDecomposer.ExtractBaseColors(Path.Combine(dir, "none.png"), 2));
        Assert.Null(LiveryDecomposer.TryPaintableMask(null, 64));
        m.Layers[0].File = "full.png";
        // A coverage layer without any transparent pixel yields no mask.
        Assert.Null(LiveryDecomposer.TryPaintableMask(m, 64));
    }
}
