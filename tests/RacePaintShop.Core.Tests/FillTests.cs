/*
 * Checks that FillSpec renders two-colour and multi-stop gradients, every stripe style, foreground
 * and background fills, erase and masks into PNGs as expected. It also checks that a spec survives
 * a JSON round trip and that FillDetector classifies sample images. Each case builds a spec and
 * renders it with BuildPng at a given size. It then decodes the PNG into a RasterImage and
 * compares RRGGBBAA strings from RenderTests.At, either at chosen points or as the set of all
 * colours present.
 */
using ImageMagick;
using ImageMagick.Drawing;
using static RacePaintShop.Core.Tests.RenderTests;

namespace RacePaintShop.Core.Tests;

public class FillTests
{
    internal static RasterImage Raster(byte[] png) { using var m = new MagickImage(png); return RasterImage.FromMagick(m); }
    /// <summary>
    /// Renders the spec at 64×64 and joins the sampled colours with spaces, so one assertion string
    /// checks several points in order.
    /// </summary>
    static string Px(FillSpec f, byte[]? mask, params (int X, int Y)[] pts) { var r = Raster(f.BuildPng(mask, 64)); return string.Join(" ", pts.Select(q => At(r, q.X, q.Y))); }
    /// <summary>
    /// Maps every pixel index i to (i % Width, i / Width) and keeps the distinct colours, so tests
    /// can count them or look for a band colour anywhere.
    /// </summary>
    static HashSet<string> All(byte[] png) { var r = Raster(png); return [.. Enumerable.Range(0, r.Width * r.Height).Select(i => At(r, i % r.Width, i / r.Width))]; }
    /// <summary>
    /// Red-to-blue base spec; the optional action changes one property before the spec is returned.
    /// </summary>
    static FillSpec G(Action<FillSpec>? set = null) { var f = new FillSpec { ColorA = "#FF0000", ColorB = "#0000FF" }; set?.Invoke(f); return f; }
    static FillSpec Stops(string? mode, int repeat = 0) => new() { GradientMode = mode, GradientRepeat = repeat,
        Stops = [new() { Pos = 0, Color = "#FF0000" }, new() { Pos = 0.5, Color = "#00FF00" }, new() { Pos = 1, Color = "#0000FF" }] };
    /// <summary>
    /// 64×64 black mask with white columns 0..31. As the mask argument it limits painting to the
    /// left half, and the gradient cases show it also sets the span the gradient runs over.
    /// </summary>
    static byte[] LeftHalf() { using var m = new MagickImage(MagickColors.Black, 64, 64); new Drawables().FillColor(MagickColors.White).Rectangle(0, 0, 31, 63).Draw(m); return m.ToByteArray(MagickFormat.Png); }

    [Fact]
    public void TwoColourGradient_AnglesMirrorBalanceStepsAndTransparentEnds()
    {
        // The default direction runs left to right: x = 0 and x = 16 are still pure red, and the
        // right edge is pure blue.
        Assert.Equal("FF0000FF FF0000FF 0000FFFF", Px(G(), null, (0, 32), (16, 32), (63, 32)));
        Assert.Equal("FF0000FF 0000FFFF", Px(G(f => f.Angles = [90]), null, (32, 0), (32, 63)));
        // Two angles, 0 and 180, give the same blue-red-blue result as Mirror, with red in the
        // middle.
        Assert.Equal("0000FFFF FF0000FF 0000FFFF", Px(G(f => f.Angles = [0, 180]), null, (0, 32), (32, 32), (63, 32)));
        Assert.Equal("0000FFFF FF0000FF 0000FFFF", Px(G(f => f.Mirror = true), null, (0, 32), (32, 32), (63, 32)));
        Assert.Equal("7D0082FF", Px(G(f => f.Balance = 0.25), null, (16, 32)));
        // StepWidths quantises the gradient; two zero-width entries leave exactly three distinct
        // colours.
        Assert.Equal(3, All(G(f => f.StepWidths = [0, 0]).BuildPng(null, 64)).Count);
        Assert.Equal("0000FF00 0000FFFF", Px(G(f => f.TransparentA = true), null, (0, 32), (63, 32)));
        // Inside the mask the gradient already ends at x = 31, the mask's right edge, not the
        // image edge. Outside the mask, at x = 50, the pixel keeps blue RGB with alpha 0.
        Assert.Equal("FF0000FF 0000FFFF 0000FF00", Px(G(), LeftHalf(), (0, 32), (31, 32), (50, 32)));
    }

    [Fact]
    public void MultiStopGradient_LinearRadialConicAndRepeat()
    {
        Assert.Equal("FF0000FF 00FB04FF 0000FFFF", Px(Stops(null), null, (0, 32), (32, 32), (63, 32)));
        // Radial starts at the centre: (31,31) is nearly red, while the corner (0,0) reaches the
        // last stop.
        Assert.Equal("F70800FF 0000FFFF", Px(Stops("radial"), null, (31, 31), (0, 0)));
        // The conic sweep starts red at (60,32). One row above, at (60,31), it has already wrapped
        // to the blue end, and (3,32) on the opposite side is green.
        Assert.Equal("FE0100FF 0001FEFF 01FE00FF", Px(Stops("conic"), null, (60, 32), (60, 31), (3, 32)));
        // GradientRepeat 2 restarts the ramp at the middle: x = 31 is at the blue end and x = 33
        // is back near red.
        Assert.Equal("0008F7FF E71800FF", Px(Stops(null, 2), null, (31, 32), (33, 32)));
        // The first stop has no Pos, so it sits at 0 with alpha 0, fading the same red from
        // transparent to opaque.
        var fade = new FillSpec { Stops = [new() { Color = "#FF0000", Alpha = 0 }, new() { Pos = 1, Color = "#FF0000" }] };
        Assert.Equal("FF000000 FF0000FF", Px(fade, null, (0, 32), (63, 32)));
    }

