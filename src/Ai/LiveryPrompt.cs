/*
 * Builds English text prompts for an image generator from a design brief, with one builder each
 * for a livery texture, a square pattern sheet, a wide graphic panel, a standalone motif and a
 * logo. Each builder fills a fresh StringBuilder through Add, so the builders share no state. Add
 * writes "Label: value" clauses joined by ". " and drops blank values, so empty brief fields leave
 * no trace. Fixed rendering and no-lettering rules follow the brief fields. Any unlabelled free
 * text comes last.
 */
namespace RacePaintShop.Core.Ai;

public static class LiveryPrompt
{
    /// <summary>
    /// Skips null or whitespace values before writing the separator, so no stray ". " appears; e.g.
    /// on an empty builder, Add(sb, "Style", " bold, ") gives "Style: bold", and a later Add(sb,
    /// "Base colour", "red") appends ". Base colour: red".
    /// </summary>
    private static void Add(System.Text.StringBuilder sb, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        if (sb.Length > 0) sb.Append(". ");
        sb.Append(label).Append(": ").Append(value.Trim().TrimEnd('.', ',', ' '));
    }

    /// <summary>
    /// Returns null when the motif is blank, so Add drops the clause even if a placement is set;
    /// e.g. motiv "flames." with ort "bonnet" gives "flames, placed on the bonnet", and a blank ort
    /// gives just the trimmed motif.
    /// </summary>
    private static string? MitOrt(string? motiv, string? ort)
    {
        if (string.IsNullOrWhiteSpace(motiv)) return null;
        return string.IsNullOrWhiteSpace(ort) ? motiv.Trim() : $"{motiv.Trim().TrimEnd('.', ',', ' ')}, placed on the {ort.Trim()}";
    }

