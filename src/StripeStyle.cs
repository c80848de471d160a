namespace RacePaintShop.Core;

/// <summary>Form der Streifen einer Streifenfüllung.</summary>
public enum StripeStyle
{
    Straight,
    Zigzag,
    Wave,
    Checker,
    Diamonds,
    Rings,
    Grid,
    Dots,
    Hexagon,
    Text,
    Herringbone,
}
