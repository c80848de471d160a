using System.Text.RegularExpressions;
using ImageMagick;

namespace RacePaintShop.Core;

/// <summary>
/// Legt aus einem importierten iRacing-Livery eine neue Vorlage an: gleiche
/// Texturaufteilung wie die Vorlage des Teams (Base-Slot, Wire-Preview,
/// Coverage-Mask, Region-Zonen), deren Geometrie/Größe aber unverändert blieb
/// — damit bildet die Vorlage exakt dieses Auto ab. Die Base-Datei wird durch
/// das importierte Livery ersetzt, Bandzonen werden nicht übernommen (ein
/// Import bringt keine Schnittzone mit).
/// </summary>
public static class LiveryTemplateFactory
{
    // Rollen, die eine Livery-Vorlage hat bzw. braucht.
    private static readonly HashSet<LayerRole> Keep =
    [
        LayerRole.Base, LayerRole.WirePreview, LayerRole.CoverageMask, LayerRole.RegionZone,
    ];

    /// <param name="sourceTemplateDir">Vorlage des Teams (liefert die Slot-Struktur).</param>
    /// <param name="customskinPath">gewählte customskin.tga (Quelle der Base-Datei).</param>
    /// <param name="regionPath">customskin_region zum selben Export, oder null.</param>
    /// <param name="newName">Name der neuen Master-Vorlage.</param>
    /// <returns>Ordner der neuen Vorlage.</returns>
    public static string CreateFromLivery(
        string sourceTemplateDir, string customskinPath, string? regionPath, string newName)
    {
        var source = TemplateManifest.Load(sourceTemplateDir);

        // A fresh folder is chosen, so an existing template is never overwritten; the copy below
        // can overwrite only files inside this new folder.
        string destDir = UniqueTemplateDir(newName);
        Directory.CreateDirectory(destDir);

        // 1) Slot-Dateien (Preview, Mask, Regionzonen …) 1:1 übernehmen.
        foreach (string file in Directory.EnumerateFiles(sourceTemplateDir))
            File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), overwrite: true);

        // The manifest is loaded from the copy, not the source, so the changes below apply only to
        // the new template.
        var manifest = TemplateManifest.Load(destDir);
        manifest.Name = newName;
        manifest.SourceFile = customskinPath;
        manifest.ImportedUtc = DateTime.UtcNow;

        // 2) Base-Layer = das importierte Livery (auf Slotgröße skaliert, PNG wie die übrigen Ebenen).
        TemplateLayer? baseLayer = manifest.FindFirst(LayerRole.Base);
        // If the source has no Base layer, this default file name is used and a matching layer
        // entry is inserted further down.
        string baseFile = baseLayer?.File ?? "000_Base.png";
        using (var img = new MagickImage(customskinPath))
        {
            // Any other export size is stretched to the slot size with the aspect ratio ignored: a
            // 2048×2048 export for a 1024×1024 template becomes 1024×1024, and a non-square export
            // is distorted, not padded.
            if (img.Width != (uint)manifest.Width || img.Height != (uint)manifest.Height)
                img.Resize(new MagickGeometry((uint)manifest.Width, (uint)manifest.Height)
                { IgnoreAspectRatio = true });
            img.Format = MagickFormat.Png;
            img.Write(Path.Combine(destDir, baseFile));
        }
        // Index 0 puts the added Base entry at the bottom of the layer list.
        if (baseLayer is null)
            manifest.Layers.Insert(0, new TemplateLayer
            {
                Index = 0, Name = "Base", Role = LayerRole.Base, File = baseFile,
            });

        // 3) Bandzonen raus (ein Import hat keine) — alles andere behalten.
        manifest.Layers.RemoveAll(l => !Keep.Contains(l.Role));

        // 4) Region-Preview übernehmen (customskin_region), falls vorhanden.
        if (regionPath is not null && File.Exists(regionPath))
        {
            // A fixed name is used whatever the export is called; overwrite is needed because the
            // copied slot files may already contain one.
            File.Copy(regionPath, Path.Combine(destDir, "imported_region.tga"), overwrite: true);
            manifest.ImportedRegionFile = "imported_region.tga";
        }

        manifest.Save();
        return destDir;
    }

    /// <summary>iRacing exportiert je Livery zwei TGAs:
    /// <c>customskin.tga</c> und <c>customskin_region.tga</c>. Liefert zur
    /// gewählten Datei beide Pfade (Region ggf. null).</summary>
    public static (string customskin, string? region) ResolveLiveryPair(string chosenPath)
    {
        string dir = Path.GetDirectoryName(chosenPath) ?? "";
        string chosen = Path.GetFileName(chosenPath);
        string? region;
        string skin;
        // The check is case-insensitive, and any file name containing "region" is treated as the
        // region export.
        if (chosen.Contains("region", StringComparison.OrdinalIgnoreCase))
        {
            region = chosenPath;
            skin = InsertRegion(chosenPath, remove: true);
        }
        else
        {
            skin = chosenPath;
            region = InsertRegion(chosenPath, remove: false);
            // A name without "customskin" comes back unchanged and is no region export.
            if (region == chosenPath) region = null;
        }
        // The derived name may not exist on disk; then the first TGA in the folder whose name
        // contains "customskin_region" is used, or null if there is none.
        if (!File.Exists(region))
            region = Directory.EnumerateFiles(dir, "*.tga").FirstOrDefault(
                f => Path.GetFileName(f).Contains("customskin_region",
                    StringComparison.OrdinalIgnoreCase));
        // Basis = immer customskin.tga (sonst landet die Maskenansicht in der
        // Base-Logik). Fehlt das Basisfile, ein anderes customskin-TGA im Ordner,
        // sonst das gewählte. A region name without "customskin_region" comes back unchanged as
        // skin and is not taken for it.
        string liverySource = File.Exists(skin) && skin != region
            ? skin
            : Directory.EnumerateFiles(dir, "*.tga").FirstOrDefault(f =>
                  Path.GetFileName(f).Contains("customskin",
                      StringComparison.OrdinalIgnoreCase)
                  && !Path.GetFileName(f).Contains("region",
                      StringComparison.OrdinalIgnoreCase))
              ?? chosenPath;
        return (liverySource, region);
    }

    private static string InsertRegion(string path, bool remove)
    {
        string dir = Path.GetDirectoryName(path) ?? "";
        string name = Path.GetFileName(path);
        // The replacement is case-insensitive; a name without the searched text comes back
        // unchanged.
        string cand = remove
            ? name.Replace("customskin_region", "customskin",
                StringComparison.OrdinalIgnoreCase)
            : name.Replace("customskin", "customskin_region",
                StringComparison.OrdinalIgnoreCase);
        return Path.Combine(dir, cand);
    }

    /// <summary>Passende Team-Vorlage vorschlagen: Schlüsselwörter aus dem
    /// Liverypfad und dessen Ordnernamen (z. B. „porsche“, „911“) werden gegen
    /// Namen bzw. Ordner der Vorlagen abgeglichen.</summary>
    public static string? SuggestSourceTemplateDir(
        string liveryPath, IEnumerable<(string Name, string Dir)> templates)
    {
        // The parent folder name is appended and everything is lowercased, so the all-lowercase
        // keys below match regardless of case.
        string hay = (liveryPath + " " +
                      Path.GetFileName(Path.GetDirectoryName(liveryPath) ?? ""))
            .ToLowerInvariant();
        (string Key, string Match)[] keys =
        [
            ("boxer", "porsche"), ("porsche", "porsche"), ("911", "porsche"), ("963", "porsche"),
            ("ferrari", "ferrari"), ("296", "ferrari"), ("499", "ferrari"), ("488", "ferrari"),
            ("m4", "bmwm4"), ("m-hybrid", "bmwmhybrid"), ("bmw", "bmw"),
            ("corvette", "corvette"), ("z06", "corvette"), ("c8", "corvette"),
            ("mustang", "mustang"), ("ford", "mustang"),
            ("valkyrie", "valkyrie"), ("aston", "aston"), ("vantage", "aston"),
            ("mclaren", "mclaren"), ("720", "mclaren"),
            ("mercedes", "mercedes"), ("amg", "mercedes"),
            ("huracan", "huracan"), ("lambo", "lamborghini"), ("lamborghini", "lamborghini"),
            ("sc63", "sc63"), ("lexus", "lexus"), ("rcf", "lexus"),
            ("toyota", "toyota"), ("gr010", "toyota"), ("peugeot", "peugeot"), ("9x8", "peugeot"),
            ("cadillac", "cadillac"), ("alpine", "alpine"), ("oreca", "oreca"),
        ];
        var list = templates.ToList();
        // Key order decides, so a model key stands before its brand's. The first key found in the
        // path, not inside a longer number, that also has a matching template wins. A key with no
        // matching template falls through to the next key.
        foreach (var (key, match) in keys)
            if (Regex.IsMatch(hay, $@"(?<!\d){Regex.Escape(key)}(?!\d)"))
            {
                // Spaces are removed from names and underscores from folders, so "BMW M4" or
                // "bmw_m4" matches "bmwm4".
                var hit = list.FirstOrDefault(t =>
                    t.Name.Replace(" ", "").ToLowerInvariant().Contains(match)
                    || t.Dir.Replace("_", "").ToLowerInvariant().Contains(match));
                // A miss yields the default tuple, whose Dir is null.
                if (hit.Dir is not null) return hit.Dir;
            }
        return null;
    }

    private static string UniqueTemplateDir(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Invalid file-name characters become '_'; a name that ends up empty falls back to
        // "Livery".
        string safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        if (safe.Length == 0) safe = "Livery";
        string baseDir = Path.Combine(AppPaths.Templates, safe);
        string dir = baseDir;
        // Clashes get a suffix starting at 2: "GT3", then "GT3_2", "GT3_3".
        int n = 2;
        while (Directory.Exists(dir)) dir = $"{baseDir}_{n++}";
        return dir;
    }
}
