namespace RacePaintShop.Core.Ai;

/// <summary>
/// Findet Grafikelemente in einem Livery-Bild (Boxen normiert auf 0..1). Die Implementierung
/// bringt der Aufrufer der Bibliothek mit.
/// </summary>
public interface IVisionAnalyzer
{
    Task<IReadOnlyList<DetectedElement>> DetectElementsAsync(byte[] png, CancellationToken ct);
}
