/*
 * Renders livery projects through LiveryRenderer on small synthetic templates and checks pixel
 * colours. Template lays out a 64×64 grid of 8-pixel cells: the pattern layer paints cells 0 to 2
 * red, green and blue, and each role in Roles owns one cell from 8 upward. The spec layers are
 * plain white, so each sampled cell centre shows whether that layer, a zone colour or nothing was
 * drawn. The tests cover visibility flags, the zone mask, spec and region maps, the custom pattern
 * and overlay placement. Other test classes reuse At and Png.
 */
using ImageMagick;
using ImageMagick.Drawing;
using RacePaintShop.Core.Design;
using RacePaintShop.Core.Sims;

namespace RacePaintShop.Core.Tests;

public class RenderTests
{
    /// <summary>
    /// Order matters: Roles[i] is drawn into cell 8 + i, so Base, the last entry, owns cell 19, and
    /// the tests' expected arrays follow this order.
    /// </summary>
    static readonly LayerRole[] Roles = [LayerRole.Carbon, LayerRole.NumberPlates, LayerRole.ClassStickers, LayerRole.CarStickers,
        LayerRole.Markings, LayerRole.Decal, LayerRole.DecalImsa, LayerRole.Background, LayerRole.Trim,
        LayerRole.MandatoryPreview, LayerRole.WirePreview, LayerRole.Base];

    /// <summary>
    /// Writes a transparent w×h PNG with filled rectangles. Each rectangle is given as origin and
    /// size, so the -1 turns the size into an inclusive end corner.
    /// </summary>
    internal static void Png(string path, int w, int h, params (int X, int Y, int W, int H, string C)[] rects)
    {
        using var img = new MagickImage(MagickColors.Transparent, (uint)w, (uint)h);
        foreach (var r in rects) new Drawables().FillColor(new MagickColor(r.C)).Rectangle(r.X, r.Y, r.X + r.W - 1, r.Y + r.H - 1).Draw(img);
        img.Write(path, MagickFormat.Png32);
    }

    internal static string At(RasterImage r, int x, int y)
    {
        // Pixels take four bytes each in B, G, R, A order; the string reorders them to RRGGBBAA
        // hex, so pure red reads FF0000FF.
        var i = (y * r.Width + x) * 4;
        return $"{r.Pixels[i + 2]:X2}{r.Pixels[i + 1]:X2}{r.Pixels[i]:X2}{r.Pixels[i + 3]:X2}";
    }

    /// <summary>
    /// Cell k sits at column k % 8 and row k / 8 of 8-pixel cells, so k = 10 gives the origin (16,
    /// 8).
    /// </summary>
    static (int, int, int, int, string) Cell(int k, string c) => (k % 8 * 8, k / 8 * 8, 8, 8, c);
    /// <summary>
    /// Each cell gets its own colour: k = 8 gives 96 = 0x60 and 255 - 96 = 0x9F, so 604D9F.
    /// </summary>
    static string Col(int k) => $"{k * 12:X2}4D{255 - k * 12:X2}";
    /// <summary>
    /// Samples the cell centre, 4 pixels in from its origin and away from any edge.
    /// </summary>
    static string AtCell(RasterImage r, int k) => At(r, k % 8 * 8 + 4, k / 8 * 8 + 4);

    static TemplateManifest Template(SimType sim = SimType.IRacing, int width = 64)
    {
        var dir = TestData.NewDir();
        var t = new TemplateManifest { Directory = dir, Width = width, Height = width, Sim = sim };
        void Add(LayerRole role, string file, int num, params (int, int, int, int, string)[] rects)
        {
            Png(Path.Combine(dir, file), 64, 64, rects);
            t.Layers.Add(new TemplateLayer { Role = role, File = file, PatternNumber = num });
        }
        Add(LayerRole.Pattern, "p1.png", 1, Cell(0, "#FF0000"), Cell(1, "#00FF00"), Cell(2, "#0000FF"));
        // Layer files are written at 64×64 whatever width the manifest declares.
        for (var i = 0; i < Roles.Length; i++) Add(Roles[i], $"l{i}.png", -1, Cell(8 + i, "#" + Col(8 + i)));
        foreach (var r in new[] { LayerRole.SpecMetallic, LayerRole.SpecRoughness, LayerRole.SpecClearcoat })
            Add(r, r + ".png", -1, (0, 0, 64, 64, "#FFFFFF"));
        return t;
    }

