namespace RacePaintShop.Core;

/// <summary>Oberfläche einer Lackzone.</summary>
public enum PaintFinish
{
    Hochglanz,
    Seidenmatt,
    Matt,
}
