using RacePaintShop.Core.Regions;
using System.Text.Json.Serialization;

namespace RacePaintShop.Core;

/// <summary>
/// Einstellungen einer Lackzone.
/// </summary>
public sealed class ZoneSettings
{
    public string Color { get; set; } = "#FFFFFF";
    public PaintFinish Finish { get; set; }
    public bool Metallic { get; set; }
    public string? MetallicColor { get; set; }

    /// <summary>
    /// With Metallic set but no MetallicColor, the base colour is returned unchanged. The blend is
    /// two parts base to one part metallic with integer division: #FF0000 with #FFFFFF gives
    /// #FF5555.
    /// </summary>
    public RgbColor EffectiveColor()
    {
        var a = RgbColor.FromHex(Color);
        if (!Metallic || MetallicColor == null) return a;
        // simulierter metallischer Glanz: Grundton zu einem Drittel mit dem Metallic-Ton mischen
        var b = RgbColor.FromHex(MetallicColor);
        return new((byte)((a.R * 2 + b.R) / 3),
                   (byte)((a.G * 2 + b.G) / 3),
                   (byte)((a.B * 2 + b.B) / 3));
    }

    public ZoneSettings Clone() => new()
    {
        Color = Color, Finish = Finish, Metallic = Metallic, MetallicColor = MetallicColor
    };
}

/// <summary>
/// LMU: ein benannter Teil für die Part-Map-Palette — die Farben der einzelnen
/// Teile (z. B. Haube, Türen, Spoiler) werden NICHT aus der Vorlage gelesen (die
/// ist auf der Ganz-Wagen-Maske überall einfarbig weiß), sondern als Palette hier
/// zugewiesen und beim Export anhand der Part-Map (Farbe → Teil) angewendet.
/// </summary>
public sealed class LmuPart
{
    public string? Name { get; set; }       // optionales Label (Part-Map-Farben sind freie Hex-Schlüssel)
    public string Color { get; set; } = "#3C78C8";

    public LmuPart Clone() => new() { Color = Color, Name = Name };
}

/// <summary>
/// Ein importiertes Element (z. B. eigenes Sponsoren-Bild), das frei
/// im Template platziert wird.
/// </summary>
public sealed class OverlayElement
{
    public string ImagePath { get; set; } = "";
    public int LabelIndex { get; set; }
    public double X { get; set; }           // Platzierung
    public double Y { get; set; }
    public double Scale { get; set; } = 1;
    public double Rotation { get; set; }
    public bool Visible { get; set; } = true;
    public double Opacity { get; set; } = 1;
    public bool BaseDesign { get; set; }    // Basedesign-Element → PNG-Export
    public bool Erase { get; set; }         // Radierer-Element: Ziel-Alphas →0
    public List<CarRegion> SourceRegions { get; set; } = new();
    /// <summary>Wechselgrafik (Sponsoren-Pool): alternative PNGs dieses
    /// Elements — das Projekt trägt eine gewählte Variante im
    /// ImagePath.</summary>
    public List<string> Variants { get; set; } = new();
    /// <summary>Fest definierte Varianten aus dem Master-XML (Szenarios/Farbkarten).
    /// Element-lokal — sie sprechen pro Element einen besonderen Ort an, können
    /// in ein anderes Element nicht gemixt werden, daher KEINE Cross-Element-Bibliothek.</summary>
    public List<string> MasterVariants { get; set; } = new();
    public string? FillSpec { get; set; }   // lose Fläche: rect:x0,y0,x1,y1 / ell:cx,cy,rx,ry (Template 0..1)
    public string? TextSpec { get; set; }   // Text-Label
    public string? AufbauSpec { get; set; } // Aufbau(Farben)-Two-Step-Label (prj_aufb*): Masken + je 8-Farben-Palette (Zone+Finish+Metallic), rendert Stufe 2B
    public string? FarbkarteSpec { get; set; } // Farbkarte(/Szenario-MC)-Two-Step-Label (prj_farb/prj_scn): Masken + Farbkarte, rendert Stufe 2B
    public string? Area { get; set; }       // formularseitige Areas (piped)

    /// <summary>Anzeigename im ItemsControl — Dateiname ohne Endung statt voller Pfad.</summary>
    [JsonIgnore] public string DisplayName => Path.GetFileNameWithoutExtension(ImagePath);

