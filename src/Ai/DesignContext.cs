using System.Collections.Generic;

namespace RacePaintShop.Core.Ai;

/// <summary>
/// Kontext zum Fahrzeug für einen Entwurf.
/// </summary>
public sealed class DesignContext
{
    /// <summary>
    /// Every field is optional; Mirror and KeepNumberAreasFree default to false.
    /// </summary>
    public string? CarName { get; set; }                    // „BMW M4 DTM“
    public string? CarClass { get; set; }                   // „DTM“
    public IReadOnlyList<string>? ZoneColors { get; set; }  // Kaestchenfarben im Karton-Bild, oben→unten
    public IReadOnlyList<string>? Regions { get; set; }     // Regionsnamen
    public bool Mirror { get; set; }                        // wird gespiegelt
    public bool KeepNumberAreasFree { get; set; }           // Startnummernflaechen muessen frei bleiben
}
