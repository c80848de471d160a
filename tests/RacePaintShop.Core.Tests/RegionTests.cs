using ImageMagick;
using RacePaintShop.Core.Regions;

namespace RacePaintShop.Core.Tests;

/// <summary>A 256 px UV layout: sides 1 (top) and 2 (bottom) mirrored about row 127.5, middle parts 3..6 on the line.</summary>
internal static class Uv
{
    public const int S = 256;
    public static readonly (int X, int Y)[] At = [(0, 0), (150, 70), (150, 185), (30, 128), (80, 128), (145, 128), (188, 128)];

    public static int Part(int x, int y)
    {
        int m = Math.Min(y, 255 - y);
        if (x is >= 15 and <= 235 && m is >= 40 and <= 100 && x - 15 + m - 40 >= 30) return y < 128 ? 1 : 2;
        if (m < 108) return 0;
        return x switch
        {
            >= 20 and <= 39 => 3,
            >= 50 and <= 109 => 4,
            >= 125 and <= 164 when m >= 113 => 5,
            >= 180 and <= 197 when m >= 111 => 6,
            _ => 0,
        };
    }

    static bool Edge(int x, int y) => Part(x, y) > 0 && (Part(x - 1, y) != Part(x, y) || Part(x + 1, y) != Part(x, y)
        || Part(x, y - 1) != Part(x, y) || Part(x, y + 1) != Part(x, y));

    /// <summary>Grey RGBA image: f gives (value, alpha).</summary>
    public static string Img(string dir, string name, int w, Func<int, int, (byte V, byte A)> f)
    {
        var px = new byte[w * w * 4];
        for (int i = 0; i < w * w; i++)
        {
            var (v, a) = f(i % w, i / w);
            px[i * 4] = px[i * 4 + 1] = px[i * 4 + 2] = v;
            px[i * 4 + 3] = a;
        }
        using var img = new MagickImage();
        img.ReadPixels(px, new PixelReadSettings((uint)w, (uint)w, StorageType.Char, "RGBA"));
        string p = Path.Combine(dir, name);
        img.Write(p, MagickFormat.Png);
        return p;
    }

    public static string Coverage(string dir) => Img(dir, "cov.png", S, (x, y) => (Part(x, y) > 0 ? (byte)255 : (byte)0, 255));
    public static string Wire(string dir) => Img(dir, "wire.png", S, (x, y) => (255, Edge(x, y) ? (byte)255 : (byte)0));

    /// <summary>regions.png as Farbkarte stores an index: 8-bit grey, grey value = index.</summary>
    public static void Regions(string dir, int w, Func<int, int, byte> f)
    {
        var idx = new byte[w * w];
        for (int i = 0; i < idx.Length; i++) idx[i] = f(i % w, i / w);
        using var img = new MagickImage(MagickColors.Black, (uint)w, (uint)w);
        img.ReadPixels(idx, new PixelReadSettings((uint)w, (uint)w, StorageType.Char, "R"));
        img.ColorSpace = ColorSpace.Gray;
        img.Depth = 8;
        img.Write(Path.Combine(dir, "regions.png"), MagickFormat.Png);
    }

    public static TemplateManifest Manifest(string dir, bool wire, int w = S)
    {
        var m = new TemplateManifest { Directory = dir, Width = w, Height = w };
        m.Layers.Add(wire ? new TemplateLayer { Role = LayerRole.WirePreview, File = Path.GetFileName(Wire(dir)) }
                          : new TemplateLayer { Role = LayerRole.CoverageMask, File = Path.GetFileName(Coverage(dir)) });
        return m;
    }

    public static int[] Labels(UvIslandMap map) => At.Select(p => map.LabelAt(p.X, p.Y)).ToArray();

    public static (byte R, byte G, byte B, byte A) Px(MagickImage img, int x, int y)
    {
        var c = img.GetPixels().GetPixel(x, y).ToColor()!;
        return (c.R, c.G, c.B, c.A);
    }
}

