using System.Runtime.CompilerServices;

namespace RacePaintShop.Core.Tests;

public class PsdStructureTests
{
    internal static string Fixture([CallerFilePath] string src = "") => Path.Combine(Path.GetDirectoryName(src)!, "Fixtures", "lmu.psd");

    // Names as Magick.NET labels them ("Nummer ü": ImageMagick keeps the unicode name's low bytes, read as UTF-8);
    // the empty "Nummer ü" in Carbon Parts is no frame, so it is left out.
    [Fact]
    public void ParseLayers_GivesPixelLayersBottomUpWithGroupsAndVisibility()
    {
        var layers = PsdStructure.ParseLayers(Fixture())
            .Select(l => $"{l.Name}|{l.Visible}|{l.TopGroup}|{l.ParentGroup}|{string.Join("/", l.GroupPath)}");
        Assert.Equal([
            "Disable|True|||",
            "carbon weave|True|Carbon Parts|Carbon Parts|Carbon Parts",
            "carbon spare|False|Carbon Parts|Carbon Parts|Carbon Parts",
            "Nummer \uFFFD|True|Number Plates|Number Plates|Number Plates",
            "gt3 badge|True|Class Stickers|GT3|Class Stickers/GT3",
            "hyper badge|False|Class Stickers|Hypercar|Class Stickers/Hypercar",
            "sponsor|False|Car Stickers|Car Stickers|Car Stickers",
            "wireframe|True|||",
        ], layers);

        var png = Path.Combine(TestData.NewDir(), "x.psd");
        File.WriteAllBytes(png, new byte[64]);
        Assert.Throws<InvalidDataException>(() => PsdStructure.ParseLayers(png));
    }
}
