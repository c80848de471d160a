using RacePaintShop.Core.Ai;

namespace RacePaintShop.Core.Tests;

public class PromptTests
{
    [Fact]
    public void Livery_Sheet_Ansicht_Motif()
    {
        var b = new DesignBrief { BaseColor = "red.", AccentColors = " ", Motif = "a tiger.", MotifPlacement = "hood", MaxColors = 3, Avoid = "pink", Free = "Extra." };
        var p = LiveryPrompt.BuildLivery(b, new() { ZoneColors = ["#F00", "#0F0"], Mirror = true });
        Assert.StartsWith("What this image is: a flat UV", p);
        Assert.EndsWith("Avoid: pink. Extra", p);
        foreach (var s in new[] { "Base colour: red. Motif: a tiger, placed on the hood. ", "at most 3 colours", "with: #F00, #0F0", "Symmetry", "Never depict" })
            Assert.Contains(s, p);
        Assert.DoesNotContain("Accent", p);
        var solo = LiveryPrompt.BuildLivery(b, freistehend: true);
        Assert.True(solo.Contains("one standalone") && !solo.Contains("Never depict"));
        Assert.Contains("Main colour: red. Accent colours: gold", LiveryPrompt.BuildSheet(new() { BaseColor = "red", AccentColors = "gold" }));
        Assert.Contains("calm side", LiveryPrompt.BuildAnsicht(b, true));
        Assert.Contains("symmetric about", LiveryPrompt.BuildAnsicht(b, false));
        var m = LiveryPrompt.BuildMotifGraphic("tiger.", new() { BaseColor = "black", AccentColors = "gold" }, false);
        Assert.True(m.Contains("Subject: tiger. Colours: gold, black") && m.Contains("magenta"));
        Assert.Contains("completely transparent", LiveryPrompt.BuildMotifGraphic("x", b, true));
    }

    [Theory]
    [InlineData(LogoKind.Symbol, "7", "logo symbol", true)]
    [InlineData(LogoKind.Emblem, null, "emblem/crest", true)]
    [InlineData(LogoKind.Number, "7", "a racing start number. The number: the digits 7", false)]
    public void BuildLogo(LogoKind kind, string? number, string part, bool noLettering)
    {
        var p = LiveryPrompt.BuildLogo(new LogoBrief { Kind = kind, Number = number, Subject = "a star" });
        Assert.Contains(part, p);
        Assert.Contains("Depicting: a star", p);
        Assert.Equal(noLettering, p.Contains("No lettering"));
        Assert.Equal(kind == LogoKind.Number, p.Contains("digits"));
    }

    [Theory]
    [InlineData("Assetto Corsa=AC, 24H ,", "Assetto Corsa>AC|24H>24H")]
    [InlineData("=AC, Regler=, a=b=c", "Regler>Regler|a>b=c")]
    [InlineData(" ", "")]
    public void Bausteine_Zerlegen(string list, string expected)
        => Assert.Equal(expected, string.Join("|", Bausteine.Zerlegen(list).Select(b => $"{b.Anzeige}>{b.Wert}")));

    [Theory]
    [InlineData("AC, ", "24H", "AC, 24H")]
    [InlineData("ac, 24H", "AC", "ac, 24H")]
    [InlineData(null, "AC", "AC")]
    public void Bausteine_Anhaengen(string? list, string value, string expected)
        => Assert.Equal(expected, Bausteine.Anhaengen(list, value));

    [Fact]
    public void IsEmpty()
    {
        Assert.True(new DesignBrief { MaxColors = 3, Style = " " }.IsEmpty);
        Assert.False(new DesignBrief { Avoid = "x" }.IsEmpty);
        Assert.True(new LogoBrief { Kind = LogoKind.Number, Avoid = "x" }.IsEmpty);
        Assert.False(new LogoBrief { Number = "7" }.IsEmpty);
    }
}
