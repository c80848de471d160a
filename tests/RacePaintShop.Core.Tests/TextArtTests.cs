/*
 * Builds text-art specs from one base spec, renders each to PNG and decodes the pixels into RGBA
 * tuples, then asserts on colours present, pixel counts and image size. It also checks JSON
 * round-tripping and scaled copies of a spec.
 */
using ImageMagick;

namespace RacePaintShop.Core.Tests;

public class TextArtTests
{
    /// <summary>
    /// The base spec is two letters, 32 px high, with a solid red fill; the optional action changes
    /// it before it is returned.
    /// </summary>
    static TextArtSpec S(Action<TextArtSpec>? set = null)
    {
        var s = new TextArtSpec { Text = "AB", FontFamily = "DejaVu-Sans", HeightPx = 32, FillA = "#FF0000" };
        set?.Invoke(s);
        return s;
    }

    static (int W, int H, List<(int R, int G, int B, int A)> Px) Draw(TextArtSpec s)
    {
        var r = FillTests.Raster(TextArt.RenderPng(s));
        var p = r.Pixels;
        // Raster pixels are stored as B, G, R, A bytes, so bytes 2, 1, 0 and 3 are reordered into
        // (R, G, B, A).
        return (r.Width, r.Height, Enumerable.Range(0, r.Width * r.Height).Select(i => ((int)p[i * 4 + 2], (int)p[i * 4 + 1], (int)p[i * 4], (int)p[i * 4 + 3])).ToList());
    }

    [Fact]
    public void Render_FillOutlineShadowDepthRichFillSkewRotation()
    {
        var plain = Draw(S());
        Assert.True(plain.Px.Count(q => q == (255, 0, 0, 255)) > 50);
        Assert.Contains((0, 0, 255, 255), Draw(S(s => { s.OutlineWidth = 3; s.OutlineColor = "#0000FF"; })).Px);
        Assert.Contains((0, 255, 0, 255), Draw(S(s => { s.Shadow = true; s.ShadowColor = "#00FF00"; s.ShadowBlur = 0; s.ShadowOpacity = 1; })).Px);
        // Passes only if some opaque pixel is a grey with every channel strictly between 130 and
        // 240.
        Assert.Contains(Draw(S(s => { s.Depth3D = 6; s.Color3D = "#FFFFFF"; })).Px, q => q.R == q.G && q.G == q.B && q.R is > 130 and < 240 && q.A == 255);
        var rich = Draw(S(s => s.RichFill = new FillSpec { ColorA = "#00FF00", ColorB = "#00FF00" })).Px;
        Assert.True(rich.Contains((0, 255, 0, 255)) && !rich.Contains((255, 0, 0, 255)));
        Assert.True(Draw(S(s => s.SkewX = 30)).W > plain.W + 10);
        var rot = Draw(S(s => s.Rotation = 90));
        Assert.Equal((plain.H, plain.W), (rot.W, rot.H));
    }

    public static TheoryData<TextShape> Shapes => new(Enum.GetValues<TextShape>());

    [Theory, MemberData(nameof(Shapes))]
    public void Render_EveryShapeDrawsText(TextShape shape)
    {
        var png = TextArt.RenderPng(S(s => s.Shape = shape));
        Assert.True(Draw(S(s => s.Shape = shape)).Px.Count(q => q.A > 128) > 50);
        // None and Flat are exempt because they may produce the same bytes as the default spec;
        // every other shape must change the PNG.
        Assert.True(shape is TextShape.None or TextShape.Flat || !png.SequenceEqual(TextArt.RenderPng(S())));
    }

    [Fact]
    public void Spec_JsonRoundTrip_AndScaledCopy()
    {
        var s = S(s => { s.Shape = TextShape.ArcUp; s.RichFill = new FillSpec { ColorA = "#010203" }; s.OutlineWidth = 5; s.Depth3D = 10; s.HeightPx = 120; });
        var json = s.ToJson();
        Assert.Contains("\"Shape\":\"ArcUp\"", json);
        Assert.Equal(json, TextArtSpec.FromJson(json)!.ToJson());
        Assert.Null(TextArtSpec.FromJson("{nope"));
        var h = s.ScaledCopy(0.5);
        // At a factor of 0.5, height 120 gives 60, outline 5 (2.5) gives 2 and depth 10 gives 5,
        // while the shape and rich fill are kept.
        Assert.Equal((60, 2, 5, 4, TextShape.ArcUp, "#010203"), (h.HeightPx, h.OutlineWidth, h.Depth3D, h.ShadowOffset, h.Shape, h.RichFill!.ColorA));
        // A factor of 0.01 would give 1.2 px but is held at 8, and NaN leaves the height at 120.
        Assert.Equal((8, 120), (s.ScaledCopy(0.01).HeightPx, s.ScaledCopy(double.NaN).HeightPx));
    }
}
