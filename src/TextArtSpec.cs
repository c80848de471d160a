using System.Text.Json;
using System.Text.Json.Serialization;

namespace RacePaintShop.Core;

/// <summary>
/// Einstellungen für gestalteten Text als Aufkleber:
/// Font, Füllung (zwei Farben mit optionalem Verlauf und Winkel, oder ein <see cref="FillSpec"/>),
/// Outline, eine schriftformende <see cref="TextShape"/>, Schräge und Drehung,
/// 3D-Extrusion mit Winkel, Farbe und Glow, sowie Schlagschatten.
/// </summary>
public sealed class TextArtSpec
{
    /// <summary>
    /// Null properties, such as an absent RichFill, are left out of the JSON, and enums are written
    /// by name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Text { get; set; } = "TEXT";
    public string FontFamily { get; set; } = "Arial";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Uppercase { get; set; }
    public int LetterSpacing { get; set; }             // extra spacing in px
    public int HeightPx { get; set; } = 120;           // cap height (px) of the rasterized glyphs
    public string FillA { get; set; } = "#FFFFFF";
    public string FillB { get; set; } = "#E0342C";
    public bool FillGradient { get; set; }
    public double FillAngle { get; set; }              // degrees
    /// <summary>Multi-stop fill gradient; when present it overrides FillA/FillB/FillGradient.</summary>
    public FillSpec? RichFill { get; set; }
    public string OutlineColor { get; set; } = "#000000";
    public int OutlineWidth { get; set; }              // px, 0 = none
    public TextShape Shape { get; set; } = TextShape.Flat;
    public double ShapeStrength { get; set; } = 0.5;   // 0-1 (arc / wave / bulge / ring)
    public double SkewX { get; set; }                  // degrees, italic-style shear (any shape)
    /// <summary>The whole piece rotated in degrees.</summary>
    public double Rotation { get; set; }
    public double ArcBend { get; set; }
    public double WaveAmount { get; set; }

    public int Depth3D { get; set; }                   // px extrusion, 0 = off
    public double Angle3D { get; set; } = 135;           // degrees, direction of the extrusion
    public string Color3D { get; set; } = "#4A0072";
    public int Glow3D { get; set; }                    // px, 0 = off

    public bool Shadow { get; set; }
    public string ShadowColor { get; set; } = "#000000";
    public int ShadowOffset { get; set; } = 8;
    public int ShadowBlur { get; set; } = 6;
    public double ShadowOpacity { get; set; } = 0.6;

    /// <summary>A copy with all pixel sizes (height, spacing, outline, extrusion, glow, shadow) scaled by
    /// <paramref name="factor"/>; the height stays at least 8 px. A factor that is not positive and finite is treated as 1.</summary>
    public TextArtSpec ScaledCopy(double factor)
    {
        // NaN needs its own check, since NaN <= 0 is false.
        if (factor <= 0 || double.IsNaN(factor) || double.IsInfinity(factor)) factor = 1;
        // Math.Round rounds halves to even, so an outline of 5 at factor 0.5 becomes 2, not 3. A
        // height of 120 at factor 0.05 gives 6, which is raised to 8. Angles, strengths, skew and
        // opacity are copied unchanged.
        return new TextArtSpec
        {
            Text = Text,
            FontFamily = FontFamily,
            Bold = Bold,
            Italic = Italic,
            Uppercase = Uppercase,
            LetterSpacing = (int)Math.Round(LetterSpacing * factor),
            HeightPx = Math.Max(8, (int)Math.Round(HeightPx * factor)),
            FillA = FillA,
            FillB = FillB,
            FillGradient = FillGradient,
            FillAngle = FillAngle,
            RichFill = RichFill,
            OutlineColor = OutlineColor,
            OutlineWidth = (int)Math.Round(OutlineWidth * factor),
            Shape = Shape,
            ShapeStrength = ShapeStrength,
            SkewX = SkewX,
            Rotation = Rotation,
            ArcBend = ArcBend,
            WaveAmount = WaveAmount,
            Depth3D = (int)Math.Round(Depth3D * factor),
            Angle3D = Angle3D,
            Color3D = Color3D,
            Glow3D = (int)Math.Round(Glow3D * factor),
            Shadow = Shadow,
            ShadowColor = ShadowColor,
            ShadowOffset = (int)Math.Round(ShadowOffset * factor),
            ShadowBlur = (int)Math.Round(ShadowBlur * factor),
            ShadowOpacity = ShadowOpacity,
        };
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static TextArtSpec? FromJson(string? json)
    {
        // Null or blank input returns null without parsing. Malformed JSON and a literal null also
        // yield null, so callers must handle null.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<TextArtSpec>(json, JsonOptions); }
        catch { return null; }
    }
}