    static LiveryProject Project() => new()
    {
        Zones = [new() { Color = "#102030", Metallic = true, MetallicColor = "#102030" },
            new() { Color = "#405060", Finish = PaintFinish.Matt }, new() { Color = "#708090", Finish = PaintFinish.Seidenmatt }],
    };

    [Fact]
    public void Render_RecoloursPattern_AndDrawsLayersByFlags()
    {
        var r = new LiveryRenderer(Template());
        var p = Project();
        p.ShowCarbon = p.ShowImsaDecals = true;
        var img = r.Render(p, 64, forExport: false, previewWire: true);
        // Pattern red, green and blue map to zones 0, 1 and 2. Cell 63 is empty in every layer and
        // shows zone 0's colour.
        Assert.Equal(["102030FF", "405060FF", "708090FF"], new[] { 0, 1, 2 }.Select(k => AtCell(img, k)));
        Assert.Equal("102030FF", AtCell(img, 63));
        // With ShowCarbon, ShowImsaDecals and previewWire on, every role cell from 8 to 18 shows
        // its layer colour.
        for (var k = 8; k < 19; k++) Assert.Equal(Col(k) + "FF", AtCell(img, k));
        Assert.Equal("102030FF", AtCell(img, 19)); // iRacing: the base layer is not painted over the zones

        p.ShowCarbon = p.ShowImsaDecals = p.ShowDecals = p.ShowNumberPlates = p.ShowClassStickers = p.ShowCarStickers = false;
        img = r.Render(p, 64, forExport: false, previewMandatory: false);
        // With every show flag off and previewWire not passed, only Background (cell 15) and Trim
        // (cell 16) are still drawn.
        string[] shown = ["", "", "", "", "", "", "", Col(15), Col(16), "", ""];
        for (var k = 8; k < 19; k++) Assert.Equal(shown[k - 8] is "" ? "102030FF" : shown[k - 8] + "FF", AtCell(img, k));

        img = r.Render(p, 64, forExport: true, previewWire: true);
        // For export, number plates (cell 9) and markings (cell 12) appear although
        // ShowNumberPlates is false. Both preview layers (cells 17 and 18) stay hidden even with
        // previewWire set.
        string[] export = ["", Col(9), "", "", Col(12), "", "", Col(15), Col(16), "", ""];
        for (var k = 8; k < 19; k++) Assert.Equal(export[k - 8] is "" ? "102030FF" : export[k - 8] + "FF", AtCell(img, k));
    }

