using RacePaintShop.Core.Ai;

namespace RacePaintShop.Core.Tests;

public class PromptTests
{
    private static readonly DesignBrief Brief = new()
    { BaseColor = "red.", AccentColors = " ", Motif = "a tiger.", MotifPlacement = "hood", MaxColors = 3, Avoid = "pink", Free = "Extra." };

    [Fact]
    public void BuildLivery_Sheet_Ansicht_Motif()
    {
        var p = LiveryPrompt.BuildLivery(Brief, new DesignContext { ZoneColors = ["#FF0000", "#00FF00"], Mirror = true });
        Assert.StartsWith("What this image is: a flat UV texture sheet", p);
        Assert.EndsWith("Avoid: pink. Extra", p);
        Assert.All(new[] { "Base colour: red. Motif: a tiger, placed on the hood. ", "use at most 3 colours", "harmonise with: #FF0000, #00FF00", "Symmetry", "Never depict a car" }, s => Assert.Contains(s, p));
        Assert.DoesNotContain("Accent colours", p);
        var solo = LiveryPrompt.BuildLivery(Brief, freistehend: true);
        Assert.Contains("one standalone graphic element", solo);
        Assert.DoesNotContain("Never depict", solo);
        Assert.Contains("Main colour: red. Style", LiveryPrompt.BuildSheet(new() { BaseColor = "red", Style = "retro" }));
        Assert.Contains("calm side", LiveryPrompt.BuildAnsicht(Brief, true));
        Assert.Contains("symmetric about the horizontal", LiveryPrompt.BuildAnsicht(Brief, false));
        var m = LiveryPrompt.BuildMotifGraphic("tiger.", new() { BaseColor = "black", AccentColors = "gold" }, false);
        Assert.Contains("Subject: tiger. Colours: gold, black", m);
        Assert.Contains("magenta", m);
        Assert.Contains("completely transparent", LiveryPrompt.BuildMotifGraphic("x", new(), true));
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
