namespace RacePaintShop.Core;

/// <summary>
/// Eine Pixelebene aus einer PSD mit Sichtbarkeit und Gruppenzugehörigkeit.
/// </summary>
public sealed class PsdContentLayer
{
    public required string Name { get; init; }           // Ebenenname
    public string? TopGroup { get; init; }               // oberste Gruppe
    public string? ParentGroup { get; init; }            // unmittelbare Elterngruppe
    public required bool Visible { get; init; }          // im PSD sichtbar
    /// <summary>
    /// Defaults to an empty list rather than null when not set.
    /// </summary>
    public IReadOnlyList<string> GroupPath { get; init; } = [];    // wurzel-zuerst Gruppennamen
}
