using Microsoft.AspNetCore.DataProtection;

namespace RacePaintShop.Core.Ai;

/// <summary>
/// Schützt Text im Ruhezustand über ASP.NET Core Data Protection; die Schlüssel liegen im Ordner
/// <c>keys</c> unter <see cref="AppPaths.Root"/>, damit Geschütztes einen Neustart übersteht.
/// </summary>
public static class SecretProtector
{
    private const string Purpose = "RacePaintShop.SecretProtector";
    private static readonly object Lock = new();
    private static (string Root, IDataProtector Protector)? _cache;

    private static IDataProtector Protector
    {
        get
        {
            lock (Lock)
            {
                string root = AppPaths.Root;
                if (_cache is not { } c || c.Root != root)
                {
                    var provider = DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(root, "keys")));
                    _cache = c = (root, provider.CreateProtector(Purpose));
                }
                return c.Protector;
            }
        }
    }

    public static string Protect(string plain) => Protector.Protect(plain);

    /// <summary>Null, wenn der Text nicht lesbar ist (fremd, beschädigt oder ohne passenden Schlüssel).</summary>
    public static string? Unprotect(string protectedText)
    {
        try { return Protector.Unprotect(protectedText); }
        catch { return null; }
    }
}
