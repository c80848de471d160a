namespace RacePaintShop.Core;

/// <summary>
/// Datenordner der Anwendung unter dem lokalen Anwendungsdatenordner des Benutzers
/// (unter Linux folgt er XDG_DATA_HOME).
/// </summary>
public static class AppPaths
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RacePaintShop");

    public static string Templates => Path.Combine(Root, "Templates");
    public static string Projects => Path.Combine(Root, "Projects");
    public static string Generated => Path.Combine(Root, "Generated");
    public static string Shared => Path.Combine(Root, "Shared");
    public static string Patterns => Path.Combine(Root, "Patterns");

    public static void EnsureCreated()
    {
        foreach (var dir in new[] { Root, Templates, Projects, Generated, Shared, Patterns })
            Directory.CreateDirectory(dir);
    }
}
