using System.Text.Json;
using System.Text.Json.Serialization;
using RacePaintShop.Core.Sims;

namespace RacePaintShop.Core;

/// <summary>Ein Layer des Templates — eine Ebene der importierten PSD.</summary>
public sealed class TemplateLayer
{
    public int Index { get; set; }                    // Nr. in der PSD-Ebenenliste
    public string Name { get; set; } = "";            // Ebenen-Label aus der PSD
    public int PatternNumber { get; set; } = -1;      // 001 … 999, sonst -1
    public LayerRole Role { get; set; }
    public string File { get; set; } = "";            // gerenderte PNG-Datei im Template-Ordner
    public string? Thumbnail { get; set; }            // kleine Vorschau (nur Muster)
}

/// <summary>Ein importiertes Template. Wird als <c>manifest.json</c> im Template-Ordner gespeichert.</summary>
public sealed class TemplateManifest
{
    /// <summary>
    /// Enums are written by name, so reordering LayerRole or SimType values does not change how
    /// saved manifests read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Name { get; set; } = "";
    public SimType Sim { get; set; }
    public string SourceFile { get; set; } = "";
    public List<TemplateLayer> Layers { get; set; } = [];
    public int Width { get; set; }
    public int Height { get; set; }
    public DateTime ImportedUtc { get; set; }
    /// <summary>Optionale Regionen-Datei, relativ zum Template-Ordner.</summary>
    public string? ImportedRegionFile { get; set; }

    /// <summary>Voller Pfad zu <see cref="ImportedRegionFile"/>, oder <c>null</c>.</summary>
    [JsonIgnore]
    public string? ImportedRegionPath => ImportedRegionFile != null ? Path.Combine(Directory, ImportedRegionFile) : null;

    /// <summary>Die Hauptachse der Spiegelung, falls bekannt.</summary>
    public double? HauptAchse { get; set; }

    /// <summary>Die Deckung der Hauptachse, falls bekannt.</summary>
    public double? HauptachsenDeckung { get; set; }

    /// <summary>Ob die Fahrzeugnase nach links zeigt, falls bekannt.</summary>
    public bool? NaseLinks { get; set; }

    /// <summary>Eigene Schnittmuster, die der Benutzer im Editor anlegt.</summary>
    public List<RacePaintShop.Core.Regions.CustomRegion> CustomRegions { get; set; } = [];

    /// <summary>Zu spiegelnde Bänder.</summary>
    public List<RacePaintShop.Core.Regions.Spiegelband> Spiegelbaender { get; set; } = [];

    /// <summary>
    /// Not persisted, so a template folder can be moved or renamed and still load. Inside this
    /// class, Directory means this property, not System.IO.Directory.
    /// </summary>
    [JsonIgnore]
    public string Directory { get; set; } = "";

    /// <summary>Nur die Muster-Ebenen, nach Nummer sortiert.</summary>
    public IEnumerable<TemplateLayer> Patterns => Layers
        .Where(l => l.Role == LayerRole.Pattern)
        .OrderBy(l => l.PatternNumber);

    /// <summary>Nur die „Region X"-Kachel-Zonen, nach Nummer sortiert.</summary>
    public IReadOnlyList<TemplateLayer> RegionZones => Layers
        .Where(l => l.Role == LayerRole.RegionZone)
        .OrderBy(l => l.PatternNumber)
        .ToList();

    /// <summary>
    /// Returns the first match in Layers order, or null when no layer has the role.
    /// </summary>
    public TemplateLayer? FindFirst(LayerRole role) => Layers.FirstOrDefault(l => l.Role == role);

    /// <summary>Quelle für die Regionen-Ermittlung: bevorzugt das Wireframe
    /// (<see cref="LayerRole.WirePreview"/>), sonst die Deckungsmaske (<see cref="LayerRole.CoverageMask"/>).</summary>
    public TemplateLayer? RegionSource => FindFirst(LayerRole.WirePreview) ?? FindFirst(LayerRole.CoverageMask);

    /// <summary>Quelle für die Flächenmaske: bevorzugt die Deckungsmaske (<see cref="LayerRole.CoverageMask"/>),
    /// sonst das Wireframe (<see cref="LayerRole.WirePreview"/>).</summary>
    public TemplateLayer? PanelMaskSource => FindFirst(LayerRole.CoverageMask) ?? FindFirst(LayerRole.WirePreview);

    public string LayerPath(TemplateLayer layer) => Path.Combine(Directory, layer.File);

    /// <summary>Pfad der Regionen-Karte im Template-Ordner.</summary>
    public string RegionMapPath => Path.Combine(Directory, "regions.png");
    /// <summary>
    /// Checks the disk on every access; the result is not cached.
    /// </summary>
    public bool HasRegionMap => File.Exists(RegionMapPath);

    /// <summary>Pfad der Kantenschnitt-Maske im Template-Ordner.</summary>
    public string RegionCutPath => Path.Combine(Directory, "cuts.png");
    public bool HasRegionCuts => File.Exists(RegionCutPath);

    public void Save()
    {
        var json = JsonSerializer.Serialize(this, JsonOptions);
        // Overwrites any existing manifest.json, and Directory must already exist.
        File.WriteAllText(Path.Combine(Directory, "manifest.json"), json);
    }

    public static TemplateManifest Load(string templateDirectory)
    {
        var path = Path.Combine(templateDirectory, "manifest.json");
        // A JSON literal null yields null and becomes an error here. A missing file or malformed
        // JSON throws from the read or the parser instead.
        var manifest = JsonSerializer.Deserialize<TemplateManifest>(File.ReadAllText(path), JsonOptions)
            ?? throw new InvalidDataException($"manifest.json in '{templateDirectory}' ist ungültig.");
        // Directory is not stored in the JSON, so it must be set here. Every path member combines
        // with it, and while it is empty they resolve against the working directory.
        manifest.Directory = templateDirectory;
        return manifest;
    }
}
