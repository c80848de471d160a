/*
 * Holds a layer's fill settings as a JSON-serialisable object and renders them to a PNG. BuildPng
 * branches on Kind: erase renders solid white; stripes go to StripeFill, or to a two-layer
 * composite when a nested foreground or background fill is set; any other kind renders a gradient.
 * A gradient is either a stop list passed to GradientFill.BuildStopsPng or a two-colour gradient.
 * Nested FillSpec fills render recursively through their own BuildPng. Colour strings that
 * RgbColor.TryFromHex cannot parse fall back to fixed colours instead of failing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ImageMagick;
using RacePaintShop.Core.Ai;

namespace RacePaintShop.Core;

/// <summary>แถบสีหนึ่งแถบของ stripes</summary>
public sealed class FillBand
{
    /// <summary>
    /// Parsed as hex when rendering; an unparsable value renders as black.
    /// </summary>
    public string Color { get; set; } = "#000000";
    /// <summary>
    /// Widths below 1 are raised to 1 when rendering.
    /// </summary>
    public int Width { get; set; } = 96;
    /// <summary>true = แถบโปร่งใส (cut-out)</summary>
    public bool Transparent { get; set; }
    public bool Gradient { get; set; }
    public double Opacity { get; set; } = 1;
}

/// <summary>จุดสีใน gradient: ตำแหน่ง 0-1, สี, ความโปร่ง</summary>
public sealed class GradientStopJson
{
    public double Pos { get; set; }
    public string Color { get; set; } = "#000000";
    public double Alpha { get; set; } = 1;
}

/// <summary>
/// สเปกการเติมสีของ layer (gradient / stripes / erase) — export/import เป็น JSON
/// </summary>
public sealed class FillSpec
{
    /// <summary>
    /// Kind is a free string; any value other than the stripes or erase constants renders as a
    /// gradient.
    /// </summary>
    public string Kind { get; set; } = FillSpec.KindGradient;
    /// <summary>gradient — mode: linear / radial / conic</summary>
    public string? GradientMode { get; set; }
    public double GradientAngle { get; set; }
    public int GradientRepeat { get; set; }
    /// <summary>
    /// A non-empty list takes precedence over ColorA, ColorB and Angles.
    /// </summary>
    public List<GradientStopJson>? Stops { get; set; }
    /// <summary>
    /// A null or empty list renders as a single angle of 0.
    /// </summary>
    public List<double>? Angles { get; set; }
    /// <summary>
    /// An unparsable or missing ColorA renders as white, and ColorB as black.
    /// </summary>
    public string? ColorA { get; set; }
    public string? ColorB { get; set; }
    public bool Mirror { get; set; }
    public bool TransparentA { get; set; }
    public bool TransparentB { get; set; }
    public List<double>? StepWidths { get; set; }
    public List<FillBand>? Bands { get; set; }
    public double Angle { get; set; }
    /// <summary>
    /// Used only for stripes with at least two bands. It fills the first band's area, while
    /// BackgroundFill fills the second band's area.
    /// </summary>
    public FillSpec? ForegroundFill { get; set; }
    public FillSpec? BackgroundFill { get; set; }
    public int Repeat { get; set; }
    public double Skew { get; set; }
    public StripeStyle Style { get; set; }
    public double Amplitude { get; set; } = 1;
    public double CrossScale { get; set; } = 1;
    public bool PatternFade { get; set; }
    public double FadeFrom { get; set; } = 1;
    public double FadeTo { get; set; }
    public double FadeOpacityFrom { get; set; } = 1;
    public double FadeOpacityTo { get; set; } = 1;
    public string? Text { get; set; }
    public string? FontFamily { get; set; }
    public bool TextBold { get; set; }
    public bool TextItalic { get; set; }
    /// <summary>จุดศูนย์กลาง gradient (0-1)</summary>
    public double CenterX { get; set; } = 0.5;
    public double CenterY { get; set; } = 0.5;
    public double Balance { get; set; } = 0.5;
    public byte? RegionIndex { get; set; }
    public bool LinesInner { get; set; }
    public bool LinesOuter { get; set; }
    public int LineThickness { get; set; }
    /// <summary>
    /// This getter has no JsonIgnore, so System.Text.Json writes it out; on reading it is skipped
    /// because it has no setter.
    /// </summary>
    public bool IsLines => LinesInner || LinesOuter;
    public double? PartX { get; set; }
    public double? PartY { get; set; }
    public bool PartOutlineOnly { get; set; }
    public int PartArea { get; set; }
    /// <summary>PartArea ที่ใช้จริง: 0 + PartOutlineOnly → 3</summary>
    [JsonIgnore]
    public int EffectivePartArea => PartArea != 0 ? PartArea : (PartOutlineOnly ? 3 : 0);
    /// <summary>
    /// True only when both coordinates are set.
    /// </summary>
    public bool IsPart => PartX.HasValue && PartY.HasValue;
    [JsonIgnore]
    public bool IsErase => Kind == KindErase;
    public const string KindGradient = "gradient";
    public const string KindStripes = "stripes";
    public const string KindErase = "erase";
    public string ToJson() => JsonSerializer.Serialize(this, Options);
    /// <summary>
    /// Blank text, malformed JSON or any other deserialisation exception gives null instead of
    /// throwing.
    /// </summary>
    public static FillSpec? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<FillSpec>(json, Options); }
        catch { return null; }
    }

    /// <summary>
    /// Shared by ToJson and FromJson so null properties are omitted and the Style enum round-trips
    /// as its name.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <param name="size">ความละเอียด (px) ของ PNG</param>
    /// <param name="maskPng">mask ของพื้นที่ (null = ไม่ตัด)</param>
    public byte[] BuildPng(byte[]? maskPng, int size = 1024)
    {
        // White at both ends with angle 0 and no transparency gives a flat white fill inside the
        // mask.
        if (Kind == KindErase)
        {
            // erase: เติมขาวทึบในพื้นที่ mask
            var white = new RgbColor(255, 255, 255);
            return GradientFill.BuildPng(white, white, [0.0], false, size, maskPng, false, false);
        }
        if (Kind == KindStripes)
        {
            var bands = Bands ?? [];
            // The composite path runs only when a nested fill is set and at least two bands exist.
            // Otherwise it falls through to a plain StripeFill render of all bands.
            if (ForegroundFill is not null || BackgroundFill is not null)
            {
                if (bands.Count >= 2)
                {
                    // Only the first two bands take part, and their widths are used both for
                    // drawing and for the masks.
                    var fgW = Math.Max(1, bands[0].Width);
                    var bgW = Math.Max(1, bands[1].Width);
                    // These factories make a fully transparent band with the other slot's width,
                    // so each plain layer leaves the other stripe empty.
                    FillBand ForegroundBand() => new() { Color = "#000000", Width = fgW, Transparent = true };
                    FillBand BackgroundBand() => new() { Color = "#000000", Width = bgW, Transparent = true };
                    byte[] bgLayer;
                    var backgroundFill = BackgroundFill;
                    if (backgroundFill is not null)
                    {
                        // A black-and-white stripe render with the same geometry marks where the
                        // second band lies. It is used to cut the nested fill's full-size PNG to
                        // those stripes.
                        var bgMask = Render(
                            new FillBand { Color = "#000000", Width = fgW },
                            new FillBand { Color = "#FFFFFF", Width = bgW });
                        // The nested fill is rendered with no mask; the outer maskPng is applied
                        // once, after compositing.
                        bgLayer = PanelMask.ClipMultiply(backgroundFill.BuildPng(null, size), bgMask);
                    }
                    else
                    {
                        // With no nested background, the second band is drawn as configured, and
                        // the first slot is left transparent.
                        bgLayer = Render(ForegroundBand(), bands[1]);
                    }

                    byte[] fgLayer;
                    var foregroundFill = ForegroundFill;
                    if (foregroundFill is not null)
                    {
                        var fgMask = Render(
                            new FillBand { Color = "#FFFFFF", Width = fgW },
                            new FillBand { Color = "#000000", Width = bgW });
                        fgLayer = PanelMask.ClipMultiply(foregroundFill.BuildPng(null, size), fgMask);
                    }
                    else
                    {
                        fgLayer = Render(bands[0], BackgroundBand());
                    }

                    using var dual = new MagickImage(bgLayer);
                    using var fgImg = new MagickImage(fgLayer);
                    // The foreground layer is drawn over the background, so it wins wherever both
                    // are opaque.
                    dual.Composite(fgImg, CompositeOperator.Over);
                    var composite = dual.ToByteArray(MagickFormat.Png32);
                    return maskPng is null ? composite : PanelMask.ClipMultiply(composite, maskPng);
                }
            }
        // Each band becomes a StripeBand, and every style, fade, text, repeat and skew setting is
        // passed through with the outer mask.
        return StripeFill.BuildPng(
            bands.Select(b => new StripeBand(
                RgbColor.TryFromHex(b.Color, out var c) ? c : new RgbColor(0, 0, 0),
                Math.Max(1, b.Width),
                b.Transparent,
                b.Gradient,
                b.Opacity)).ToList(),
            Angle, size, maskPng, Style, Amplitude, CrossScale,
            PatternFade, FadeFrom, FadeTo, FadeOpacityFrom, FadeOpacityTo, Text, FontFamily, TextBold, TextItalic, Repeat, Skew);
        }
    var stops = Stops;
        if (stops is not null && stops.Count > 0)
        {
            // A null or unknown mode renders as linear.
            var gm = GradientMode switch
            {
                "radial" => GradientFill.GradMode.Radial,
                "conic" => GradientFill.GradMode.Conic,
                _ => GradientFill.GradMode.Linear
            };
            // Positions and alphas are clamped to 0..1; the stops are passed in their stored
            // order.
            return GradientFill.BuildStopsPng(
                stops.Select(sp => new GradientFill.GradStop(
                    RgbColor.TryFromHex(sp.Color, out var sc) ? sc : new RgbColor(0, 0, 0),
                    Math.Clamp(sp.Pos, 0, 1), Math.Clamp(sp.Alpha, 0, 1))).ToList(),
                gm, GradientAngle, CenterX, CenterY, GradientRepeat, size, maskPng);
        }
        var a = RgbColor.TryFromHex(ColorA, out var ca) ? ca : new RgbColor(255, 255, 255);
        var b = RgbColor.TryFromHex(ColorB, out var cb) ? cb : new RgbColor(0, 0, 0);
        // Balance and StepWidths pass straight through to GradientFill.
        return GradientFill.BuildPng(a, b, Angles is { Count: > 0 } ? Angles : [0], Mirror, size, maskPng, TransparentA, TransparentB, Balance, StepWidths);

        // Renders two bands using this spec's angle, style and fade settings with no mask. Because
        // both composite layers and their masks come from this function, their stripes line up
        // exactly.
        byte[] Render(FillBand fg, FillBand bg) => StripeFill.BuildPng(
            [new StripeBand(
                RgbColor.TryFromHex(fg.Color, out var c0) ? c0 : new RgbColor(0, 0, 0),
                Math.Max(1, fg.Width), fg.Transparent, fg.Gradient, fg.Opacity),
             new StripeBand(
                RgbColor.TryFromHex(bg.Color, out var c1) ? c1 : new RgbColor(0, 0, 0),
                Math.Max(1, bg.Width), bg.Transparent, bg.Gradient, bg.Opacity)],
            Angle, size, null, Style, Amplitude, CrossScale,
            PatternFade, FadeFrom, FadeTo, FadeOpacityFrom, FadeOpacityTo, Text, FontFamily, TextBold, TextItalic, Repeat, Skew);
    }
}
