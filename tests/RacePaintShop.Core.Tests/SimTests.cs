using RacePaintShop.Core.Sims;

namespace RacePaintShop.Core.Tests;

public class SimTests
{
    [Fact]
    public void CarFolders_FileNames_Profiles()
    {
        var d = TestData.NewDir();
        foreach (var n in new[] { "b", "a" }) Directory.CreateDirectory(Path.Combine(d, n));
        File.WriteAllText(Path.Combine(d, "f.txt"), "");
        // Only subfolders come back, sorted by name: "b" is created before "a", and the plain file
        // f.txt is left out.
        Assert.Equal(["a", "b"], IRacingPaths.CarFolders(d));
        // A folder that does not exist yields an empty list.
        Assert.Empty(IRacingPaths.CarFolders(Path.Combine(d, "none")));
        Assert.Equal("car_7.tga car_team_7.tga car_spec_7.tga car_spec_team_7.tga", string.Join(" ",
            IRacingPaths.PaintFileName("7", false), IRacingPaths.PaintFileName("7", true), IRacingPaths.SpecFileName("7", false), IRacingPaths.SpecFileName("7", true)));
        var (ir, lmu) = (SimProfile.For(SimType.IRacing), SimProfile.For(SimType.LeMansUltimate));
        // iRacing writes 24-bit TGA and has recolour patterns; LMU writes 32-bit TGA and exports
        // the region TGA.
        Assert.Equal((24, true, false, 32, false, true), (ir.TgaBitsPerPixel, ir.HasRecolorPatterns, ir.ExportRegionTga, lmu.TgaBitsPerPixel, lmu.HasRecolorPatterns, lmu.ExportRegionTga));
    }

    /// <summary>
    /// A name with no matching folder, or an empty name, gives null.
    /// </summary>
    [Theory]
    [InlineData("Pro Trucks Legacy", "ProTrucksLegacy")]
    [InlineData("Mercedes-AMG GT3 2020", "mercedesamgevogt3")]
    [InlineData("BMW xyz", null)]
    [InlineData("", null)]
    public void GuessCarFolder(string name, string? expected)
        => Assert.Equal(expected, IRacingPaths.GuessCarFolder(name, ["bmwm4gt3", "mercedesamgevogt3", "ProTrucksLegacy"]));
}
