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
        // Source hood is the top-left quarter of the 64 grid, target hood the bottom-right
        // quarter.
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
        // Scale follows the template width ratio, 1280 / 640 = 2.
        Assert.Equal(2.0, moved.Scale);

        // The hood island (50..109, 108..147 of 256) in green, centred on the template.
        Assert.StartsWith(AppPaths.Generated, part.ImagePath);
        // Centre 80/256 of 1280 is 400 and 128/256 of 1280 is 640; scale 5 is 1280/256, the grid
        // the 60×40 island was cut from.
        Assert.Equal((400.0, 640.0, 5.0), (part.X, part.Y, part.Scale));
        using (var img = new MagickImage(part.ImagePath))
        {
            Assert.Equal((60u, 40u), (img.Width, img.Height));
            Assert.Equal((0, 255, 0, 255), Uv.Px(img, 30, 20));
        }

        // LinesOuter keeps only the island outline: its edge at x = 50 is opaque, its interior at
        // x = 80 transparent.
        using (var img = new MagickImage(lines.ImagePath))
        {
            Assert.Equal(255, Uv.Px(img, 50, 128).A);
            Assert.Equal(0, Uv.Px(img, 80, 128).A);
            Assert.Equal(0, Uv.Px(img, 5, 5).A);
        }

        // The region fill is rebuilt from the target regions, so the hood colour now sits
        // bottom-right.
        using (var img = new MagickImage(region.ImagePath))
        {
            Assert.Equal((0, 0, 255, 255), Uv.Px(img, 200, 200));
            Assert.Equal(0, Uv.Px(img, 50, 50).A);
        }
        // All rebuilt fills exist as files after adapting.
        Assert.All(new[] { part, lines, region }, e => Assert.True(File.Exists(e.ImagePath)));
        }

    [Fact]
    public void WordArtIsRerenderedAndMasterVariantsAreClippedAfterCloning()
    {
        string dir = TestData.NewDir();
        var src = new TemplateManifest { Directory = TestData.NewDir(), Width = 640, Height = 640 };
        var dst = new TemplateManifest { Directory = dir, Width = 1280, Height = 1280 };
        string Master(string name, MagickColor c)
        {
            using var img = new MagickImage(c, 64, 64);
            img.Write(Path.Combine(dir, name), MagickFormat.Png32);
            return Path.Combine(dir, name);
        }
        using var mask = new MagickImage(MagickColors.Black, 64, 64);
        new ImageMagick.Drawing.Drawables().FillColor(MagickColors.White).Rectangle(0, 0, 31, 63).Draw(mask);

        var spec = new TextArtSpec { Text = "GT", FontFamily = "DejaVu-Sans", HeightPx = 40 };
        var source = new LiveryProject();
        source.Overlays.Add(new OverlayElement { ImagePath = "old.png", TextSpec = spec.ToJson(), X = 320, Y = 320, Scale = 3 });
        string m1 = Master("m1.png", MagickColors.Red), m2 = Master("m2.png", MagickColors.Blue);
        source.Overlays.Add(new OverlayElement { ImagePath = m2, Variants = [m1, m2], MasterVariants = [m1, m2] });
        // Adapting runs on the clone, so the clipped variants must be new files, not the masters.
        var project = source.CloneDesignFor("target", includeOverlays: true);
        DesignTransfer.AdaptOverlays(project, src, dst, mask.ToByteArray(MagickFormat.Png));

        var (text, ki) = (project.Overlays[0], project.Overlays[1]);
        Assert.StartsWith("textart_", Path.GetFileName(text.ImagePath));
        // Text is rerendered at twice the height, 40 to 80, so its scale drops to 1 while 320
        // moves to 640.
        Assert.Equal((80, 640.0, 640.0, 1.0), (TextArtSpec.FromJson(text.TextSpec)!.HeightPx, text.X, text.Y, text.Scale));
        Assert.Equal(2, ki.Variants.Count);
        Assert.All(ki.Variants, v => Assert.StartsWith("ki_full_", Path.GetFileName(v)));
        // The active image stays the second variant; scale 20 is 1280 / 64, the master size.
        Assert.Equal((ki.Variants[1], 20.0), (ki.ImagePath, ki.Scale));
        using var clipped = new MagickImage(ki.ImagePath);
        // The mask keeps only the left half, so (10,10) stays blue and (50,10) becomes
        // transparent.
        Assert.Equal((0, 0, 255, 255), Uv.Px(clipped, 10, 10));
        Assert.Equal(0, Uv.Px(clipped, 50, 10).A);
        // The ki_full_ names make the element infer as Ai.
        Assert.Equal(ElementKind.Ai, ElementNaming.Infer(ki));
}
}
