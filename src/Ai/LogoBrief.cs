namespace RacePaintShop.Core.Ai;

/// <summary>
/// Auftrag für ein Logo. Nur ausgefüllte Felder zählen;
/// leere Felder bleiben offen.
/// </summary>
public sealed class LogoBrief
{
    /// <summary>
    /// Kind defaults to the enum's zero value and is not part of IsEmpty.
    /// </summary>
    public LogoKind Kind { get; set; }
    public string? Subject { get; set; }       // Motiv: Kopf, Stern, Blitz, Kreuz …
    public string? Colors { get; set; }        // einzelne Farben oder kontrollierter Verlauf
    public string? Style { get; set; }         // Lackemblem, Metall, Sponsor, Retro …
    public string? Shape { get; set; }         // Form oder Abzeichen mit Schriftband
    public string? Number { get; set; }        // Startnummer
    public string? Avoid { get; set; }         // einmalige Ausschlüsse für diesen Auftrag
    public string? Free { get; set; }          // zusätzliche Bedingungen

    /// <summary>
    /// Avoid is not checked, so a brief with only exclusions counts as empty. Fields that are only
    /// whitespace count as unset.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Subject) &&
        string.IsNullOrWhiteSpace(Colors) &&
        string.IsNullOrWhiteSpace(Style) &&
        string.IsNullOrWhiteSpace(Shape) &&
        string.IsNullOrWhiteSpace(Number) &&
        string.IsNullOrWhiteSpace(Free);
}
