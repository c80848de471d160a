using System.IO.Compression;
using ImageMagick;
using RacePaintShop.Core.Sims;

namespace RacePaintShop.Core.Tests;

[Collection("AppData")]
public class TemplateImportTests
{
    /// <summary>
    /// Pattern labels vary in case and carry trailing text. "Logo" gets no layer, which leaves a
    /// gap at index 8.
    /// </summary>
    static readonly string[] IRacingLabels = ["car_pattern_001", "Car_Pattern_012 stripes", "base", "carbon fiber", "car_decal",
        "wire", "mask", "Logo", "clearcoat", "paint", "base paint"];

    // Composite first (in colour: a grey one makes a greyscale PSD), then one red 8x8 layer per label, layer i at (4i, 3i).
    static string WritePsd(string dir, string name, uint width, uint height, params string[] labels)
    {
        using var psd = new MagickImageCollection { new MagickImage(MagickColors.SteelBlue, width, height) };
        for (var i = 1; i <= labels.Length; i++)
            psd.Add(new MagickImage(MagickColors.Red, 8, 8) { Label = labels[i - 1], Page = new MagickGeometry(4 * i, 3 * i, 8, 8) });
        var path = Path.Combine(dir, name + ".psd");
        psd.Write(path, MagickFormat.Psd);
        return path;
    }

    static IMagickColor<byte> Pixel(string file, int x, int y)
    {
        using var image = new MagickImage(file);
        return image.GetPixels().GetPixel(x, y).ToColor()!;
    }

    /// <summary>
    /// Gives index, role, pattern number and file as one string, so a single comparison covers all
    /// four fields.
    /// </summary>
    static string[] Layers(TemplateManifest m) => m.Layers.Select(l => $"{l.Index}:{l.Role}:{l.PatternNumber}:{l.File}").ToArray();

    [Fact]
    public void Import_IRacingPsd_WritesLayerPerKnownLabel_ThumbnailsAndManifest()
    {
        var psd = WritePsd(TestData.NewDir(), "GT3 Car", 64, 48, IRacingLabels);
        var m = TemplateImporter.Import(psd);

        // File names are the three-digit index plus the label, with spaces replaced by
        // underscores. Layers that are not patterns carry pattern number -1.
        string[] expected = ["1:Pattern:1:001_car_pattern_001.png", "2:Pattern:12:002_Car_Pattern_012_stripes.png", "3:Base:-1:003_base.png",
            "4:Carbon:-1:004_carbon_fiber.png", "5:Decal:-1:005_car_decal.png", "6:WirePreview:-1:006_wire.png", "7:GuidePreview:-1:007_mask.png",
            "9:SpecClearcoat:-1:009_clearcoat.png", "10:SpecRoughness:-1:010_paint.png", "11:SpecMetallic:-1:011_base_paint.png"];
        Assert.Equal(expected, Layers(m));
        // The folder is named after the PSD, with its space replaced by an underscore.
        Assert.Equal(Path.Combine(AppPaths.Templates, "GT3_Car"), m.Directory);
        // Layers are written at the full 64x48 canvas, not at their 8x8 size.
        using (var layer = new MagickImage(m.LayerPath(m.Layers[4])))
            Assert.Equal((64u, 48u), (layer.Width, layer.Height));
        // x 21 falls inside layer 5's x range of 20..27; x 19 lies just left of it.
        Assert.Equal(255, Pixel(m.LayerPath(m.Layers[4]), 21, 16).A);
        Assert.Equal(0, Pixel(m.LayerPath(m.Layers[4]), 19, 16).A);
        // Red pattern pixels are recoloured with the light zone colour; layer 1 sits at (4, 3), thumbnail scale 2.5.
        var thumb = Pixel(Path.Combine(m.Directory, "thumb_pattern_001.png"), 20, 17);
        Assert.Equal((235, 235, 235, 255), (thumb.R, thumb.G, thumb.B, thumb.A));
        // Thumbnails are named by the three-digit pattern number, in layer order.
        Assert.Equal(["thumb_pattern_001.png", "thumb_pattern_012.png"], m.Patterns.Select(p => p.Thumbnail!));
        Assert.True(File.Exists(Path.Combine(m.Directory, "thumb_pattern_012.png")));

        var loaded = TemplateManifest.Load(m.Directory);
        Assert.Equal(expected, Layers(loaded));
        Assert.Equal((SimType.IRacing, 64, 48, "GT3 Car.psd"), (loaded.Sim, loaded.Width, loaded.Height, loaded.SourceFile));
        // Thumbnail names survive reloading the manifest.
        Assert.Equal("thumb_pattern_012.png", loaded.Layers[1].Thumbnail);

        var dir = TestData.NewDir();
        // The upper-case ".ZIP" extension is still treated as an archive, and the PSD is found
        // inside a subfolder.
        var zip = Path.Combine(dir, "pack.ZIP");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            z.CreateEntryFromFile(psd, "inner/GT3 Car.psd");
        Assert.Equal(expected, Layers(TemplateImporter.Import(zip)));

        var noPsd = Path.Combine(dir, "empty.zip");
        using (var z = ZipFile.Open(noPsd, ZipArchiveMode.Create))
            z.CreateEntry("readme.txt");
        // An archive without a PSD throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => TemplateImporter.Import(noPsd));
    }

