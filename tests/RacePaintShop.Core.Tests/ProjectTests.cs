namespace RacePaintShop.Core.Tests;

public class ProjectTests
{
    [Fact]
    public void SavedProjectLoadsBack()
    {
        var path = Path.Combine(TestData.NewDir(), "p.rpnt.json");
        var p = new LiveryProject { TemplateDir = "/t/a", PatternNumber = 4, Color1 = "#000000" };
        p.Zones.Add(new ZoneSettings { Finish = PaintFinish.Matt, Metallic = true, MetallicColor = "#FFFFFF" });
        p.Overlays.Add(new OverlayElement { Variants = { "a", "b" } });
        p.Save(path);
        var json = File.ReadAllText(path);
        Assert.True(json.Contains("\"Matt\"") && !json.Contains("Color1"));
        var q = LiveryProject.Load(path);
        Assert.Equal(("/t/a", 4, 4), (q.TemplateDir, q.PatternNumber, q.Zones.Count));
        Assert.Equal((PaintFinish.Matt, true, "#FFFFFF"), (q.Zones[3].Finish, q.Zones[3].Metallic, q.Zones[3].MetallicColor));
        Assert.Equal(["a", "b"], q.Overlays.Single().Variants);
    }

    [Fact]
    public void LoadMigratesLegacyColoursAndLimitsZones()
    {
        var dir = TestData.NewDir();
        LiveryProject Load(string json) { var f = Path.Combine(dir, "p.json"); File.WriteAllText(f, json); return LiveryProject.Load(f); }
        string zones(int n) => "[" + string.Join(",", Enumerable.Range(0, n).Select(i => $"{{\"Color\":\"#0000{i:X2}\"}}")) + "]";

        var legacy = Load($"{{\"Color1\":\"#112233\",\"Finish2\":\"Matt\",\"Metallic3\":true,\"Zones\":{zones(5)}}}");
        Assert.Equal(new[] { "#112233", "#C81E28", "#19191E" }, legacy.Zones.Select(z => z.Color));
        Assert.Equal((PaintFinish.Matt, true), (legacy.Zones[1].Finish, legacy.Zones[2].Metallic));

        Assert.Equal(5, Load($"{{\"Finish1\":\"Matt\",\"Zones\":{zones(5)}}}").Zones.Count);
        var many = Load($"{{\"Zones\":{zones(12)}}}");
        Assert.Equal((10, "#000009"), (many.Zones.Count, many.Zones[9].Color));
        Assert.Equal(3, Load("{\"Zones\":[]}").Zones.Count);
    }

    [Fact]
    public void DesignIsCopiedToOtherTemplate()
    {
        var src = new LiveryProject { TemplateDir = "/t/a", PatternNumber = 7 };
        src.Overlays.Add(new OverlayElement { ImagePath = "/g/m.png", LabelIndex = 3, MasterVariants = { "/g/m1.png" } });
        src.LmuParts.Add(new LmuPart { Color = "#123456" });

        var bare = src.CloneDesignFor("/t/b");
        Assert.Equal(("/t/b", 7, 0, 0), (bare.TemplateDir, bare.PatternNumber, bare.Overlays.Count, bare.LmuParts.Count));

        var full = src.CloneDesignFor("/t/b", includeOverlays: true, includeLmuPalette: true);
        var o = full.Overlays.Single();
        Assert.Equal((3, ElementKind.Ai), (o.LabelIndex, ElementNaming.Infer(o)));
        Assert.Equal("#123456", full.LmuParts.Single().Color);

        var target = new LiveryProject { TemplateDir = "/t/c", PatternNumber = 2 };
        target.Overlays.Add(new OverlayElement());
        src.ApplyDesignTo(target, includeBase: false, includeOverlays: true, includeLmuPalette: false);
        Assert.Equal((2, "/g/m.png", 0), (target.PatternNumber, target.Overlays.Single().ImagePath, target.LmuParts.Count));
        src.ApplyDesignTo(target, includeBase: true, includeOverlays: false, includeLmuPalette: true);
        Assert.Equal(("/t/c", 7, 1), (target.TemplateDir, target.PatternNumber, target.LmuParts.Count));
        target.Zones[1].Color = "#000000";
        Assert.Equal("#C81E28", src.Zones[1].Color);
    }

    [Fact]
    public void EffectiveColorBlendsMetallic()
    {
        string E(bool m, string? c) => new ZoneSettings { Color = "#FF0000", Metallic = m, MetallicColor = c }.EffectiveColor().ToHex();
        Assert.Equal(("#FF5555", "#FF0000", "#FF0000"), (E(true, "#FFFFFF"), E(true, null), E(false, "#FFFFFF")));
    }
}
