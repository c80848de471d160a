using System.IO;
using Microsoft.Win32;

namespace RacePaintShop.Core;

public static class IRacingPaths
{
    public static string? DefaultPaintRoot()
    {
        var docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "iRacing", "paint");
        return Directory.Exists(docs) ? docs : null;
    }

    public static IReadOnlyList<string> CarFolders(string paintRoot) =>
        !Directory.Exists(paintRoot)
            ? Array.Empty<string>()
            : Directory.EnumerateDirectories(paintRoot).Select(Path.GetFileName).OfType<string>().OrderBy(n => n).ToList();

    public static string PaintFileName(string id, bool isTeam) => isTeam ? $"car_team_{id}.tga" : $"car_{id}.tga";
    public static string SpecFileName(string id, bool isTeam) => isTeam ? $"car_spec_team_{id}.tga" : $"car_spec_{id}.tga";

    /// <summary>
    /// Best-effort guess of the iRacing paint folder for a template name.
    /// Matching is done on normalized letters/digits: an exact match wins, otherwise
    /// the folder containing the most template words (weighted by length) is taken,
    /// provided it reaches a minimum score. Returns null when nothing fits.
    /// </summary>
    public static string? GuessCarFolder(string templateName, IEnumerable<string> carFolders)
    {
        var folders = carFolders.ToList();
        if (folders.Count == 0) return null;

        string Normalize(string value) => new string(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        var normalized = Normalize(templateName);

        // 1) Exact match (e.g. "Pro Trucks Legacy" -> "ProTrucksLegacy").
        var exact = folders.FirstOrDefault(f => Normalize(f) == normalized);
        if (exact is not null) return exact;

        // 2) Word-based fallback: pick the folder covering the most template words.
        var templateWords = templateName
            .Split(new[] { ' ', '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalize)
            .Where(w => w.Length >= 3)
            .Distinct()
            .ToList();
        if (templateWords.Count == 0) return null;

        string? best = null;
        var bestScore = 0;
        foreach (var folder in folders)
        {
            var nf = Normalize(folder);
            // The score is the summed length of the template words found inside the folder name.
            // For example, "Pro Trucks Legacy" gives "pro", "trucks" and "legacy", so a folder
            // containing only "trucks" scores 6.
            var score = templateWords.Where(nf.Contains).Sum(w => w.Length);
            // The strict greater-than keeps the earliest folder on a tie.
            if (score > bestScore)
            {
                bestScore = score;
                best = folder;
            }
        }
        // With a threshold of 6, a single three-letter word match (score 3) is never enough on its
        // own.
        return bestScore >= 6 ? best : null;
    }
}