    public static TheoryData<StripeStyle> Styles => new(Enum.GetValues<StripeStyle>());

    [Theory, MemberData(nameof(Styles))]
    public void Stripes_EveryStyleShowsBothBands(StripeStyle s)
    {
        // Hexagon gets the narrow band first; the widths are swapped for it.
        var (w0, w1) = s == StripeStyle.Hexagon ? (12, 24) : (24, 12);
        var px = All(new FillSpec { Kind = "stripes", Style = s, Angle = 30, Text = "AB", FontFamily = "DejaVu-Sans",
            Bands = [new() { Color = "#FF0000", Width = w0 }, new() { Color = "#0000FF", Width = w1 }] }.BuildPng(null, 128));
        Assert.Contains("FF0000FF", px);
        Assert.Contains("0000FFFF", px);
    }

    [Fact]
    public void Stripes_ForegroundBackgroundFills_EraseAndMask()
    {
        var f = new FillSpec { Kind = "stripes", Bands = [new() { Color = "#FF0000", Width = 8 }, new() { Color = "#0000FF", Width = 8 }],
            ForegroundFill = new() { ColorA = "#00FF00", ColorB = "#00FF00" }, BackgroundFill = new() { ColorA = "#FFFF00", ColorB = "#FFFF00" } };
        var px = All(f.BuildPng(null, 64));
        // With both fills set neither band colour survives: the foreground fill takes the first
        // band's place and the background fill the second's.
        Assert.True(px.Contains("00FF00FF") && px.Contains("FFFF00FF") && !px.Contains("FF0000FF") && !px.Contains("0000FFFF"));
        f.BackgroundFill = null;
        px = All(f.BuildPng(null, 64));
        Assert.True(px.Contains("00FF00FF") && px.Contains("0000FFFF") && !px.Contains("FF0000FF"));
        // A mask still applies to stripes: the left half keeps the foreground green, and the right
        // half keeps that RGB at alpha 0.
        Assert.Equal("00FF00FF 00FF0000", Px(f, LeftHalf(), (10, 4), (50, 4)));
        // Erase paints opaque white inside the mask and transparent white outside it.
        Assert.Equal("FFFFFFFF FFFFFF00", Px(new FillSpec { Kind = "erase" }, LeftHalf(), (10, 32), (50, 32)));
        // A skewed step repeat stays centred on the mask.
        Assert.Equal("0000FFFF", Px(new FillSpec { Kind = "stripes", Bands = f.Bands, Repeat = 1, Skew = 45 }, null, (32, 32)));
    }

    [Fact]
    public void FillSpec_JsonRoundTrip()
    {
        var f = Stops("conic", 3);
        f.Kind = "stripes"; f.Style = StripeStyle.Checker; f.RegionIndex = 3; f.Bands = [new() { Color = "#123456", Transparent = true }];
        f.ForegroundFill = G(g => g.Angles = [45]);
        var json = f.ToJson();
        // The enum Style is written by name, not by number.
        Assert.Contains("\"Style\":\"Checker\"", json);
        Assert.Equal(json, FillSpec.FromJson(json)!.ToJson());
        // Malformed JSON yields null instead of throwing.
        Assert.Null(FillSpec.FromJson("{nope"));
    }

    [Fact]
    public void Detector_FindsGradientStripesOrNone()
    {
        var dir = TestData.NewDir();
        // Detect takes a path, so each sample is written to a unique file in a fresh directory and
        // its image is disposed.
        string Save(MagickImage m) { var p = Path.Combine(dir, Guid.NewGuid() + ".png"); m.Write(p); m.Dispose(); return p; }
        // ImageMagick's gradient pseudo-image runs top to bottom, so the detector reports 90
        // degrees with red as ColorA and blue as ColorB.
        var grad = FillDetector.Detect(Save(new MagickImage("gradient:#FF0000-#0000FF", new MagickReadSettings { Width = 256, Height = 256 })));
        Assert.Equal((DetectedFillKind.Gradient, 90.0), (grad.Kind, grad.AngleDeg));
        Assert.True(grad.ColorA.R > 200 && grad.ColorB.B > 200);
        var st = new MagickImage(MagickColors.White, 256, 256);
        // Black 16-pixel columns every 32 pixels give vertical stripes, reported at 0 degrees. A
        // plain grey image is reported as None.
        for (var x = 0; x < 256; x += 32) new Drawables().FillColor(MagickColors.Black).Rectangle(x, 0, x + 15, 255).Draw(st);
        var stripes = FillDetector.Detect(Save(st));
        Assert.Equal((DetectedFillKind.Stripes, 0.0), (stripes.Kind, stripes.AngleDeg));
        Assert.Equal(DetectedFillKind.None, FillDetector.Detect(Save(new MagickImage(new MagickColor("#808080"), 256, 256))).Kind);
    }
}
