namespace RacePaintShop.Core.Ai;

/// <summary>Seitenverhältnis des angeforderten Bildes.</summary>
public enum Bildformat
{
    Quadrat,
    Breit,
}
