namespace RacePaintShop.Core.Regions;

/// <summary>
/// Was in einen Bereich gelegt wird: sein Bild (null = keins), wie es längs der Mittellinie liegt,
/// und ein Versatz längs der Mittellinie als Anteil ihrer Länge.
/// </summary>
public sealed record Bereichsauftrag(RasterImage? Bild, Laengsart Laengs, double Versatz);
