/*
 * Decides whether the application runs licensed, as a trial or locked. The constructor loads the
 * stored LicenseState and checks the license file under AppPaths.Root; Reload keeps License only
 * while the result is Valid. Import and Remove change the file on disk and then call Reload, so
 * Result always matches it.
 */
using System.IO;
using System.Runtime.Versioning;
using Licensing;

namespace RacePaintShop.Core.Licensing;

[SupportedOSPlatform("windows")]
public sealed class LicenseManager
{
    // Öffentlicher Schlüssel zur Prüfung der Lizenzsignatur.
    private readonly LicenseVerifier _verifier = new(
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAExls5CeX26mkKuemyBgyjlbEOVSBHLuxE1yGg0XC296ys4hE+BTENnJHdWLm4AqWLP243TM4CsYgzcu5SvFvDEg==");

    private LicenseState _state;

    public LicenseManager()
    {
        _state = LicenseStore.Load();
        Reload();
    }

    public static string LicensePath => Path.Combine(AppPaths.Root, "lizenz.lizenz");

    public LicenseState State => _state;
    public LicenseFile? License { get; private set; }
    public LicenseResult Result { get; private set; } = LicenseResult.Missing;
    public bool IsLicensed => Result == LicenseResult.Valid;
    public string? CustomerEmail => License?.IssuedTo;

    public void Reload()
    {
        Result = _verifier.CheckFile(LicensePath, "racepaintshop", out var license);
        License = Result == LicenseResult.Valid ? license : null;
    }

    public AccessInfo EvaluateOffline()
    {
        if (IsLicensed) return new AccessInfo(AccessLevel.Licensed, 0, "licensed");

        int left = TrialDaysLeft(Basis());
        return left > 0
            ? new AccessInfo(AccessLevel.Trial, left, "trial")
            : new AccessInfo(AccessLevel.Locked, 0, "locked");
    }

    public int TrialDaysLeft(DateTime basis)
    {
        // Example: a basis 3.5 days after FirstRunUtc leaves 10.5 days, reported as 11; from day
        // 14 on the result is 0.
        double elapsed = (basis - _state.FirstRunUtc).TotalDays;
        double remaining = 14 - elapsed;
        return remaining > 0 ? (int)Math.Ceiling(remaining) : 0;
    }

    public int TrialDaysLeft() => TrialDaysLeft(Basis());

    public LicenseResult Import(string sourcePath)
    {
        // The source is verified before copying, so an invalid file never replaces the installed
        // one.
        var result = _verifier.CheckFile(sourcePath, "racepaintshop", out _);
        if (result != LicenseResult.Valid) return result;

        try
        {
            AppPaths.EnsureCreated();
            File.Copy(sourcePath, LicensePath, overwrite: true);
        }
        catch (IOException)
        {
            // Reload is skipped here, so Result still describes the previous file.
            return LicenseResult.Unreadable;
        }

        Reload();
        return Result;
    }

    public void Remove()
    {
        // A failed delete is ignored; Reload then reports whatever file is still there.
        try { if (File.Exists(LicensePath)) File.Delete(LicensePath); }
        catch (IOException) { }
        Reload();
    }

    public string ResultText =>
        Result == LicenseResult.Valid && License is not null
            ? $"Lizenziert für {License.IssuedTo} · ausgestellt am {License.IssuedOn}"
            : LicenseVerifier.Describe(Result);

    private DateTime Basis()
    {
        var now = DateTime.UtcNow;
        var maxSeen = _state.MaxSeenUtc;
        // Using the later of now and MaxSeenUtc keeps a clock set back before the last saved time
        // from lengthening the trial.
        return now > maxSeen ? now : maxSeen;
    }
}
