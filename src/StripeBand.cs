namespace RacePaintShop.Core;

/// <summary>Ein Streifen mit fester Farbe und Breite.</summary>
public readonly record struct StripeBand(RgbColor Color, int Width, bool Transparent = false, bool Gradient = false, double Opacity = 1.0);
