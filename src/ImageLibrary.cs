using System.IO;

namespace RacePaintShop.Core;

public sealed record LibraryCar(Sims.SimType? Sim, string Car, IReadOnlyList<LibraryImage> Images)
{
    /// <summary>
    /// True for the bucket of loose designs that are not embedded in any car template.
    /// They are assets that exist only to author a design — ki masters and design
    /// masters — so they can be reused on another car.
    /// </summary>
    public bool IsDesignReference { get; init; }
}

/// <summary>
/// Lists the images already generated, grouped per car.
/// </summary>
public static class ImageLibrary
{
    /// <summary>
    /// Assets that exist only to author a design.
    /// </summary>
    internal static bool IsAuthoringAsset(string p)
    {
        var name = Path.GetFileName(p);
        return name.StartsWith("ki_master_", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("design_master_", StringComparison.OrdinalIgnoreCase);
    }
    public static IReadOnlyList<LibraryCar> Scan()
    {
        // Project files carry the full settings for every image the designer has
        // actually placed.
        var projects = new List<(LiveryProject Project, TemplateManifest Manifest)>();
        if (Directory.Exists(AppPaths.Projects))
        {
            foreach (var file in Directory.GetFiles(AppPaths.Projects, "auto_*.json"))
            {
                // An unreadable project or manifest skips only that file, not the whole scan.
                try
                {
                    var project = LiveryProject.Load(file);
                    var dir = Path.Combine(AppPaths.Templates, project.TemplateDir);
                    if (!File.Exists(Path.Combine(dir, "manifest.json"))) continue;
                    projects.Add((project, TemplateManifest.Load(dir)));
                }
                catch { }
            }
        }
        // How many cars show each image, and how many keep it hidden.
        var usage = new Dictionary<string, (int On, int Off)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (project, _) in projects)
        {
            foreach (var group in project.Overlays
                .Where(o => !string.IsNullOrEmpty(o.ImagePath) && File.Exists(o.ImagePath))
                .GroupBy(o => o.ImagePath!, StringComparer.OrdinalIgnoreCase))
            {
                // TryGetValue leaves counts at (0, 0) for a path not yet seen, so the first
                // project starts from zero.
                usage.TryGetValue(group.Key, out var counts);
                // A project counts once per image even if it places that image several times. It
                // counts as shown when any of those copies is visible.
                if (group.Any(o => o.Visible)) counts.On++;
                else counts.Off++;
                usage[group.Key] = counts;
            }
        }
        var result = new List<LibraryCar>();
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (project, manifest) in projects)
        {
            // Only assets belonging to this car, kept in the order the designer placed them.
            var images = project.Overlays
                .Where(o => !string.IsNullOrEmpty(o.ImagePath) && File.Exists(o.ImagePath))
                .Select(o => o.ImagePath!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(p =>
                {
                    // A path missing from usage, for example a file created between the two
                    // passes, gets zero counts.
                    var (on, off) = usage.TryGetValue(p, out var c) ? c : (0, 0);
                    return new LibraryImage(p, manifest.Sim, manifest.Name, on, off);
                })
                .ToList();
            // A car gets no entry when none of its images still exists on disk.
            if (images.Count == 0) continue;
            foreach (var image in images) referenced.Add(image.Path);
            result.Add(new LibraryCar(manifest.Sim, manifest.Name, images));
        }
        // Sorts by sim name, then car name. Entries with a null Sim would sort first, since
        // string.Compare puts null before any string. The loose buckets are added after this sort,
        // so they always stay at the end.
        result.Sort((a, b) =>
        {
            var s = string.Compare(a.Sim?.ToString(), b.Sim?.ToString(), StringComparison.Ordinal);
            return s != 0 ? s : string.Compare(a.Car, b.Car, StringComparison.OrdinalIgnoreCase);
        });
        // Anything in the generated folder that no car references is a loose
        // design — reusable on another car.
        if (Directory.Exists(AppPaths.Generated))
        {
            // Newest files come first, by last write time.
            var others = Directory.GetFiles(AppPaths.Generated, "*.png")
                .Where(p => !referenced.Contains(p))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToList();
            // Ki masters and design masters are not part of any car template —
            // they are reusable designs, so they get their own bucket instead of
            // being mixed in with the other loose images.
            var masters = others.Where(IsAuthoringAsset)
                .Select(p => new LibraryImage(p, null, "", 0, 0)).ToList();
            // Both buckets have a null Sim and an empty Car, so only IsDesignReference tells them
            // apart.
            if (masters.Count > 0)
                result.Add(new LibraryCar(null, "", masters) { IsDesignReference = true });

            var loose = others.Where(p => !IsAuthoringAsset(p))
                .Select(p => new LibraryImage(p, null, "", 0, 0)).ToList();
            if (loose.Count > 0)
                result.Add(new LibraryCar(null, "", loose));
        }
        return result;
    }
}