    [Fact]
    public void ZoneMask_SpecMap_AndLmuRegionMap_FollowTheTemplate()
    {
        var r = new LiveryRenderer(Template());
        var p = Project();
        using var mask = new MagickImage(r.RenderZoneMaskPng(p, 1, 64));
        var grey = mask.GetPixels().ToByteArray("R")!;
        // The index k / 8 * 8 * 64 + 4 * 64 + k % 8 * 8 + 4 is the centre of cell k in the 64-wide
        // grey plane; only cell 1, the green pattern cell, belongs to zone 1.
        Assert.Equal([0, 255, 0, 0], new[] { 0, 1, 2, 63 }.Select(k => grey[k / 8 * 8 * 64 + 4 * 64 + k % 8 * 8 + 4]).Select(b => (int)b));

        // Spec map: R = metallic, G = roughness, B = clearcoat of each zone's finish.
        var spec = r.RenderSpecMap(p);
        // Cells 0 to 2 follow the three zones' finishes, while cell 63, outside the pattern,
        // matches the all-white spec layers.
        Assert.Equal(["FF19FFFF", "00E600FF", "007864FF", "FFFFFFFF"], new[] { 0, 1, 2, 63 }.Select(k => AtCell(spec, k)));

        var region = r.RenderLmuRegionMap();
        // A non-square layer file is stretched to the square size.
        var breit = RasterImage.FromPngFile(Pic.Png(Path.Combine(TestData.NewDir(), "w.png"), 32, 16, "#FF0000"), 16);
        // Pic.Png writes a 32×16 file; asked for size 16, FromPngFile returns 16×16.
        Assert.Equal((16, 16), (breit.Width, breit.Height));
        // Cells 8 to 13 are the Carbon, NumberPlates, ClassStickers, CarStickers, Markings and
        // Decal layers, in Roles order.
        Assert.Equal(["FF0000FF", "FFFFFFFF", "FFFFFFFF", "FFFFFFFF", "FFFFFFFF", "000000FF"],
            new[] { 8, 9, 10, 11, 12, 13 }.Select(k => AtCell(region, k)));

        // Two zones: the pattern's third channel belongs to the last zone, in the mask as in Render.
        p.Zones.RemoveAt(2);
        using var zwei = new MagickImage(r.RenderZoneMaskPng(p, 1, 64));
        // Row 4, column 20 is the centre of cell 2, the blue pattern cell. With zone 2 removed it
        // counts for zone 1, now the last zone, so the mask reads 255 there.
        Assert.Equal(255, zwei.GetPixels().ToByteArray("R")![4 * 64 + 20]);
    }

    [Fact]
    public void Render_Lmu_PaintsBase_AndCustomPattern()
    {
        var t = Template(SimType.LeMansUltimate);
        var custom = Path.Combine(t.Directory, "custom.png");
        // The custom pattern fills the lower half with yellow over x 0..47 and cyan over x 48..63,
        // leaving the top transparent. With CustomZoneCount 2 these map to zones 0 and 1.
        Png(custom, 64, 64, (0, 32, 48, 32, "#FFFF00"), (48, 32, 16, 32, "#00FFFF"));
        var p = Project();
        p.CustomPatternPath = custom;
        p.CustomZoneCount = 2;
        var r = new LiveryRenderer(t);
        var img = r.Render(p, 64, forExport: true);
        // Cell 19 is the Base layer, which is drawn on SimType.LeMansUltimate, unlike in the first
        // test.
        Assert.Equal(Col(19) + "FF", AtCell(img, 19));
        Assert.Equal("102030FF", AtCell(img, 0)); // no template pattern recolouring in LMU
        Assert.Equal("102030FF", At(img, 10, 50));
        Assert.Equal("405060FF", At(img, 56, 50));
        using var mask = new MagickImage(r.RenderZoneMaskPng(p, 1, 64));
        var grey = mask.GetPixels().ToByteArray("R")!;
        // The indices are y * 64 + x for (10,10), (10,50) and (56,50); only the cyan area is in
        // the zone 1 mask.
        Assert.Equal([0, 0, 255], new[] { 10 * 64 + 10, 50 * 64 + 10, 50 * 64 + 56 }.Select(i => (int)grey[i]));
    }

