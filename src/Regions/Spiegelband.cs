namespace RacePaintShop.Core.Regions;

/// <summary>Spiegelband mit Achse und Reichweite.</summary>
/// <param name="Achse">Lage der Spiegelachse.</param>
/// <param name="Reichweite">Reichweite des Bandes.</param>
public sealed record Spiegelband(double Achse, double Reichweite);
