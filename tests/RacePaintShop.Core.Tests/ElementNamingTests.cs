namespace RacePaintShop.Core.Tests;

public class ElementNamingTests
{
    /// <summary>
    /// PartX/PartY make a fill a Part even when Kind says stripes.
    /// </summary>
    const string Part = "{\"Kind\":\"stripes\",\"PartX\":0.5,\"PartY\":0.5}";

    [Theory]
    [InlineData(ElementKind.Erase, "{\"Kind\":\"erase\"}")]
    [InlineData(ElementKind.Part, Part)]
    [InlineData(ElementKind.Stripes, "{\"Kind\":\"stripes\"}", "ki_a.png")]
    [InlineData(ElementKind.Solid, "{\"ColorA\":\"#ff0000\",\"ColorB\":\"#FF0000\"}")]
    [InlineData(ElementKind.Gradient, "{\"ColorA\":\"#ff0000\",\"ColorB\":\"#00FF00\"}")]
    [InlineData(ElementKind.Gradient, "{\"ColorA\":\"#ff0000\",\"ColorB\":\"#ff0000\",\"Stops\":[{\"Pos\":0}]}")]
    [InlineData(ElementKind.Ai, "rect:0,0,1,1", "/g/KI_full_1.png")]
    [InlineData(ElementKind.Aufbau, null, "/g/Vorlage_1.png")]
    [InlineData(ElementKind.Logo, null, "/g/sponsor_ki_.png")]
    public void InferNamesKind(ElementKind kind, string? fill, string image = "a.png") =>
        Assert.Equal(kind, ElementNaming.Infer(new OverlayElement { FillSpec = fill, ImagePath = image }));

    [Fact]
    public void InferOrderAndVariantLists()
    {
        // Precedence: TextSpec before Erase, Erase before AufbauSpec, AufbauSpec before FillSpec.
        Assert.Equal(ElementKind.WordArt, ElementNaming.Infer(new() { TextSpec = "{}", Erase = true, ImagePath = "ki_a.png" }));
        Assert.Equal(ElementKind.Erase, ElementNaming.Infer(new() { Erase = true, AufbauSpec = "x", FillSpec = Part }));
        Assert.Equal(ElementKind.Aufbau, ElementNaming.Infer(new() { AufbauSpec = "x", FillSpec = Part }));
        // Two or more variants, or any master variant, mean Ai; a single variant stays Logo.
        Assert.Equal(ElementKind.Ai, ElementNaming.Infer(new() { ImagePath = "a.png", Variants = { "a.png", "b.png" } }));
        Assert.Equal(ElementKind.Ai, ElementNaming.Infer(new() { ImagePath = "vorlage_a.png", MasterVariants = { "m.png" } }));
        Assert.Equal(ElementKind.Logo, ElementNaming.Infer(new() { ImagePath = "a.png", Variants = { "a.png" } }));
    }

    [Fact]
    public void PrefixesAndFileNames()
    {
        var kinds = Enum.GetValues<ElementKind>();
        // Every kind has its own prefix and display type, and none uses the fallback "El" or
        // "Element".
        Assert.Equal(kinds.Length, kinds.Select(ElementNaming.Prefix).Where(p => p != "El").Distinct().Count());
        Assert.Equal(kinds.Length, kinds.Select(ElementNaming.DisplayType).Where(p => p != "Element").Distinct().Count());
        // Name is prefix, 8 lowercase letters or digits, then the date as yyyyMMdd.
        Assert.Matches("^Fvl_[a-z0-9]{8}_20260304\\.png$", ElementNaming.NewFileName(ElementKind.Gradient, new DateTime(2026, 3, 4)));
    }
}
