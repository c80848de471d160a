using RacePaintShop.Core.Ai;

namespace RacePaintShop.Core;

/// <summary>
/// One design element after its bounding box has been cropped and, where possible,
/// its background removed: <c>ImagePath</c> is the standalone element image,
/// usable as an overlay in the iRacing canvas. Coordinates are normalized [0,1]
/// relative to the original template image.
/// </summary>
public sealed record ExtractedElement(
    DetectedElement Detected,
    string ImagePath,
    double CenterX,
    double CenterY,
    double Scale,
    bool BackgroundRemoved);

/// <summary>
/// Element coordinates are normalized to the original template image, so they do not depend on
/// TemplateSize.
/// </summary>
public sealed record DecompositionResult(
    int TemplateSize,
    IReadOnlyList<ExtractedElement> Elements,
    IReadOnlyList<RgbColor> BaseColors);
