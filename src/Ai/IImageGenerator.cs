namespace RacePaintShop.Core.Ai;

/// <summary>Ein Bilddienst, der aus einem Auftrag (und optionalen Referenzbildern) ein PNG erzeugt.</summary>
public interface IImageGenerator
{
    string ProviderName { get; }

    /// <summary>Ob der Dienst transparente Hintergründe und Referenzbilder kann.</summary>
    bool SupportsTransparency { get; }

    Task<byte[]> GenerateImageAsync(string prompt, IReadOnlyList<byte[]>? referenceImagesPng = null,
        CancellationToken ct = default, Bildformat format = Bildformat.Quadrat);

    Task<(bool ok, string message)> TestConnectionAsync(CancellationToken ct = default);
}
