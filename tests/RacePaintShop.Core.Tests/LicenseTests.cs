#pragma warning disable CA1416
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing;
using RacePaintShop.Core.Ai;
using RacePaintShop.Core.Licensing;

namespace RacePaintShop.Core.Tests;

[Collection("AppData")]
public class LicenseTests
{
    static string Dat => Path.Combine(AppPaths.Root, "license.dat");

    /// <summary>
    /// Each test starts without stored state or license file.
    /// </summary>
    public LicenseTests()
    {
        AppPaths.EnsureCreated();
        File.Delete(Dat);
        File.Delete(LicenseManager.LicensePath);
    }

    /// <summary>
    /// Writes the protected state with a first run and a latest-seen time relative to now.
    /// </summary>
    static void Store(double firstDaysAgo, double maxSeenDaysAhead) => File.WriteAllText(Dat, SecretProtector.Protect(
        JsonSerializer.Serialize(new LicenseState { FirstRunUtc = DateTime.UtcNow.AddDays(-firstDaysAgo), MaxSeenUtc = DateTime.UtcNow.AddDays(maxSeenDaysAhead) })));

    [Fact]
    public void FirstRunOrDamagedStateStartsTrial()
    {
        var lm = new LicenseManager();
        // A first run starts a 14-day trial and persists it, so a second manager sees the same
        // first run.
        Assert.Equal(new AccessInfo(AccessLevel.Trial, 14, "trial"), lm.EvaluateOffline());
        Assert.Equal(LicenseVerifier.Describe(LicenseResult.Missing), lm.ResultText);
        Assert.Equal(lm.State.FirstRunUtc, new LicenseManager().State.FirstRunUtc);
        // An unreadable state file restarts the trial with all 14 days.
        File.WriteAllText(Dat, "kaputt");
        Assert.Equal(14, new LicenseManager().EvaluateOffline().TrialDaysLeft);
    }

    [Theory]
    [InlineData(15, -15, AccessLevel.Locked, 0)]
    [InlineData(10, 3, AccessLevel.Trial, 1)]
    public void TrialCountsFromLaterOfClockAndMaxSeen(double firstAgo, double maxAhead, AccessLevel level, int left)
    {
        Store(firstAgo, maxAhead);
        Assert.Equal((level, left), (new LicenseManager().EvaluateOffline().Level, new LicenseManager().EvaluateOffline().TrialDaysLeft));
    }

    [Fact]
    public void ImportRefusesUnsignedFiles()
    {
        var d = TestData.NewDir();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var lic = new LicenseFile { Product = "racepaintshop", IssuedTo = "a@b.c", IssuedOn = "2026-01-01" };
        // Signed with a freshly generated key over the fields joined by newlines, so verification
        // must fail.
        lic.Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes("racepaintshop\na@b.c\n2026-01-01"), HashAlgorithmName.SHA256));
        var forged = Path.Combine(d, "f.lizenz");
        File.WriteAllText(forged, JsonSerializer.Serialize(lic));
        var junk = Path.Combine(d, "j.lizenz");
        File.WriteAllText(junk, "\u0001 not json");

        var lm = new LicenseManager();
        Assert.Equal(LicenseResult.InvalidSignature, lm.Import(forged));
        Assert.Equal(LicenseResult.Unreadable, lm.Import(junk));
        // A failed import leaves no license file behind.
        Assert.Equal((false, false), (File.Exists(LicenseManager.LicensePath), lm.IsLicensed));

        // A bad file placed directly is rejected on load and the manager falls back to the trial.
        File.Copy(forged, LicenseManager.LicensePath);
        lm = new LicenseManager();
        Assert.Equal((false, AccessLevel.Trial, "Die Signatur der Lizenz ist ungültig."), (lm.IsLicensed, lm.EvaluateOffline().Level, lm.ResultText));
        lm.Remove();
        Assert.Equal((LicenseResult.Missing, false), (lm.Result, File.Exists(LicenseManager.LicensePath)));
    }
}