    [Fact]
    public void Import_LmuPsd_MergesVisibleGroupLayersAndWritesCoverageAndWire()
    {
        var m = TemplateImporter.Import(PsdStructureTests.Fixture());
        Assert.Equal(SimType.LeMansUltimate, m.Sim);
        // Layers come in the listed order, not by index; the grouped layers get indices 21 and 22
        // and file names with letter suffixes.
        Assert.Equal(["3:Carbon:-1:003_Carbon.png", "21:NumberPlates:-1:002a_NumberPlates.png", "22:ClassStickers:-1:002b_ClassStickers.png",
            "1:CoverageMask:-1:001_Coverage.png", "4:WirePreview:-1:004_Wire.png"], Layers(m));
        // 002c_CarStickers gets no file of its own.
        Assert.False(File.Exists(Path.Combine(m.Directory, "002c_CarStickers.png")));
        // The wire layer is the region source, and the coverage layer is the panel mask source.
        Assert.Equal(("004_Wire.png", "001_Coverage.png"), (m.RegionSource!.File, m.PanelMaskSource!.File));
        // The import also stores Spiegelbaender in the manifest.
        Assert.NotEmpty(TemplateManifest.Load(m.Directory).Spiegelbaender);

        string Rgba(string file, int x, int y)
        {
            var c = Pixel(Path.Combine(m.Directory, file), x, y);
            // Transparent pixels map to "-", so the colour values of empty pixels are never
            // compared.
            return c.A == 0 ? "-" : $"{c.R},{c.G},{c.B}";
        }
        Assert.Equal(["200,0,0", "-", "0,0,200", "200,200,0", "-", "255,255,255", "-", "255,255,255", "-"], [
            Rgba("003_Carbon.png", 20, 20), Rgba("003_Carbon.png", 70, 20), Rgba("002a_NumberPlates.png", 20, 70),
            Rgba("002b_ClassStickers.png", 70, 70), Rgba("002b_ClassStickers.png", 120, 70),
            Rgba("001_Coverage.png", 128, 128), Rgba("001_Coverage.png", 2, 2), Rgba("004_Wire.png", 100, 200), Rgba("004_Wire.png", 100, 100)]);
    }

    // Without a wireframe layer, LMU takes the last ungrouped layer as wire.
    [Theory]
    [InlineData(64, "Logo|Region 1", SimType.LeMansUltimate)]
    [InlineData(4096, "Logo", SimType.LeMansUltimate)]
    [InlineData(4096, "Disable|car_pattern_001", SimType.IRacing)]
    public void Import_DetectsSimByLabelsAndWidth(uint width, string labels, SimType sim)
    {
        var m = TemplateImporter.Import(WritePsd(TestData.NewDir(), "sim", width, 32, labels.Split('|')));
        // At width 4096 the labels decide the sim: "Logo" alone gives LMU and a pattern label
        // gives iRacing. Width 64 gives LMU.
        Assert.Equal(sim, m.Sim);
        Assert.Equal(sim == SimType.LeMansUltimate, Layers(m).Contains("4:WirePreview:-1:004_Wire.png"));
    }
}
