namespace RacePaintShop.Core;

/// <summary>Form, in die ein Text gebogen wird.</summary>
public enum TextShape
{
    None,
    Flat,
    ArcUp,
    ArcDown,
    Wave,
    Rise,
    Wedge,
    Circle,
    SemiCircle,
}
