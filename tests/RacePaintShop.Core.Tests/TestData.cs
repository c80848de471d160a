using System.Runtime.CompilerServices;

namespace RacePaintShop.Core.Tests;

/// <summary>
/// Points AppPaths at a temporary folder (on Linux LocalApplicationData follows XDG_DATA_HOME)
/// before any test runs, so no test writes into the user's real data folder.
/// </summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "rps-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    /// <summary>A new empty folder for one test's input and output files.</summary>
    public static string NewDir()
    {
        var dir = Path.Combine(Root, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>Tests that use the AppPaths folders (projects, generated images, licence state) run one at a time.</summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public sealed class AppDataCollection { }
