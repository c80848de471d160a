namespace RacePaintShop.Core.Regions;

/// <summary>
/// Shared constants for the car regions: fixed colors for exports/previews.
/// </summary>
public static class CarRegions
{
    /// <summary>
    /// First index available for user-created regions (0..6 are the predefined ones).
    /// </summary>
    public const byte FirstCustomIndex = 7;

    /// <summary>True for the predefined regions 1-6.</summary>
    public static bool IsPredefined(CarRegion region) => (byte)region is >= 1 and <= 6;

    /// <summary>Fixed color for a region in the region map.</summary>
    public static RgbColor Color(CarRegion region) => region switch
    {
        CarRegion.Front => new RgbColor(224, 52, 44),
        CarRegion.Hood => new RgbColor(255, 159, 28),
        CarRegion.Roof => new RgbColor(46, 196, 182),
        CarRegion.Rear => new RgbColor(138, 92, 255),
        CarRegion.Left => new RgbColor(59, 142, 234),
        CarRegion.Right => new RgbColor(89, 201, 123),
        _ => new RgbColor(0, 0, 0),
    };

    /// <summary>Plain-language term for prompts.</summary>
    public static string PromptTerm(CarRegion region) => region switch
    {
        CarRegion.Front => "front bumper / nose",
        CarRegion.Hood => "hood / bonnet",
        CarRegion.Roof => "roof",
        CarRegion.Rear => "rear / tail",
        CarRegion.Left => "left side",
        CarRegion.Right => "right side",
        _ => "",
    };

    /// <summary>The regions that can be assigned (index 0 = unassigned is excluded).</summary>
    public static readonly CarRegion[] Assignable =
    {
        CarRegion.Front, CarRegion.Hood, CarRegion.Roof,
        CarRegion.Rear, CarRegion.Left, CarRegion.Right,
    };
}