    /// <summary>
    /// SourceRegions, Variants and MasterVariants get new lists, so list edits on the copy leave the source alone.
    /// </summary>
    public OverlayElement Clone() => new()
    {
        ImagePath = ImagePath, LabelIndex = LabelIndex, X = X, Y = Y, Scale = Scale, Rotation = Rotation,
        Visible = Visible, Opacity = Opacity, BaseDesign = BaseDesign, Erase = Erase,
        SourceRegions = new List<CarRegion>(SourceRegions), Variants = new List<string>(Variants),
        MasterVariants = new List<string>(MasterVariants),
        FillSpec = FillSpec, TextSpec = TextSpec, AufbauSpec = AufbauSpec,
        FarbkarteSpec = FarbkarteSpec, Area = Area
    };
}

/// <summary>
/// Ein gespeichertes Projekt (<c>.rpnt.json</c>). Farben werden als
/// Hex gespeichert, damit die Dateien lesbar/diffbar bleiben.
/// </summary>
public sealed class LiveryProject
{
    /// <summary>
    /// Anzahl der Zonen im Designer (GUI-Obergrenze).
    /// </summary>
    public const int MaxZones = 10;

    /// <summary>Zahl der Vorlagen-Zonen.</summary>
    public const int TemplateZoneCount = 3;

    public string Name { get; set; } = "Neue Lackierung";
    public string TemplateDir { get; set; } = "";

    /// <summary>Muster 1–8 (+ Custom).</summary>
    public int PatternNumber { get; set; } = 1;
    public string? CustomPatternPath { get; set; }
    public int CustomZoneCount { get; set; } = 4;

    /// <summary>Alle Zonen; Muster nutzen 3, Custom bis 10.</summary>
    public List<ZoneSettings> Zones { get; set; } = DefaultZones();

    /// <summary>Abwärtskompatibilität (ersetzt durch Zones; Migration beim Laden).</summary>
    public string? Color1 { get; set; }
    public string? Color2 { get; set; }
    public string? Color3 { get; set; }
    public PaintFinish? Finish1 { get; set; }
    public PaintFinish? Finish2 { get; set; }
    public PaintFinish? Finish3 { get; set; }
    public bool? Metallic1 { get; set; }
    public bool? Metallic2 { get; set; }
    public bool? Metallic3 { get; set; }

    /// <summary>Nur das, was der Designer gestaltet — für Master-Boxen-Design.</summary>
    public LiveryProject CloneDesignFor(string templateDir,
        bool includeOverlays = false, bool includeLmuPalette = false) => new()
        {
            Name = Name, TemplateDir = templateDir,
            PatternNumber = PatternNumber, CustomPatternPath = CustomPatternPath,
            CustomZoneCount = CustomZoneCount,
            Zones = Zones.Select(z => z.Clone()).ToList(),
            ShowCarbon = ShowCarbon, ShowDecals = ShowDecals,
            ShowImsaDecals = ShowImsaDecals,
            ShowNumberPlates = ShowNumberPlates,
            ShowCarStickers = ShowCarStickers, ShowClassStickers = ShowClassStickers,
            // Cross-Car Basedesign: nur die Ebenen mitnehmen, die der gewählte Übertrag trägt
            Overlays = includeOverlays
                ? Overlays.Select(o => o.Clone()).ToList() : new(),
            LmuParts = includeLmuPalette
                ? LmuParts.Select(p => p.Clone()).ToList() : new()
        };

    /// <summary>Partielle Übernahme: nur die gewählten Design-Ebenen, sonst unberührt.</summary>
    public void ApplyDesignTo(LiveryProject target, bool includeBase,
        bool includeOverlays, bool includeLmuPalette)
    {
        // The target's Name and TemplateDir are never touched. Each flag replaces its whole layer,
        // including the lists.
        if (includeBase)
        {
            target.PatternNumber = PatternNumber;
            target.CustomPatternPath = CustomPatternPath;
            target.CustomZoneCount = CustomZoneCount;
            // Zones, overlays and parts are cloned item by item, so later edits to the target do
            // not reach this project.
            target.Zones = Zones.Select(z => z.Clone()).ToList();
            target.ShowCarbon = ShowCarbon;
            target.ShowDecals = ShowDecals;
            target.ShowImsaDecals = ShowImsaDecals;
            target.ShowNumberPlates = ShowNumberPlates;
            target.ShowCarStickers = ShowCarStickers;
            target.ShowClassStickers = ShowClassStickers;
        }
        if (includeOverlays)
            target.Overlays = Overlays.Select(o => o.Clone()).ToList();
        if (includeLmuPalette)
            target.LmuParts = LmuParts.Select(p => p.Clone()).ToList();
    }

