using RacePaintShop.Core.Ai;

namespace RacePaintShop.Core.Tests;

[Collection("AppData")]
public class ExtractorTests
{
    [Fact]
    public void ManualExtractor_RectEllipseWand()
    {
        var png = Pic.Png("l.png", 256, 256, "#FFFFFF",
            ("#FF0000", 40, 40, 99, 99), ("#0000FF", 150, 60, 209, 119));
        var x = new ManualLiveryExtractor(png, 128);
        // One source pixel in fractional coordinates.
        const double p = 1 / 256.0;
        // Corners may come in reverse order; the 30..110 box centres on 70, and 70/256 × 128 = 35.
        var rect = x.ExtractRect(110 * p, 110 * p, 30 * p, 30 * p, "r")!;
        var ell = x.ExtractEllipse(30 * p, 30 * p, 110 * p, 110 * p, "e")!;
        var wand = x.MagicWand(180 * p, 90 * p, 30, "w")!;
        try
        {
            // A box only 2 pixels wide is too small and yields null.
            Assert.Null(x.ExtractRect(0.5, 0.5, 0.5 + 2 * p, 0.6, "tiny"));
            Assert.Equal((35.0, 35.0, 0.5, true, DetectedElementType.Other), (rect.CenterX, rect.CenterY, rect.Scale, rect.BackgroundRemoved, rect.Detected.Type));
            Assert.Equal((0, 255), (Pic.A(rect.ImagePath, 0, 0), Pic.A(rect.ImagePath, 40, 40)));
            // The ellipse leaves corners transparent: (11,11) lies outside, (13,13) inside.
            Assert.Equal((0, 255, 255), (Pic.A(ell.ImagePath, 11, 11), Pic.A(ell.ImagePath, 40, 40), Pic.A(ell.ImagePath, 13, 13)));
            // The wand spreads from the seed over the blue square within tolerance 30; bounds end
            // exclusively at 210 and 120.
            Assert.Equal((150 * p, 60 * p, 210 * p, 120 * p), (wand.Detected.X0, wand.Detected.Y0, wand.Detected.X1, wand.Detected.Y1));
            // The wand crop has a half-transparent rim.
            Assert.Equal((127, 255), (Pic.A(wand.ImagePath, 0, 0), Pic.A(wand.ImagePath, 30, 30)));
        }
        finally { foreach (var e in new[] { rect, ell, wand }) File.Delete(e.ImagePath); }
    }

    private static RasterImage Raster(params (string, int, int, int, int)[] r)
        => RasterImage.FromPngFile(Pic.Png("r.png", 20, 20, "#FFFFFF", r));

    [Fact]
    public void BackgroundRemover_And_ContentSnapper()
    {
        // A black square with a white hole that does not touch the border.
        var img = Raster(("#000000", 5, 5, 14, 14), ("#FFFFFF", 8, 8, 11, 11));
        // Bounds are inclusive pixel indices.
        Assert.Equal(new ContentSnapper.ContentBounds(5, 5, 14, 14), ContentSnapper.FindContentBounds(img));
        Assert.True(BackgroundRemover.RemoveUniformBackground(img));
        // Index 0 is background, 110 is (10,5) on the edge, 130 is (10,6) inside, 189 is (9,9) in
        // the hole, which stays opaque because it is not connected to the border.
        Assert.Equal(new byte[] { 0, 127, 255, 255 }, new[] { 0, 110, 130, 189 }.Select(i => img.Pixels[i * 4 + 3]));
        Assert.Null(ContentSnapper.FindContentBounds(Raster(("#000000", 5, 5, 12, 14))));
        var half = Raster(("#000000", 0, 0, 9, 19));
        // Content touching the border gives no bounds and no background removal, leaving every
        // alpha at 255.
        Assert.Null(ContentSnapper.FindContentBounds(half));
        Assert.False(BackgroundRemover.RemoveUniformBackground(half));
        Assert.DoesNotContain(half.Pixels.Where((_, i) => i % 4 == 3), a => a != 255);
    }
}
