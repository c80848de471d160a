using RacePaintShop.Core.Design;
using static RacePaintShop.Core.Tests.RenderTests;

namespace RacePaintShop.Core.Tests;

public class BauplanTests
{
    static readonly Palette Pal = new() { Grund = "#FF0000", Grund2 = "#0000FF", Farben = { ["a"] = "#00FF00", ["b"] = "#FFFF00" } };

    /// <summary>
    /// Renders at 100×50 and joins the colours at the given points as RRGGBBAA hex.
    /// </summary>
    static string Px(Bauplan plan, params (int X, int Y)[] pts)
    {
        var img = BauplanMaler.Malen(plan, Pal, 100, 50);
        Assert.Equal((100, 50), (img.Width, img.Height));
        return string.Join(" ", pts.Select(q => At(img, q.X, q.Y)));
    }

    [Fact]
    public void Malen_BaseGradientStripesAndChevron()
    {
        Assert.Equal("FF0000FF FF0000FF", Px(new Bauplan(), (0, 0), (99, 49)));
        // Runs from Grund red at the left edge to Grund2 blue at the right, about half of each at
        // x = 50.
        Assert.Equal("FD0001FF 7E0080FF 0100FDFF", Px(new Bauplan { GrundVerlauf = true }, (0, 25), (50, 25), (99, 25)));
        // Von/Bis span 20..30 of height 50, and LaengsVon limits the stripe to the right half, so
        // only (80,25) turns green.
        var stripe = new Bauplan { Streifen = [new() { Von = 0.4, Bis = 0.6, LaengsVon = 0.5, Farbe = "a" }] };
        Assert.Equal("00FF00FF FF0000FF FF0000FF FF0000FF", Px(stripe, (80, 25), (80, 10), (80, 40), (20, 25)));
        // Von/Bis hold at the left edge and VonHinten/BisHinten at the right, so the band runs
        // diagonally through the centre.
        var chevron = new Bauplan { Streifen = [new() { Von = 0, Bis = 0.2, VonHinten = 0.8, BisHinten = 1, Farbe = "a" }] };
        Assert.Equal("00FF00FF FF0000FF 00FF00FF FF0000FF 00FF00FF", Px(chevron, (0, 4), (0, 45), (99, 45), (99, 4), (50, 25)));
        // The later stripe paints over the earlier one, and the colour name "Grund2" resolves to
        // the palette's second base colour.
        var cover = new Bauplan { Streifen = [new() { Von = 0.2, Bis = 0.8, Farbe = "a" }, new() { Von = 0.4, Bis = 0.6, Farbe = "Grund2" }] };
        Assert.Equal("0000FFFF 00FF00FF", Px(cover, (50, 25), (50, 15)));
    }
}