    /// <summary>Vorbelegung: Basis Weiß, Akzent Rot, Detail Schwarz.</summary>
    public static List<ZoneSettings> DefaultZones() => new()
    {
        new ZoneSettings { Color = "#EBEBEB" },
        new ZoneSettings { Color = "#C81E28" },
        new ZoneSettings { Color = "#19191E" }
    };

    public bool ShowDecals { get; set; } = true;
    public bool ShowNumberPlates { get; set; } = true;
    public bool ShowCarStickers { get; set; } = true;
    public bool ShowClassStickers { get; set; } = true;

    /// <summary>Carbon-Grundebene ein-/ausschalten.</summary>
    public bool ShowCarbon { get; set; }

    /// <summary>IMSA-Decals nur mitrendern/exportieren, wenn man sie braucht.</summary>
    public bool ShowImsaDecals { get; set; }

    /// <summary>Importierte Bild-Überlagerungen: Sponsoren-PNG/Logo frei
    /// in den Vorlagen-Adressraum gesetzt.</summary>
    public List<OverlayElement> Overlays { get; set; } = new();

    /// <summary>LMU: Teil→Farbe-Zuordnung. null = keine (Vorlage-Farben).</summary>
    public string? LmuPartMapFile { get; set; }

    /// <summary>LMU: benannte Teil-Palette (neben der Part-Map) — Part-Map-Farbe →
    /// hier zugewiesene Farbe.</summary>
    public List<LmuPart> LmuParts { get; set; } = new();

    /// <summary>
    /// Clears the legacy fields on this instance as well, not only in the file. With
    /// WhenWritingNull they are then left out of the JSON.
    /// </summary>
    public void Save(string path)
    {
        // Alt-Felder nie mehr schreiben.
        Color1 = Color2 = Color3 = null;
        Finish1 = Finish2 = Finish3 = null;
        Metallic1 = Metallic2 = Metallic3 = null;

        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(this, JsonOptions));
    }

    public static LiveryProject Load(string path)
    {
        // A file holding JSON null deserializes to null and is rejected here.
        var project = System.Text.Json.JsonSerializer.Deserialize<LiveryProject>(
            File.ReadAllText(path), JsonOptions)
                      ?? throw new InvalidDataException($"Projektdatei '{path}' ist ungültig.");
        // Migration runs first, so legacy colours replace Zones before the empty and size checks.
        // An empty list falls back to the three defaults, and more than MaxZones is cut to the
        // first ten.
        MigrateLegacyZones(project);
        if (project.Zones.Count == 0) project.Zones = DefaultZones();
        if (project.Zones.Count > MaxZones)
            project.Zones = project.Zones.Take(MaxZones).ToList();
        return project;
    }

    /// <summary>
    /// Überführt Alt-Projekte mit Color1/Color2/Color3 (3 Zonen) in Zones.
    /// </summary>
    internal static void MigrateLegacyZones(LiveryProject project)
    {
        // Only a set colour triggers migration; legacy finishes or metallic flags without any
        // colour are ignored. Once triggered, any Zones read from the file are replaced. Missing
        // colours take the same values as DefaultZones, and missing finishes take the enum
        // default.
        if (project.Color1 == null && project.Color2 == null && project.Color3 == null) return;
        project.Zones = new List<ZoneSettings>
        {
            new() { Color = project.Color1 ?? "#EBEBEB", Finish = project.Finish1.GetValueOrDefault(), Metallic = project.Metallic1 ?? false },
            new() { Color = project.Color2 ?? "#C81E28", Finish = project.Finish2.GetValueOrDefault(), Metallic = project.Metallic2 ?? false },
            new() { Color = project.Color3 ?? "#19191E", Finish = project.Finish3.GetValueOrDefault(), Metallic = project.Metallic3 ?? false }
        };
        project.Color1 = project.Color2 = project.Color3 = null;
        project.Finish1 = project.Finish2 = project.Finish3 = null;
        project.Metallic1 = project.Metallic2 = project.Metallic3 = null;
    }

    /// <summary>
    /// Enums are written as names rather than numbers, and null properties are omitted.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}
