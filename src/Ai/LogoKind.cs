namespace RacePaintShop.Core.Ai;

/// <summary>Art des Logos.</summary>
public enum LogoKind
{
    Symbol,
    Emblem,
    Number,
}
