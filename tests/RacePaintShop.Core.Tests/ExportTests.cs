using ImageMagick;
using ImageMagick.Drawing;
using RacePaintShop.Core.Sims;

namespace RacePaintShop.Core.Tests;

public class ExportTests
{
    const int S = 32;

    /// <summary>
    /// Each layer fills its left half with the colour and leaves the right transparent; a Pattern
    /// layer also gets lime on the right.
    /// </summary>
    internal static TemplateManifest Template(SimType sim, params (LayerRole Role, string Color)[] layers)
    {
        var m = new TemplateManifest { Directory = TestData.NewDir(), Width = S, Height = S, Sim = sim };
        foreach (var (role, color) in layers)
        {
            var file = $"{m.Layers.Count}_{role}.png";
            using var img = new MagickImage(MagickColors.Transparent, S, S);
            new Drawables().FillColor(new MagickColor(color)).Rectangle(0, 0, S / 2 - 1, S - 1).Draw(img);
            if (role == LayerRole.Pattern) new Drawables().FillColor(MagickColors.Lime).Rectangle(S / 2, 0, S - 1, S - 1).Draw(img);
            img.Write(Path.Combine(m.Directory, file));
            m.Layers.Add(new TemplateLayer { Role = role, File = file, PatternNumber = 1 });
        }
        return m;
    }

    /// <summary>
    /// Checks image type 2, little-endian width and height, bit depth; the length must be exactly
    /// the 18-byte header plus raw pixels.
    /// </summary>
    static byte[] Tga(string path, int bpp)
    {
        var b = File.ReadAllBytes(path);
        Assert.Equal((2, S, S, bpp), (b[2], BitConverter.ToUInt16(b, 12), BitConverter.ToUInt16(b, 14), b[16]));
        Assert.Equal(18 + S * S * bpp / 8, b.Length);
        return b;
    }

    static LiveryProject Project() => new()
    {
        Zones = [new() { Color = "#0000FF", Finish = PaintFinish.Matt, Metallic = true }, new() { Color = "#FFFF00" }, new() { Color = "#000000" }]
    };

    static LiveryExporter.ExportResult Ir(TemplateManifest m, string root, string id, bool team = false) =>
        LiveryExporter.ExportIRacing(m, Project(), new LiveryRenderer(m), root, "car", id, team);

    [Fact]
    public void IRacingExportWritesPaintAndSpecTga()
    {
        var m = Template(SimType.IRacing, (LayerRole.Pattern, "#FF0000"), (LayerRole.SpecMetallic, "#FFF"),
            (LayerRole.SpecRoughness, "#FFF"), (LayerRole.SpecClearcoat, "#FFF"));
        var root = TestData.NewDir();
        var r = Ir(m, root, "123");
        var c = Path.Combine(root, "car");
        Assert.Equal((Path.Combine(c, "car_123.tga"), Path.Combine(c, "car_spec_123.tga")), (r.PaintFile, r.SecondFile));
        var paint = Tga(r.PaintFile, 24);
        // TGA stores BGR: red pattern pixels become zone 0 blue (255,0,0), lime ones zone 1 yellow
        // (0,255,255).
        Assert.Equal(new byte[] { 255, 0, 0, 0, 255, 255 }, paint[18..21].Concat(paint[^3..]));
        Assert.Equal(new byte[] { 0, 230, 255 }, Tga(r.SecondFile!, 24)[18..21]);
    }

    [Fact]
    public void IRacingRefusesLettersAndSkipsSpec()
    {
        var m = Template(SimType.IRacing, (LayerRole.Pattern, "#FF0000"));
        var root = TestData.NewDir();
        // An id with letters throws; team mode names the file car_team_<id>.tga and, without spec
        // layers, writes no spec file.
        Assert.Throws<ArgumentException>(() => Ir(m, root, "12a"));
        var r = Ir(m, root, "77", true);
        Assert.Null(r.SecondFile);
        Assert.Equal(new[] { "car_team_77.tga" }, Directory.GetFiles(Path.Combine(root, "car")).Select(Path.GetFileName));
    }

    [Fact]
    public void LmuExportWritesSkinAndRegion()
    {
        var m = Template(SimType.LeMansUltimate, (LayerRole.Base, "#00FF00"), (LayerRole.Carbon, "#101010"));
        var root = TestData.NewDir();
        var r = LiveryExporter.ExportLmu(m, Project(), new LiveryRenderer(m), root);
        var skin = Tga(r.PaintFile, 32);
        // LMU writes 32-bit BGRA with every sampled pixel opaque.
        Assert.Equal(new byte[] { 0, 255, 0, 255, 255, 0, 0, 255 }, skin[18..22].Concat(skin[^4..]));
        var region = Tga(r.SecondFile!, 32);
        Assert.Equal(new byte[] { 0, 0, 255, 255, 0, 0, 0, 255 }, region[18..22].Concat(region[^4..]));

        // An imported region file is copied byte for byte instead of being generated.
        File.WriteAllBytes(Path.Combine(m.Directory, "imp.tga"), [1, 2, 3]);
        m.ImportedRegionFile = "imp.tga";
        r = LiveryExporter.ExportLmu(m, Project(), new LiveryRenderer(m), root);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(r.SecondFile!));
    }
}
