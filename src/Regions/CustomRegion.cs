namespace RacePaintShop.Core.Regions;

/// <summary>Eine vom Benutzer angelegte Region; <see cref="Index"/> ist ihr Wert in der Regionskarte.</summary>
public sealed class CustomRegion
{
    public byte Index { get; set; } = CarRegions.FirstCustomIndex;
    public string Name { get; set; } = "";
}
