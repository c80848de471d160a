namespace RacePaintShop.Core.Sims;

/// <summary>
/// SimProfil: Textur-Format, Recolor-Patterns und Pfad-Defaults unterscheiden sich pro Sim.
/// </summary>
/// <param name="Sim">Welcher Sim dieses Profil gehört.</param>
/// <param name="DisplayName">Anzeigename für die Workbench.</param>
/// <param name="HasRecolorPatterns">iR kennt Recolor-Patterns; LMU bringt sie nicht mit.</param>
/// <param name="TgaBitsPerPixel">iR: 24, LMU: 32 (Deckkraft im Alpha).</param>
/// <param name="ExportRegionTga">Eigene TGAs pro Region.</param>
public sealed record SimProfile(
    SimType Sim,
    string DisplayName,
    bool HasRecolorPatterns,
    int TgaBitsPerPixel,
    bool ExportRegionTga)
{
    /// <summary>iRacing-Profil.</summary>
    public static readonly SimProfile IRacing = new(
        Sim: SimType.IRacing,
        DisplayName: "iRacing",
        HasRecolorPatterns: true,
        TgaBitsPerPixel: 24,
        ExportRegionTga: false);

    /// <summary>Le-Mans-Ultimate-Profil.</summary>
    public static readonly SimProfile LeMansUltimate = new(
        Sim: SimType.LeMansUltimate,
        DisplayName: "Le Mans Ultimate",
        HasRecolorPatterns: false,
        TgaBitsPerPixel: 32,
        ExportRegionTga: true);

    /// <summary>Profil für eine <see cref="SimType"/>.</summary>
    public static SimProfile For(SimType sim) => sim switch
    {
        SimType.LeMansUltimate => LeMansUltimate,
        _ => IRacing,
    };

    /// <summary>Default-Lackierungs-Wurzel des Sims — iR Paint-Ordner, LMU Steam-Roots.</summary>
    public string DefaultLiveryRoot()
    {
        // For LMU the root comes only from probing the drives, so it can come back null when
        // nothing is found.
        return this.Sim == SimType.LeMansUltimate ? FindLmuLiveries() : IRacingPaths.DefaultPaintRoot();
    }

    private static string? FindLmuLiveries() => FindLmuSubfolder(@"UserData\Liveries");

    /// <summary>Ordner der Lackierungs-Vorlagen in der LMU-Installation.</summary>
    public static string? DefaultLmuTemplateRoot()
    {
        // This uses the same drive and Steam-library search as the livery folder, with a different
        // subfolder.
        return FindLmuSubfolder(@"Support\LiveryTemplates");
    }

    private static string? FindLmuSubfolder(string relative)
    {
        // Only drives C to F are probed. On each drive the Program Files Steam folder is checked
        // before SteamLibrary, and the first existing folder wins.
        foreach (var drive in new[] { "C", "D", "E", "F" })
        {
            var p1 = $@"{drive}:\Program Files (x86)\Steam\steamapps\common\Le Mans Ultimate\{relative}";
            if (Directory.Exists(p1)) return p1;

            var p2 = $@"{drive}:\SteamLibrary\steamapps\common\Le Mans Ultimate\{relative}";
            if (Directory.Exists(p2)) return p2;
        }

        // Null means no LMU install was found in any probed location.
        return null;
    }
}
