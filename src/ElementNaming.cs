/*
 * Classifies overlay elements into kinds and derives a two- or three-letter prefix, a German
 * display name and a random file name from the kind. Infer checks the text spec, the erase flag,
 * the Aufbau spec and the fill spec in that priority, then variant lists and file-name prefixes,
 * and defaults to Logo.
 */
namespace RacePaintShop.Core;

public enum ElementKind
{
    Solid,
    Gradient,
    Stripes,
    Part,
    WordArt,
    Ai,
    Logo,
    Erase,
    Aufbau
}

public static class ElementNaming
{
    private const string IdChars = "abcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// Check order decides ties: an element with both a text spec and a fill spec is WordArt, and
    /// an erase flag outranks any fill.
    /// </summary>
    public static ElementKind Infer(OverlayElement e)
    {
        if (!string.IsNullOrWhiteSpace(e.TextSpec))
            return ElementKind.WordArt;
        if (e.Erase)
            return ElementKind.Erase;
        if (!string.IsNullOrWhiteSpace(e.AufbauSpec))
            return ElementKind.Aufbau;
        FillSpec? fill = FillSpec.FromJson(e.FillSpec);
        if (fill is not null)
        {
            if (fill.IsErase)
                return ElementKind.Erase;
            if (fill.IsPart)
                return ElementKind.Part;
            if (fill.Kind == FillSpec.KindStripes)
                return ElementKind.Stripes;
            // A fill counts as Gradient when it has colour stops, has no ColorA, or has differing
            // ColorA and ColorB (compared case-insensitively). Only identical ColorA and ColorB
            // give Solid.
            bool multiColor = (fill.Stops is not null && fill.Stops.Count > 0)
                || string.IsNullOrEmpty(fill.ColorA)
                || !string.Equals(fill.ColorA, fill.ColorB, StringComparison.OrdinalIgnoreCase);
            return multiColor ? ElementKind.Gradient : ElementKind.Solid;
        }
        string file = Path.GetFileName(e.ImagePath);
        // Any master variant, or more than one variant, marks the element as AI regardless of its
        // file name.
        bool aiByList = e.MasterVariants.Count > 0 || e.Variants.Count > 1;
        if (aiByList || file.StartsWith("ki_", StringComparison.OrdinalIgnoreCase))
            return ElementKind.Ai;
        if (file.StartsWith("vorlage_", StringComparison.OrdinalIgnoreCase))
            return ElementKind.Aufbau;
        return ElementKind.Logo;
    }

    /// <summary>
    /// Unknown enum values fall back to "El" here and to "Element" in DisplayType.
    /// </summary>
    public static string Prefix(ElementKind kind) => kind switch
    {
        ElementKind.Gradient => "Fvl",
        ElementKind.Stripes => "Mt",
        ElementKind.Part => "Bt",
        ElementKind.WordArt => "Wa",
        ElementKind.Ai => "Ki",
        ElementKind.Logo => "Lg",
        ElementKind.Erase => "Rd",
        ElementKind.Solid => "Fb",
        ElementKind.Aufbau => "Au",
        _ => "El",
    };

    public static string DisplayType(ElementKind kind) => kind switch
    {
        ElementKind.Gradient => "Farbverlauf",
        ElementKind.Stripes => "Muster",
        ElementKind.Part => "Bauteil",
        ElementKind.WordArt => "WordArt",
        ElementKind.Ai => "KI",
        ElementKind.Logo => "Logo",
        ElementKind.Erase => "Radierer",
        ElementKind.Solid => "Farbe",
        ElementKind.Aufbau => "Aufbau",
        _ => "Element",
    };

    /// <summary>Zufällige Kennung aus Kleinbuchstaben und Ziffern.</summary>
    public static string NewId(int length = 8)
    {
        Random rng = Random.Shared;
        // The ID is drawn from 36 characters, so the default length 8 allows 36^8 values; length 0
        // yields an empty string.
        Span<char> buf = stackalloc char[length];
        for (int i = 0; i < length; i++)
            buf[i] = IdChars[rng.Next(IdChars.Length)];
        return new string(buf);
    }

    /// <summary>Dateiname: <c>{Kürzel}_{Kennung}_{JJJJMMTT}.png</c>.</summary>
    public static string NewFileName(ElementKind kind, DateTime? date = null)
        => $"{Prefix(kind)}_{NewId()}_{(date ?? DateTime.Now):yyyyMMdd}.png";
}
