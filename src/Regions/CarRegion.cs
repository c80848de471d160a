namespace RacePaintShop.Core.Regions;

/// <summary>Vordefinierte Fahrzeugregionen; eigene Regionen beginnen bei <see cref="CarRegions.FirstCustomIndex"/>.</summary>
public enum CarRegion : byte
{
    None = 0,
    Front,
    Hood,
    Roof,
    Rear,
    Left,
    Right,
}
