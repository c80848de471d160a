/*
 * Describes one detected image element by type, label and a box given by two corner points; the
 * derived width and height clamp to zero when a corner pair is reversed.
 */
namespace RacePaintShop.Core.Ai;

public enum DetectedElementType
{
    Unknown,
    Fire, Smoke, Water,
    Number,
    Emblem, Logo,
    Wing,
    Window,
    Signage, Text,
    Wheel, Light, Lamp, Exhaust,
    ArtImage,
    Other,
}

public sealed record DetectedElement(
    DetectedElementType Type,
    string Label,
    double X0, double Y0,
    double X1, double Y1)
{
    public double WidthN    => Math.Max(0, X1 - X0);
    public double HeightN   => Math.Max(0, Y1 - Y0);
    public double CenterXN  => (X0 + X1) / 2.0;
    public double CenterYN  => (Y0 + Y1) / 2.0;
}