    [Fact]
    public void Render_Overlays_PlacedScaledRotatedBlendedErasedAndColourMapped()
    {
        // Template width 128, render size 64: overlay positions and scales halve.
        var t = new TemplateManifest { Directory = TestData.NewDir(), Width = 128, Height = 128 };
        Png(Path.Combine(t.Directory, "c.png"), 128, 128, (0, 96, 128, 32, "#333333"));
        t.Layers.Add(new TemplateLayer { Role = LayerRole.Carbon, File = "c.png" });
        string Img(string name, int w, int h, string c) { var f = Path.Combine(t.Directory, name); Png(f, w, h, (0, 0, w, h, c)); return f; }
        var map = Path.Combine(t.Directory, "map.png");
        // 16×16 index map with columns 0..7 at index 1 and columns 8..15 at index 2; with Zonen 3
        // these take the colours of zones 1 and 2.
        Farbkarte.Speichern(new ZonePattern { Width = 16, Height = 16, Palette = [],
            ZoneIndex = Enumerable.Range(0, 256).Select(i => (byte)(i % 16 < 8 ? 1 : 2)).ToArray() }, map);
        var p = Project();
        p.ShowCarbon = true;
        p.Overlays = [
            new() { ImagePath = Img("red.png", 16, 16, "#FF0000"), X = 32, Y = 32 },
            new() { ImagePath = Img("blue.png", 16, 16, "#0000FF"), X = 96, Y = 32, Opacity = 0.5 },
            new() { ImagePath = Img("green.png", 16, 4, "#00FF00"), X = 32, Y = 64, Rotation = 90 },
            new() { ImagePath = Img("big.png", 8, 8, "#FFFFFF"), X = 96, Y = 64, Scale = 2, Erase = true },
            new() { ImagePath = map, FarbkarteSpec = new FarbkarteSpec { IndexPfad = map, Zonen = 3 }.ToJson(), X = 64, Y = 32 },
            new() { ImagePath = Img("under.png", 16, 16, "#FF00FF"), X = 32, Y = 112, BaseDesign = true },
            new() { ImagePath = Img("over.png", 16, 16, "#FFFF00"), X = 96, Y = 112 },
            new() { ImagePath = Img("hidden.png", 16, 16, "#FF0000"), X = 64, Y = 112, Visible = false },
        ];
        var img = new LiveryRenderer(t).Render(p, 64, forExport: false);
        // X and Y give the overlay centre: the 16×16 red image at (32,32) becomes 8×8 around
        // (16,16), covering x 12..19.
        Assert.Equal(["102030FF", "FF0000FF", "FF0000FF", "102030FF"], new[] { 11, 12, 19, 20 }.Select(x => At(img, x, 16)));
        // Blue at half opacity over zone 0's 102030 gives R 0x10 / 2 = 0x08, G 0x20 / 2 = 0x10 and
        // B (48 + 255) / 2 ≈ 151 = 0x97.
        Assert.Equal("081097FF", At(img, 48, 16));
        // A 90-degree turn makes the 16×4 strip 2 wide and 8 tall around (16,32): rows 29 and 35
        // are green, while x 20 and y 38 are not.
        Assert.Equal(["00FF00FF", "00FF00FF", "102030FF", "102030FF"], new[] { (16, 29), (16, 35), (20, 32), (16, 38) }.Select(q => At(img, q.Item1, q.Item2)));
        // Scale 2 doubles the 8×8 image to 16, which the render halves to 8 around (48,32). Erase
        // clears alpha there but leaves the RGB, and x 42 lies outside.
        Assert.Equal(["10203000", "10203000", "102030FF"], new[] { (45, 29), (50, 34), (42, 32) }.Select(q => At(img, q.Item1, q.Item2)));
        // The colour map lands around (32,16): x 29 shows zone 1, x 34 shows zone 2, and x 37 lies
        // past it and keeps zone 0.
        Assert.Equal(["405060FF", "708090FF", "102030FF"], new[] { 29, 34, 37 }.Select(x => At(img, x, 16)));
        // Row 56 is in the carbon strip (rows 48..63). The BaseDesign overlay at x 16 sits under
        // carbon, the normal overlay at x 48 sits on top, and the hidden one at x 32 is not drawn.
        Assert.Equal(["333333FF", "FFFF00FF", "333333FF"], new[] { 16, 48, 32 }.Select(x => At(img, x, 56)));
    }
}
