namespace RacePaintShop.Core;

/// <summary>Rolle einer Template-Ebene (im Manifest per Name gespeichert).</summary>
public enum LayerRole
{
    /// <summary>
    /// Unknown is the default value 0, so an unset role reads as Unknown.
    /// </summary>
    Unknown,
    Base,
    Pattern,
    Carbon,
    Decal,
    DecalImsa,
    Pitboard,
    Pitbox,
    MandatoryPreview,
    WirePreview,
    GuidePreview,
    CoverageMask,
    RegionZone,
    SpecMetallic,
    SpecRoughness,
    SpecClearcoat,
    NumberPlates,
    ClassStickers,
    CarStickers,
    Markings,
    Background,
    Trim,
}
