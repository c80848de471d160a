using ImageMagick;
using RacePaintShop.Core.Regions;

namespace RacePaintShop.Core.Tests;

[Collection("AppData")]
public class DesignTransferTests
{
    [Fact]
    public void OverlaysMoveByRegionAndFillsAreRebuiltWithTargetMasks()
    {
        string srcDir = TestData.NewDir(), dstDir = TestData.NewDir();
        var src = new TemplateManifest { Directory = srcDir, Width = 640, Height = 640 };
        Uv.Regions(srcDir, 64, (x, y) => x < 32 && y < 32 ? (byte)CarRegion.Hood : (byte)0);
        var dst = Uv.Manifest(dstDir, wire: false, w: 1280);
        Uv.Regions(dstDir, 64, (x, y) => x >= 32 && y >= 32 ? (byte)CarRegion.Hood : (byte)0);

        var project = new LiveryProject();
        var moved = new OverlayElement { ImagePath = "logo.png", X = 160, Y = 160 };
        var part = new OverlayElement { FillSpec = new FillSpec { ColorA = "#00FF00", PartX = 80 / 256.0, PartY = 0.5 }.ToJson() };
        var lines = new OverlayElement { FillSpec = new FillSpec { ColorA = "#FF0000", ColorB = "#FF0000", LinesOuter = true, LineThickness = 4 }.ToJson() };
        var region = new OverlayElement { FillSpec = new FillSpec { ColorA = "#0000FF", ColorB = "#0000FF", RegionIndex = (byte)CarRegion.Hood }.ToJson() };
        project.Overlays.AddRange([moved, part, lines, region]);
        DesignTransfer.AdaptOverlays(project, src, dst, new byte[0], Uv.S);

        // Same place inside the hood's box: 16 of 0..31 becomes 32 + 16/31·31 = 48 of 64.
        Assert.Equal(960, moved.X, 1.0);
        Assert.Equal(960, moved.Y, 1.0);
        Assert.Equal(2.0, moved.Scale);

        // The hood island (50..109, 108..147 of 256) in green, centred on the template.
        Assert.StartsWith(AppPaths.Generated, part.ImagePath);
        Assert.Equal((400.0, 640.0, 5.0), (part.X, part.Y, part.Scale));
        using (var img = new MagickImage(part.ImagePath))
        {
            Assert.Equal((60u, 40u), (img.Width, img.Height));
            Assert.Equal((0, 255, 0, 255), Uv.Px(img, 30, 20));
        }

        using (var img = new MagickImage(lines.ImagePath))
        {
            Assert.Equal(255, Uv.Px(img, 50, 128).A);
            Assert.Equal(0, Uv.Px(img, 80, 128).A);
            Assert.Equal(0, Uv.Px(img, 5, 5).A);
        }

        using (var img = new MagickImage(region.ImagePath))
        {
            Assert.Equal((0, 0, 255, 255), Uv.Px(img, 200, 200));
            Assert.Equal(0, Uv.Px(img, 50, 50).A);
        }
        Assert.All(new[] { part, lines, region }, e => Assert.True(File.Exists(e.ImagePath)));
    }
}
