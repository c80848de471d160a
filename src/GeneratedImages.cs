namespace RacePaintShop.Core;

/// <summary>
/// Erzeugte Bilder, die zu nichts mehr gehören – jede KI-Änderung erzeugt ein neues Bild und löscht das
/// alte nicht, weil dasselbe Bild noch von einem anderen Projekt gebraucht werden kann.
/// Gezählt werden ganze Dateien; die Bytes stehen zusätzlich dabei.
/// </summary>
public static class GeneratedImages
{
    /// <summary>Alle PNG-Dateien unter <see cref="AppPaths.Generated"/>, die von keinem gespeicherten
    /// Projekt und keinem der übergebenen, noch in Arbeit befindlichen Pfade referenziert werden.</summary>
    public static (List<string> Files, long Bytes) FindUnused(IEnumerable<string>? inArbeit = null)
    {
        // Paths still being edited count as referenced, so their images survive this run.
        var referenced = CollectReferenced();
        if (inArbeit is not null)
            foreach (var p in inArbeit) Add(referenced, p);

        var files = new List<string>();
        long bytes = 0;
        if (Directory.Exists(AppPaths.Generated))
            foreach (var file in Directory.EnumerateFiles(AppPaths.Generated, "*.png"))
            {
                // Compared as full paths without case, as CollectReferenced stores them. The
                // returned list keeps the enumerated path.
                string full = Path.GetFullPath(file);
                if (referenced.Contains(full))
                    continue;
                files.Add(file);
                // If the size cannot be read, the file stays listed but adds nothing to the byte
                // total.
                try { bytes += new FileInfo(file).Length; } catch { }
            }
        return (files, bytes);
    }

    /// <summary>Löscht die Dateien; eine fehlgeschlagene Einzeldatei hält die restlichen nicht auf.</summary>
    public static long Delete(IEnumerable<string> files)
    {
        long freed = 0;
        foreach (var file in files)
        {
            try
            {
                // Size is read before deleting, so a file adds to the freed total only if its
                // delete succeeded.
                long size = new FileInfo(file).Length;
                File.Delete(file);
                freed += size;
            }
            catch { }
        }
        return freed;
    }

    /// <summary>Alle Bildpfade (samt Varianten) jedes Overlays in jedem gespeicherten Projekt.</summary>
    private static HashSet<string> CollectReferenced()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(AppPaths.Projects))
            return set;

        foreach (var file in Directory.EnumerateFiles(AppPaths.Projects, "*.json"))
        {
            LiveryProject project;
            try { project = LiveryProject.Load(file); }
            // A broken, locked or half-written project hides which images it uses, so none may
            // count as unused: the scan fails instead of listing them for deletion.
            catch (Exception e) { throw new IOException($"Projektdatei '{file}' ist nicht lesbar.", e); }
            foreach (OverlayElement o in project.Overlays)
            {
                Add(set, o.ImagePath);
                foreach (var v in o.Variants) Add(set, v);
                foreach (var m in o.MasterVariants) Add(set, m);
            }
        }
        return set;
    }

    private static void Add(HashSet<string> set, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Paths that GetFullPath rejects are skipped instead of aborting the scan.
        try { set.Add(Path.GetFullPath(path)); } catch { }
    }
}
