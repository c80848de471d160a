using System.Runtime.Versioning;
using Microsoft.Win32;

namespace RacePaintShop.Core;

/// <summary>
/// Löst einen Schriftfamilien-Namen (von einem Overlay) zu einer Schriftdatei auf –
/// ausschliesslich über die von Windows selbst gepflegte Fonts-Registry plus den System-Fonts-Ordner.
/// </summary>
[SupportedOSPlatform("windows")]
public static class FontResolver
{
    /// <summary>Löst zu einer Schriftdatei auf; <c>null</c> wenn sich nichts ergibt.</summary>
    public static string? Resolve(string family, bool bold, bool italic)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
            if (key is null)
                return null;

            var fontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            var entries = key.GetValueNames()
                .Select(name => (Name: CleanName(name), Data: key.GetValue(name) as string))
                .Where(e => !string.IsNullOrEmpty(e.Data))
                .ToList();

            string suffix = (bold, italic) switch
            {
                (true, true) => " Bold Italic",
                (true, false) => " Bold",
                (false, true) => " Italic",
                _ => "",
            };

            // With no match, FirstOrDefault yields the default tuple whose Data is null, so the ??
            // chain moves on.
            string? Find(string wanted) => entries
                .FirstOrDefault(e => string.Equals(e.Name, wanted, StringComparison.OrdinalIgnoreCase)).Data;

            // Lookup order is exact style name, then the "Oblique" naming for slanted faces, then
            // the plain family, then any variant starting with the family and a space. For "Arial"
            // bold+italic that is "Arial Bold Italic", "Arial Bold Oblique", "Arial".
            string? data = Find(family + suffix)
                ?? (italic && bold ? Find(family + " Bold Oblique") : null)
                ?? (italic && !bold ? Find(family + " Oblique") : null)
                ?? Find(family)
                // Ersatz: irgendeine Variante (z. B. „Font Light Italic") statt gar nichts.
                ?? entries.FirstOrDefault(e => e.Name.StartsWith(family + " ", StringComparison.OrdinalIgnoreCase)).Data;

            if (data is null)
                return null;

            // A registry value may be a bare file name, which is resolved against the system Fonts
            // folder. Rooted paths are returned unchanged.
            return Path.IsPathRooted(data) ? data : Path.Combine(fontsDir, data);
        }
        catch
        {
            // Any registry or path failure is reported like "not found".
            return null;
        }
    }

    /// <summary>„Arial (TrueType)" → „Arial" (ohne Dateityp-Anhang).</summary>
    private static string CleanName(string registryName)
    {
        int paren = registryName.IndexOf(" (", StringComparison.Ordinal);
        // "paren > 0" keeps a name that starts with " (" whole, e.g. "Arial Bold (TrueType)" →
        // "Arial Bold".
        return paren > 0 ? registryName[..paren] : registryName;
    }
}
