namespace RacePaintShop.Core;

/// <summary>Art der erkannten Füllung.</summary>
public enum DetectedFillKind
{
    None,
    Gradient,
    Stripes,
}
