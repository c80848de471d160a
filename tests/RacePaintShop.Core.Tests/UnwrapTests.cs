/*
 * Tests laying views onto a template's UV islands. Aufwicklung finds and stores mirror bands,
 * KiBand lays side views and per-area images onto the islands, and Hauptachse finds the main axis
 * and the nose side. View and Px build and read RasterImages whose pixels are stored as B, G, R,
 * A.
 */
using RacePaintShop.Core.Regions;

namespace RacePaintShop.Core.Tests;

public class UnwrapTests
{
    static readonly RgbColor Red = new(255, 0, 0), Blue = new(0, 0, 255);

    /// <summary>A view of w×h: first colour left/top of the split, second after it.</summary>
    static RasterImage View(int w, int h, bool quer, RgbColor a, RgbColor b)
    {
        var img = new RasterImage(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // quer splits by rows and otherwise by columns; for example, h = 100 gives colour
                // a for y 0..49 and b from y 50.
                var c = (quer ? y < h / 2 : x < w / 2) ? a : b;
                int o = (y * w + x) * 4;
                (img.Pixels[o], img.Pixels[o + 1], img.Pixels[o + 2], img.Pixels[o + 3]) = (c.B, c.G, c.R, 255);
            }
        return img;
    }

    static (byte R, byte G, byte B, byte A) Px(RasterImage img, int x, int y)
    {
        int o = (y * img.Width + x) * 4;
        return (img.Pixels[o + 2], img.Pixels[o + 1], img.Pixels[o], img.Pixels[o + 3]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MirrorBandIsFoundAndStored(bool wire)
    {
        string dir = TestData.NewDir();
        var baender = Aufwicklung.BaenderVon(Uv.Manifest(dir, wire), Uv.S);
        var band = Assert.Single(baender);
        // The band axis is near 127.5 within 0.6 and the half height is 86..91, both measured at
        // the Uv.S size.
        Assert.Equal(127.5, band.Achse, 0.6);
        Assert.InRange(band.HalbeHoehe, 86, 91);
        var gemerkt = Assert.Single(TemplateManifest.Load(dir).Spiegelbaender);
        // The manifest stores the band as fractions of the size: Achse / Uv.S, and HalbeHoehe /
        // Uv.S as Reichweite.
        Assert.Equal(band.Achse / Uv.S, gemerkt.Achse, 6);
        Assert.Equal(band.HalbeHoehe / Uv.S, gemerkt.Reichweite, 6);
        // A stored band comes back scaled to the size asked for.
        Assert.Equal(band.Achse * 2, Aufwicklung.BaenderVon(TemplateManifest.Load(dir), 512)[0].Achse, 6);
    }

    [Fact]
    public void SideViewIsLaidOntoTheIslands()
    {
        var manifest = Uv.Manifest(TestData.NewDir(), wire: false);
        // Top half red, bottom half blue; the result is square at the requested size.
        var bild = KiBand.Auflegen(manifest, View(200, 100, true, Red, Blue), Uv.S);
        Assert.Equal(Uv.S, bild.Width);
        Assert.Equal((255, 0, 0, 255), Px(bild, 150, 70));
        Assert.Equal((0, 0, 255, 255), Px(bild, 150, 185));
        // Pixels off the islands, such as the corner, and row 104 between the two halves stay
        // transparent.
        Assert.Equal(0, Px(bild, 5, 5).A);
        Assert.Equal(0, Px(bild, 150, 104).A);

        // "Outside free": islands 140 rows above and below an axis with half height 110 both stay free.
        var felder = new bool[400 * 400];
        for (int y = 0; y < 400; y++)
            for (int x = 100; x < 300; x++)
                felder[y * 400 + x] = y is >= 55 and <= 65 or >= 335 and <= 345;
        var frei = Aufwicklung.Auflegen(View(200, 100, true, Red, Blue), felder, 400, [new Aufwicklung.Band(200, 110)],
            Ansichtsart.Flanke, 400, ausserhalbFrei: true);
        // With ausserhalbFrei set, those fields receive nothing and both stay at alpha 0.
        Assert.Equal([0, 0], new[] { 60, 340 }.Select(y => Px(frei, 200, y).A));
    }

    [Fact]
    public void AreaSetLaysImagesAlongItsMidline()
    {
        string dir = TestData.NewDir();
        var manifest = Uv.Manifest(dir, wire: false);
        var bilder = new[] { View(100, 50, false, Red, Blue) };
        // Without bereiche.json: an empty image and no squeeze.
        var leer = KiBand.AuflegenJeBereich(manifest, bilder, Uv.S);
        Assert.Equal(Uv.S, leer.Width);
        // Without the file every byte is zero, alpha included.
        Assert.DoesNotContain(leer.Pixels, b => b != 0);
        Assert.Equal(0, KiBand.Stauchung(manifest, 0, Uv.S));

        // Area 0 has a horizontal midline across most of the width at y 0.27, while area 1's
        // midline is a single point.
        File.WriteAllText(Path.Combine(dir, "bereiche.json"), """
            {"Bereiche":[{"Punkte":[{"X":0.5,"Y":0.27}],"MitteVon":{"X":0.06,"Y":0.27},"MitteBis":{"X":0.92,"Y":0.27}},
                         {"Punkte":[{"X":0.5,"Y":0.72}],"MitteVon":{"X":0.5,"Y":0.72},"MitteBis":{"X":0.5,"Y":0.72}}]}
            """);
        var bild = KiBand.AuflegenJeBereich(manifest, bilder, Uv.S);
        // The image's red left half lands on the left part of area 0's midline and its blue half
        // on the right. (150,185) and the corner stay transparent.
        Assert.Equal((255, 0, 0, 255), Px(bild, 30, 70));
        Assert.Equal((0, 0, 255, 255), Px(bild, 220, 70));
        Assert.Equal(0, Px(bild, 150, 185).A);
        Assert.Equal(0, Px(bild, 5, 5).A);
        // A half-transparent image keeps its colour on the blank image instead of darkening.
        for (int i = 3; i < bilder[0].Pixels.Length; i += 4) bilder[0].Pixels[i] = 128;
        Assert.Equal((255, 0, 0, 128), Px(KiBand.AuflegenJeBereich(manifest, bilder, Uv.S), 30, 70));
        // Across 40..100 around row 69.12, along 15..235.
        Assert.Equal(60.0 / 220, KiBand.Stauchung(manifest, 0, Uv.S), 2);
        // Area 1's midline has no length and area 2 does not exist; both give 0.
        Assert.Equal(0, KiBand.Stauchung(manifest, 1, Uv.S));
        Assert.Equal(0, KiBand.Stauchung(manifest, 2, Uv.S));
    }

    [Fact]
    public void MainAxisAndNoseSide()
    {
        string dir = TestData.NewDir();
        var manifest = Uv.Manifest(dir, wire: false);
        var befund = Hauptachse.Von(manifest);
        // Achse is a fraction of the width, 0.5 here, with Deckung above 0.95.
        Assert.Equal(0.5, befund.Achse, 0.005);
        Assert.True(befund.Deckung > 0.95);
        Assert.True(befund.NaseLinks);
        // The default call writes the axis into the manifest file, so reloading it returns the
        // same value.
        Assert.Equal(befund.Achse, TemplateManifest.Load(dir).HauptAchse);

        // A lone plate on the right half puts the nose on the right.
        Uv.Img(dir, "plates.png", Uv.S, (x, y) => (255, x is >= 200 and <= 220 && y is >= 120 and <= 136 ? (byte)255 : (byte)0));
        manifest = Uv.Manifest(dir, wire: false);
        // The plates layer is added only to this in-memory manifest, not to the saved one.
        manifest.Layers.Add(new TemplateLayer { Role = LayerRole.NumberPlates, File = "plates.png" });
        Assert.False(Hauptachse.Von(manifest, merken: false).NaseLinks);
    }
}