    /// <summary>
    /// Clause order is: what the image is, the brief fields, the optional context, the fixed
    /// rendering rules, Avoid, then free text. freistehend switches the opening description and
    /// leaves out the "Never depict a car" clause.
    /// </summary>
    public static string BuildLivery(DesignBrief brief, DesignContext? context = null, bool freistehend = false)
    {
        var sb = new System.Text.StringBuilder();
        Add(sb, "What this image is", freistehend
            ? "one standalone graphic element on an empty background"
            : "a flat UV texture sheet for a racing livery, not a picture of a car");
        Add(sb, "Base colour", brief.BaseColor);
        Add(sb, "Accent colours", brief.AccentColors);
        Add(sb, "Surface pattern", brief.Pattern);
        Add(sb, "Motif", MitOrt(brief.Motif, brief.MotifPlacement));
        Add(sb, "Accent motif", MitOrt(brief.Motif2, brief.Motif2Placement));
        Add(sb, "Style", brief.Style);
        Add(sb, "Distribution across the car", brief.Layout);
        // A MaxColors of zero or less adds no colour limit.
        if (brief.MaxColors > 0) Add(sb, "Colour count",
            $"use at most {brief.MaxColors} colours in total");

        // A null context adds no context clauses at all.
        if (context is not null)
        {
            if (!string.IsNullOrWhiteSpace(context.CarClass))
                Add(sb, "Purpose", $"the finished texture is for a {context.CarClass} livery (context only — the image itself stays a flat texture sheet)");
            // With a null list, ?.Count gives null, and null > 0 is false, so null and empty lists
            // are both skipped.
            if (context.ZoneColors?.Count > 0)
                Add(sb, "Existing base paint colours to harmonise with", string.Join(", ", context.ZoneColors));
            if (context.Regions?.Count > 0)
                Add(sb, "Paint only these parts of the car", string.Join(", ", context.Regions));
            if (context.Mirror)
                Add(sb, "Symmetry", "left and right side must be mirror images of each other");
            if (context.KeepNumberAreasFree)
                Add(sb, "Keep clear", "leave calm, uncluttered areas on the doors, roof and nose where the race number and mandatory decals go");
        }

        Add(sb, "Rendering", "flat vector-like artwork, even lighting, no photography, no 3D render, no shadows, no reflections, no perspective, no background scene");
        if (!freistehend)
            Add(sb, "Never depict a car", "the image is the flat unwrapped texture sheet itself, never a picture, drawing, silhouette, side view or top view of a complete car; do not add wheels, headlights, windows or a car outline");
        Add(sb, "No lettering", "do not write any words, letters, numbers, signatures or watermarks");
        Add(sb, "Avoid", brief.Avoid);
        // Free text goes in without a label and with only trailing periods trimmed, so it ends the
        // prompt as written. Add is not used here because there is no label.
        if (!string.IsNullOrWhiteSpace(brief.Free))
        {
            if (sb.Length > 0) sb.Append(". ");
            sb.Append(brief.Free.Trim().TrimEnd('.'));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Asks for an edge-to-edge abstract pattern in a square frame. Motif, placement, layout and
    /// context fields of the brief are not used.
    /// </summary>
    public static string BuildSheet(DesignBrief brief)
    {
        var sb = new System.Text.StringBuilder();
        Add(sb, "Subject", "an abstract decorative pattern filling the whole square frame");
        Add(sb, "Main colour", brief.BaseColor);
        Add(sb, "Accent colours", brief.AccentColors);
        Add(sb, "Pattern", brief.Pattern);
        Add(sb, "Style", brief.Style);
        if (brief.MaxColors > 0) Add(sb, "Colour count",
            $"use at most {brief.MaxColors} colours in total");
        Add(sb, "Composition", "edge to edge, no border, no frame, no margin, evenly interesting across the whole frame so any cut-out of it still looks good");
        Add(sb, "Rendering", "flat vector-like artwork, even lighting, no photography, no 3D render, no shadows, no perspective, no objects, no scene");
        Add(sb, "No lettering", "do not write any words, letters, numbers, signatures or watermarks");
        Add(sb, "Avoid", brief.Avoid);
        if (!string.IsNullOrWhiteSpace(brief.Free))
        {
            if (sb.Length > 0) sb.Append(". ");
            sb.Append(brief.Free.Trim().TrimEnd('.'));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Anleitung für ein flaches Grafik-Panel, aus dessen Mitte später ein breiter Streifen geschnitten wird.
    /// <paramref name="flanke"/>: Lesrichtung von links (vorn) nach rechts (hinten), oben ruhig, unten belebt;
    /// sonst symmetrisch zur waagrechten Mittellinie.
    /// </summary>
    public static string BuildAnsicht(DesignBrief brief, bool flanke)
    {
        var sb = new System.Text.StringBuilder();
        Add(sb, "What this image is", "a flat decorative graphic panel, filling the whole frame");
        Add(sb, "Main colour", brief.BaseColor);
        Add(sb, "Accent colours", brief.AccentColors);
        Add(sb, "Pattern", brief.Pattern);
        Add(sb, "Style", brief.Style);
        if (brief.MaxColors > 0) Add(sb, "Colour count",
            $"use at most {brief.MaxColors} colours in total");
        // flanke picks the flank wording (calm upper edge, busy lower edge); otherwise the panel
        // is described as mirrored about its horizontal centre line.
        Add(sb, "Direction", flanke
            ? "the composition reads from left to right, the left end is the leading end and the right end the trailing end; the upper edge is the calm side, the lower edge the busy side"
            : "the composition reads from left to right, the left end is the leading end; it is symmetric about the horizontal centre line, so the upper and lower half mirror each other");
        Add(sb, "Composition", "edge to edge, no border, no frame, no margin, no vignette; the middle horizontal band carries the design, because a wide strip will be cut out of the centre");
        Add(sb, "Rendering", "flat vector-like artwork, even lighting, no photography, no 3D render, no shadows, no perspective, no objects, no scene, no background behind it");
        Add(sb, "No lettering", "do not write any words, letters, numbers, signatures or watermarks");
        Add(sb, "Avoid", brief.Avoid);
        if (!string.IsNullOrWhiteSpace(brief.Free))
        {
            if (sb.Length > 0) sb.Append(". ");
            sb.Append(brief.Free.Trim().TrimEnd('.'));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Anleitung für ein <b>eigenständiges</b> Motiv, <b>nicht</b> als UV-Textur. Der Hintergrund ist
    /// transparent oder eine einheitliche Magenta-Fläche (<paramref name="transparenz"/>).
    /// </summary>
    public static string BuildMotifGraphic(string motiv, DesignBrief brief, bool transparenz)
    {
        // Unlike the other builders, this one ignores the brief's free text.
        var sb = new System.Text.StringBuilder();
        Add(sb, "Subject", motiv.Trim().TrimEnd('.', ',', ' '));
        // Accent colours come before the base colour and blank entries are filtered out; if both
        // are blank the join yields an empty string and Add drops the clause.
        Add(sb, "Colours", string.Join(", ", new[] { brief.AccentColors, brief.BaseColor }.Where(s => !string.IsNullOrWhiteSpace(s))));
        Add(sb, "Style", brief.Style);
        Add(sb, "Design rules", "one single graphic that fills the whole frame, bold clear shapes, flat vector artwork, no shadows, no 3D, no photography");
        // transparenz picks between a transparent background and one uniform solid magenta area.
        Add(sb, "Background", transparenz ? "completely transparent, nothing but the graphic itself" : "one completely uniform solid magenta (#FF00FF) area, nothing else");
        Add(sb, "No lettering", "do not write any words, letters, numbers, signatures or watermarks");
        Add(sb, "Avoid", brief.Avoid);
        return sb.ToString();
    }

    /// <summary>
    /// Anleitung für ein <b>Logo</b>: Teamlogo, Emblem oder Startnummer als freistehendes, zentriertes Symbol.
    /// </summary>
    public static string BuildLogo(LogoBrief brief)
    {
        var sb = new System.Text.StringBuilder();

        // Any kind other than Emblem or Number gets the logo-symbol wording.
        Add(sb, "Subject", brief.Kind switch
        {
            LogoKind.Emblem => "a racing team emblem/crest",
            LogoKind.Number => "a racing start number",
            _ => "a single racing team logo symbol (pictorial mark, no lettering)",
        });
        // The digits clause is added only for Number logos with non-blank digits.
        if (brief.Kind == LogoKind.Number && !string.IsNullOrWhiteSpace(brief.Number))
            Add(sb, "The number", $"the digits {brief.Number.Trim()}, bold and clearly legible, nothing else");
        Add(sb, "Depicting", brief.Subject);
        Add(sb, "Colours", brief.Colors);
        Add(sb, "Style", brief.Style);
        Add(sb, "Outline shape", brief.Shape);
        Add(sb, "Design rules", "flat vector artwork, bold clear silhouette that still reads when printed small, thick clean edges, no gradients, no shadows, no 3D, no photo, no background scene, centred with a little margin");
        // Number logos skip the no-lettering rule, because that rule would contradict the digits
        // requested above.
        if (brief.Kind != LogoKind.Number)
            Add(sb, "No lettering", "do not write any words, letters or numbers");
        Add(sb, "Avoid", brief.Avoid);
        if (!string.IsNullOrWhiteSpace(brief.Free))
        {
            if (sb.Length > 0) sb.Append(". ");
            sb.Append(brief.Free.Trim().TrimEnd('.'));
        }
        return sb.ToString();
    }
}
