namespace RacePaintShop.Core.Ai;

/// <summary>
/// Der Entwurfs-Auftrag, aufgeteilt in einzelne Felder.
/// </summary>
public sealed class DesignBrief
{
    public string? BaseColor { get; set; }        // Grundfarbe der Karosserie
    public string? AccentColors { get; set; }     // Akzente
    public string? Pattern { get; set; }          // Muster/Finish
    public string? Motif { get; set; }            // Motiv / Sponsor (frei)
    public string? MotifPlacement { get; set; }   // Wo es sitzt – Klartext
    public string? Motif2 { get; set; }           // ein ZWEITES, gleichrangiges Motiv, daneben
    public string? Motif2Placement { get; set; }
    public string? Style { get; set; }            // Stil
    public string? Layout { get; set; }           // Geometrie / Linien / Anordnung
    /// <summary>
    /// MaxColors is not part of IsEmpty.
    /// </summary>
    public int MaxColors { get; set; }            // 0 = Farbanzahl egal
    public string? Avoid { get; set; }            // einmalige Ausschlüsse für diesen Auftrag
    public string? Free { get; set; }             // Freitext

    /// <summary>
    /// Fields that are only whitespace count as empty. A brief that sets only MaxColors still
    /// counts as empty.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(BaseColor) &&
        string.IsNullOrWhiteSpace(AccentColors) &&
        string.IsNullOrWhiteSpace(Pattern) &&
        string.IsNullOrWhiteSpace(Motif) &&
        string.IsNullOrWhiteSpace(MotifPlacement) &&
        string.IsNullOrWhiteSpace(Motif2) &&
        string.IsNullOrWhiteSpace(Motif2Placement) &&
        string.IsNullOrWhiteSpace(Style) &&
        string.IsNullOrWhiteSpace(Layout) &&
        string.IsNullOrWhiteSpace(Avoid) &&
        string.IsNullOrWhiteSpace(Free);
}