public class RegionTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CarPartsDetectFindsIslandsAndCutSplitsOne(bool wire)
    {
        string dir = TestData.NewDir();
        string path = wire ? Uv.Wire(dir) : Uv.Coverage(dir);
        var map = wire ? CarParts.Detect(path, null, Uv.S) : CarParts.Detect(null, path, Uv.S);
        Assert.Equal(6, map.IslandCount);
        Assert.Equal(7, Uv.Labels(map).Distinct().Count());
        Assert.Equal(0, CarParts.Detect(null, null, Uv.S).IslandCount);

        // A cut drawn white on transparent across the top side.
        var cuts = RegionCuts.Load(Uv.Img(dir, "cuts.png", Uv.S, (x, y) => (255, x is 120 or 121 && y < 128 ? (byte)255 : (byte)0)));
        Assert.NotNull(cuts);
        Assert.True(cuts.Any);
        Assert.Equal(Uv.S, cuts.Size);
        var geschnitten = wire ? CarParts.Detect(path, null, Uv.S, cuts.Cut) : CarParts.Detect(null, path, Uv.S, cuts.Cut);
        Assert.Equal(7, geschnitten.IslandCount);
        Assert.NotEqual(geschnitten.LabelAt(60, 70), geschnitten.LabelAt(200, 70));
        Assert.Null(RegionCuts.Load(Path.Combine(dir, "none.png")));
    }

    [Fact]
    public void PartOverlayIsCroppedFilledOrOutlined()
    {
        var map = CarParts.Detect(null, Uv.Coverage(TestData.NewDir()), Uv.S);
        int hood = CarParts.LabelAtNormalized(map, 80 / 256.0, 0.5);
        Assert.Equal(map.LabelAt(80, 128), hood);
        Assert.NotEqual(0, hood);
        var red = new RgbColor(255, 0, 0);

        var filled = CarParts.BuildPartOverlayCropped(map, hood, 0, 1, red, 128)!.Value;
        Assert.Equal((25, 54, 30, 20), (filled.X, filled.Y, filled.W, filled.H));
        using (var img = new MagickImage(filled.Png))
        {
            Assert.Equal((30u, 20u), (img.Width, img.Height));
            Assert.Equal((255, 0, 0, 255), Uv.Px(img, 15, 10));
        }

        var outline = CarParts.BuildPartOverlayCropped(map, hood, 3, 3, red, Uv.S)!.Value;
        Assert.Equal((49, 107, 62, 42), (outline.X, outline.Y, outline.W, outline.H));
        using (var img = new MagickImage(outline.Png))
        {
            Assert.Equal(255, Uv.Px(img, 0, 21).A);
            Assert.Equal(255, Uv.Px(img, 2, 21).A);
            Assert.Equal(0, Uv.Px(img, 3, 21).A);
            Assert.Equal(0, Uv.Px(img, 31, 21).A);
        }
        Assert.Null(CarParts.BuildPartOverlayCropped(map, 99, 0, 1, red, Uv.S));
    }

    [Fact]
    public void MirroredSidesPairAndRegionsAreSuggested()
    {
        var map = CarParts.Detect(null, Uv.Coverage(TestData.NewDir()), Uv.S);
        int[] l = Uv.Labels(map);
        var paare = Panelpaare.Finden(map, 0.8);
        Assert.Equal(2, paare.Count);
        Assert.Equal(l[2], paare[l[1]]);
        Assert.Equal(l[1], paare[l[2]]);
        var (a, b, mitte) = Panelpaare.Seiten(map);
        Assert.Equal(new[] { l[1] }, a);
        Assert.Equal(new[] { l[2] }, b);
        Assert.Equal(l[3..].Order(), mitte);

        var karte = RegionenVorschlag.Erzeugen(map, Uv.S);
        var r = Uv.At.Select(p => karte.At(p.X, p.Y)).ToArray();
        Assert.Equal(new HashSet<CarRegion> { CarRegion.Left, CarRegion.Right }, new HashSet<CarRegion> { r[1], r[2] });
        Assert.Equal(new[] { CarRegion.None, CarRegion.Front, CarRegion.Hood, CarRegion.Roof, CarRegion.Rear }, r.Where((_, i) => i is 0 or > 2));

        var proInsel = RegionenVorschlag.ProInsel(map);
        Assert.Equal(proInsel, Inselregionen.AusKarte(map, karte));
        double[] anteile = Inselregionen.Anteile(map, proInsel);
        Assert.Equal(1.0, anteile.Sum(), 6);
        Assert.Equal(2400.0 / map.Labels.Count(x => x > 0), anteile[(int)CarRegion.Hood], 6);
        var deckung = Kartendeckung.Anteile(karte);
        Assert.Contains(deckung[0].Region, new[] { CarRegion.Left, CarRegion.Right });
        Assert.Equal(612, deckung.Single(d => d.Region == CarRegion.Rear).Pixel);
        Assert.Empty(Kartendeckung.NichtZugewiesen(karte));
        Assert.Equal(new[] { CarRegion.Front, CarRegion.Rear }, Kartendeckung.NichtZugewiesen(
            Inselregionen.ZuKarte(map, proInsel.Select(p => p is CarRegion.Front or CarRegion.Rear ? CarRegion.None : p).ToArray(), Uv.S)));
    }

    [Fact]
    public void NoseHintOnTheRearPartTurnsTheMiddleRound()
    {
        string dir = TestData.NewDir();
        var manifest = Uv.Manifest(dir, wire: false);
        Uv.Img(dir, "plates.png", Uv.S, (x, y) => (255, x is >= 178 and <= 200 && y is >= 118 and <= 138 ? (byte)255 : (byte)0));
        manifest.Layers.Add(new TemplateLayer { Role = LayerRole.NumberPlates, File = "plates.png" });
        var karte = RegionenVorschlag.Erzeugen(manifest, Uv.S);
        Assert.Equal(new[] { CarRegion.Rear, CarRegion.Roof, CarRegion.Hood, CarRegion.Front }, Uv.At[3..].Select(p => karte.At(p.X, p.Y)));
    }

    [Fact]
    public void RegionMapLoadsGreyIndexImage()
    {
        string dir = TestData.NewDir();
        // Hood in the top-left quarter, custom region 7 in the bottom-right one.
        Uv.Regions(dir, 64, (x, y) => x < 32 && y < 32 ? (byte)2 : x >= 40 && y >= 48 ? (byte)7 : (byte)0);
        var map = RegionMap.Load(Path.Combine(dir, "regions.png"));
        Assert.Equal(64, map.Size);
        Assert.Equal(CarRegion.Hood, map.At(5, 5));
        Assert.Equal((CarRegion)7, map.At(50, 60));
        Assert.Equal(CarRegion.None, map.At(50, 5));
        Assert.Equal(CarRegion.None, map.At(-1, 70));
        Assert.Equal((0, 0, 63, 63), map.BoundingBox([CarRegion.Hood], 128));
        Assert.Equal((40, 48, 63, 63), map.BoundingBox([(CarRegion)7, CarRegion.Roof], 64));
        Assert.Null(map.BoundingBox([CarRegion.Roof], 64));

        using var maske = new MagickImage(map.BuildGrayMaskPng(7, 32));
        Assert.Equal(32u, maske.Width);
        Assert.Equal(255, Uv.Px(maske, 25, 30).R);
        Assert.Equal(0, Uv.Px(maske, 19, 30).R);
        Assert.Equal(0, Uv.Px(maske, 2, 2).R);
    }

    [Fact]
    public void WireLinesDrawInnerAndOuterContours()
    {
        // A ring: outer edge 8..55, hole 24..39.
        string cov = Uv.Img(TestData.NewDir(), "ring.png", 64, (x, y) =>
            (x is >= 8 and <= 55 && y is >= 8 and <= 55 && !(x is >= 24 and <= 39 && y is >= 24 and <= 39) ? (byte)255 : (byte)0, 255));
        foreach (bool inner in new[] { true, false })
        {
            using var img = new MagickImage(WireLines.BuildMaskPng(null, cov, inner, !inner, 1, 64));
            Assert.Equal(inner ? 0 : 255, Uv.Px(img, 8, 30).R);
            Assert.Equal(inner ? 255 : 0, Uv.Px(img, 23, 30).R);
            Assert.Equal(0, Uv.Px(img, 16, 30).R);
        }
    }
}
