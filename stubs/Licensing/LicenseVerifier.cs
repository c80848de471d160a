// Stand-in for the maker's licence library (namespace Licensing), which no package registry
// serves. It checks a licence file for real: the product name and an ECDSA P-256 / SHA-256
// signature over the file's fields, made with the maker's private key and checked with the
// public key the caller passes in. No key and no licence file come with it, so without the
// maker's signature no file is valid.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Licensing;

public enum LicenseResult
{
    Valid,
    Missing,
    Unreadable,
    WrongProduct,
    InvalidSignature,
}

/// <summary>
/// A licence file: JSON with Product, IssuedTo, IssuedOn and Signature (Base64 of the signature
/// over "Product\nIssuedTo\nIssuedOn" in UTF-8).
/// </summary>
public sealed class LicenseFile
{
    public string Product { get; set; } = "";
    public string IssuedTo { get; set; } = "";
    public string IssuedOn { get; set; } = "";
    public string Signature { get; set; } = "";

    internal byte[] SignedData() => Encoding.UTF8.GetBytes($"{Product}\n{IssuedTo}\n{IssuedOn}");
}

public sealed class LicenseVerifier
{
    private readonly byte[] _publicKey;

    /// <param name="publicKeyBase64">EC P-256 public key as SubjectPublicKeyInfo, Base64.</param>
    public LicenseVerifier(string publicKeyBase64) => _publicKey = Convert.FromBase64String(publicKeyBase64);

    public LicenseResult CheckFile(string path, string product, out LicenseFile? license)
    {
        license = null;
        if (!File.Exists(path)) return LicenseResult.Missing;

        LicenseFile? file;
        byte[] signature;
        try
        {
            file = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(path));
            if (file is null) return LicenseResult.Unreadable;
            signature = Convert.FromBase64String(file.Signature);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or FormatException)
        {
            return LicenseResult.Unreadable;
        }

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(_publicKey, out _);
        if (!ecdsa.VerifyData(file.SignedData(), signature, HashAlgorithmName.SHA256))
            return LicenseResult.InvalidSignature;
        if (!string.Equals(file.Product, product, StringComparison.Ordinal))
            return LicenseResult.WrongProduct;

        license = file;
        return LicenseResult.Valid;
    }

    public static string Describe(LicenseResult result) => result switch
    {
        LicenseResult.Valid => "Die Lizenz ist gültig.",
        LicenseResult.Missing => "Keine Lizenz installiert.",
        LicenseResult.Unreadable => "Die Lizenzdatei ist nicht lesbar.",
        LicenseResult.WrongProduct => "Die Lizenz gilt für ein anderes Produkt.",
        LicenseResult.InvalidSignature => "Die Signatur der Lizenz ist ungültig.",
        _ => "Unbekanntes Prüfergebnis.",
    };
}
