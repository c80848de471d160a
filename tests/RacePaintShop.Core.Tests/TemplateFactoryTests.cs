/*
 * Checks how LiveryTemplateFactory turns an exported customskin and its region file into a new
 * template. It pairs the two files by name and suggests a source template by matching words.
 * CreateFromLivery then builds a manifest, layers and a copied region under AppPaths.Templates.
 * The AppData collection keeps these tests from running alongside others that write those folders.
 */
using ImageMagick;
using RacePaintShop.Core.Sims;

namespace RacePaintShop.Core.Tests;

[Collection("AppData")]
public class TemplateFactoryTests
{
    [Fact]
    public void ResolveLiveryPairFindsSkinAndRegion()
    {
        var d = TestData.NewDir();
        // Creates an empty file in d or the given directory and returns its path; only the names
        // matter here.
        string F(string n, string? dir = null) { var p = Path.Combine(dir ?? d, n); File.WriteAllBytes(p, []); return p; }
        var skin = F("customskin.tga");
        var region = F("CustomSkin_Region.tga");
        // The region is paired with customskin.tga regardless of letter case.
        Assert.Equal((skin, region), LiveryTemplateFactory.ResolveLiveryPair(region));
        var other = F("x_customskin.tga");
        // Any name ending in customskin.tga counts as the skin and still finds the region beside
        // it.
        Assert.Equal((other, region), LiveryTemplateFactory.ResolveLiveryPair(other));
        var lone = F("a_customskin_region.tga", TestData.NewDir());
        // A region with no skin next to it is returned as both halves of the pair.
        Assert.Equal((lone, lone), LiveryTemplateFactory.ResolveLiveryPair(lone));
        var f = F("customskin.tga", TestData.NewDir());
        Assert.Equal((f, (string?)null), LiveryTemplateFactory.ResolveLiveryPair(f));
        // A region named otherwise is no skin.
        var car = F("car_region.tga", Path.GetDirectoryName(f));
        Assert.Equal((f, car), LiveryTemplateFactory.ResolveLiveryPair(car));
    }

    /// <summary>
    /// The first two cases match on words shared with a candidate's name. The third matches the
    /// candidate's directory name, and the last matches nothing and gives null.
    /// </summary>
    [Theory]
    [InlineData("/l/Porsche 963 GTP/customskin.tga", "/t/p")]
    [InlineData("/l/corvette_amg/customskin.tga", "/t/amg")]
    [InlineData("/l/M4/customskin.tga", "/t/bmw_m4")]
    [InlineData("/l/unknown/customskin.tga", null)]
    public void SuggestsSourceTemplate(string livery, string? expected) =>
        Assert.Equal(expected, LiveryTemplateFactory.SuggestSourceTemplateDir(livery,
            [("Ferrari 499P", "/t/f"), ("BMW GT3", "/t/bmw_m4"), ("Mercedes AMG", "/t/amg"), ("Porsche 963", "/t/p")]));

    [Theory]
    [InlineData(SimType.IRacing)]
    [InlineData(SimType.LeMansUltimate)]
    public void CreatesTemplateFromCustomskin(SimType sim)
    {
        var src = sim == SimType.IRacing
            ? ExportTests.Template(sim, (LayerRole.Base, "#FFFFFF"), (LayerRole.Pattern, "#FF0000"), (LayerRole.CoverageMask, "#FFFFFF"))
            : ExportTests.Template(sim, (LayerRole.CoverageMask, "#FFFFFF"), (LayerRole.Carbon, "#101010"));
        src.Save();
        var img16 = new RasterImage(16, 16);
        img16.Fill(new RgbColor(200, 40, 10));
        var skin = Path.Combine(TestData.NewDir(), "customskin.tga");
        TgaWriter.Write32(img16, skin);
        // The region file sits next to the skin as customskin_region.tga and holds the single byte
        // 9, so its copy can be recognised.
        var region = skin.Replace("skin.", "skin_region.");
        File.WriteAllBytes(region, [9]);

        var dir = LiveryTemplateFactory.CreateFromLivery(src.Directory, skin, region, $"GT/{sim}");
        // The slash in the name becomes an underscore in the directory name, while the manifest
        // keeps the name as given.
        Assert.Equal(Path.Combine(AppPaths.Templates, $"GT_{sim}"), dir);
        var m = TemplateManifest.Load(dir);
        Assert.Equal(($"GT/{sim}", sim, skin), (m.Name, m.Sim, m.SourceFile));
        // Only Base and CoverageMask are carried over from the source template, whatever other
        // layers it had.
        Assert.Equal(new[] { LayerRole.Base, LayerRole.CoverageMask }, m.Layers.Select(l => l.Role).Order());
        Assert.Equal(9, File.ReadAllBytes(m.ImportedRegionPath!).Single());
        using (var img = new MagickImage(m.LayerPath(m.FindFirst(LayerRole.Base)!))) Assert.Equal((MagickFormat.Png, 32u), (img.Format, img.Width));

        var px = new LiveryRenderer(m).Render(new LiveryProject(), 32, forExport: true).Pixels;
        // On SimType.LeMansUltimate the export render shows the skin colour (200, 40, 10) in the
        // first pixel, stored as B, G, R, A.
        if (sim == SimType.LeMansUltimate) Assert.Equal(new byte[] { 10, 40, 200, 255 }, px[..4]);
        // A second template with the same name gets a _2 suffix instead of overwriting the first.
        Assert.Equal(dir + "_2", LiveryTemplateFactory.CreateFromLivery(src.Directory, skin, null, $"GT/{sim}"));
    }
}
