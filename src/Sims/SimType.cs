namespace RacePaintShop.Core.Sims;

/// <summary>Die unterstützten Rennsims.</summary>
public enum SimType
{
    IRacing,
    LeMansUltimate,
}
