/*
 * Persists trial bookkeeping, an install id plus first-run and latest-seen UTC times, as JSON
 * passed through SecretProtector in license.dat. Load falls back to a fresh state when the file is
 * absent, unprotects to null or fails to parse, and every return from Load saves the state again
 * through EnsureInstallId. Save only moves MaxSeenUtc forward and ignores write failures.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using RacePaintShop.Core.Ai;

namespace RacePaintShop.Core.Licensing;

public sealed class LicenseState
{
    public string InstallId { get; set; } = "";
    public DateTime FirstRunUtc { get; set; }
    public DateTime MaxSeenUtc { get; set; }
}

[SupportedOSPlatform("windows")]
public static class LicenseStore
{
    private static readonly JsonSerializerOptions JsonOptions =
        new() { WriteIndented = false };

    private static string FilePath => Path.Combine(AppPaths.Root, "license.dat");

    public static LicenseState Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A null from Unprotect is handled like a missing file: a new state starts with
                // FirstRunUtc set to now.
                string? json = SecretProtector.Unprotect(File.ReadAllText(FilePath));
                if (json != null)
                {
                    var state = JsonSerializer.Deserialize<LicenseState>(json);
                    if (state != null)
                        return EnsureInstallId(state);
                }
            }
        }
        catch
        {
            // defekt → neu anlegen
        }

        return EnsureInstallId(new LicenseState
        {
            InstallId = Guid.NewGuid().ToString("N"),
            FirstRunUtc = DateTime.UtcNow,
            MaxSeenUtc = DateTime.UtcNow,
        });
    }

    public static void Save(LicenseState state)
    {
        var now = DateTime.UtcNow;
        // MaxSeenUtc never moves backward, even if the system clock does.
        if (now > state.MaxSeenUtc)
            state.MaxSeenUtc = now;

        try
        {
            AppPaths.EnsureCreated();
            var json = JsonSerializer.Serialize(state, JsonOptions);
            File.WriteAllText(FilePath, SecretProtector.Protect(json));
        }
        catch
        {
            // Speichern fehlgeschlagen → Laufzeit soll trotzdem weitergehen
        }
    }

    private static LicenseState EnsureInstallId(LicenseState state)
    {
        if (string.IsNullOrEmpty(state.InstallId))
            state.InstallId = Guid.NewGuid().ToString("N");
        // A default FirstRunUtc, as after JSON without that field, is set to now, which starts the
        // trial count afresh.
        if (state.FirstRunUtc == default)
            state.FirstRunUtc = DateTime.UtcNow;
        Save(state);
        return state;
    }
}
