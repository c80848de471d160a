using ImageMagick;
using RacePaintShop.Core.Ai;

namespace RacePaintShop.Core.Tests;

public class PanelMaskTests
{
    private static byte[] Png(int w, int h, string bg, params (string, int, int, int, int)[] r)
        => File.ReadAllBytes(Pic.Png("p.png", w, h, bg, r));

    [Fact]
    public void BuildPng_FromWireAndCoverage_ClipsAnImage()
    {
        var dir = TestData.NewDir();
        // A wire mask is white inside the drawn outline; a coverage mask is white where the layer
        // is transparent.
        var wire = Pic.Png(Path.Combine(dir, "w.png"), 64, 64, "none", ("#000000", 16, 16, 47, 47));
        var cov = Pic.Png(Path.Combine(dir, "c.png"), 64, 64, "#000000", ("none", 10, 10, 29, 29));
        var red = Png(64, 64, "#FF0000");
        foreach (var (mask, inside, outside) in new[] {
            (PanelMask.BuildPng(wire, true, 64), 32, 5), (PanelMask.BuildPng(cov, false, 64), 20, 40) })
        {
            Assert.Equal("#FFFFFF", Pic.At(mask, inside, inside).ToHexString());
            Assert.Equal("#000000", Pic.At(mask, outside, outside).ToHexString());
            // Clipping makes pixels under black mask areas transparent.
            var clipped = PanelMask.Clip(red, mask);
            Assert.Equal(("#FF0000", 0), (Pic.At(clipped, inside, inside).ToHexString(), Pic.A(clipped, outside, outside)));
        }
    }

    [Fact]
    public void Crop_ClipMultiply_Offset_Scale()
    {
        // CropPng takes x, y, width, height and resets the page offset to 0.
        var crop = PanelMask.CropPng(Png(20, 10, "#FFFFFF", ("#00FF00", 5, 2, 5, 2)), 5, 2, 4, 3);
        using (var c = new MagickImage(crop)) Assert.Equal((4u, 3u, 0), (c.Width, c.Height, c.Page.X));
        Assert.Equal("#00FF00", Pic.At(crop, 0, 0).ToHexString());

        var mask = Png(16, 16, "#FFFFFF", ("#000000", 8, 0, 15, 15));
        // White mask areas keep the source's own alpha 0x80.
        var m = PanelMask.ClipMultiply(Png(16, 16, "#0000FF80"), mask);
        Assert.Equal(("#0000FF80", 0), (Pic.At(m, 2, 2).ToHexString(), Pic.A(m, 10, 2)));

        var white = Png(16, 16, "#FFFFFF");
        // A shift of 4 moves the red columns 0..3 to 4..7.
        var shifted = PanelMask.OffsetAndClip(Png(16, 16, "none", ("#FF0000", 0, 0, 3, 15)), 4, 0, white);
        Assert.Equal((0, 255, 0), (Pic.A(shifted, 2, 2), Pic.A(shifted, 5, 2), Pic.A(shifted, 9, 2)));
        // Scaling 0.5 about the centre leaves red at 4..11, offset 2 moves it to 6..13, and the
        // mask's black right half removes x ≥ 8.
        var half = PanelMask.OffsetScaleAndClip(Png(16, 16, "#FF0000"), 2, 0, 0.5, mask);
        Assert.Equal((0, 255, 0, 0), (Pic.A(half, 4, 8), Pic.A(half, 7, 8), Pic.A(half, 9, 8), Pic.A(half, 7, 2)));
    }
}
