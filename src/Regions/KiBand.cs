using System.Text.Json;
using ImageMagick;

namespace RacePaintShop.Core.Regions;

/// <summary>
/// Legt KI-Bänder über die UV-Inseln einer Vorlage: als Ganzes über alle Bänder oder je
/// Bereich des Bereichsatzes.
/// </summary>
public static class KiBand
{
    public const double Stauchgrenze = 2.0;

    /// <summary>
    /// Schichtet alle Bänder der Vorlage per Projektion auf das Bild. Ohne Bänder bleibt das Bild,
    /// wie es ist; Kleinbauteile werden auf Wunsch ausgespart.
    /// </summary>
    public static RasterImage Auflegen(TemplateManifest manifest, RasterImage bild, int groesse, bool kleinbauteileAussparen = true)
    {
        IReadOnlyList<Aufwicklung.Band> baender = Aufwicklung.BaenderVon(manifest, groesse, true);
        // Returns the same instance that came in.
        if (baender.Count == 0) return bild;
        UvIslandMap inseln = RegionenVorschlag.Zerlegen(manifest, groesse);
        Bereichsatz bereiche = Bereichsatz.Laden(manifest.Directory);
        // On first use this works out the axis and tries to save it into the manifest.
        bool nase = Hauptachse.Von(manifest).NaseLinks;
        return Aufwicklung.Auflegen(bild, inseln, baender, Ansichtsart.Flanke, groesse,
            Fuellart.Fuellen, bereiche, nase, kleinbauteileAussparen ? Aufwicklung.KleinbauteilSchwelle : 0,
            Aufwicklung.Hoehenbezug.Einheitlich, true);
    }

    /// <summary>Ob die Vorlage Bänder für die Aufwicklung hat.</summary>
    public static bool Moeglich(TemplateManifest manifest) =>
        Aufwicklung.BaenderVon(manifest, 1024, true).Count > 0;

    /// <summary>Der Bereichsatz aus dem Verzeichnis der Vorlage.</summary>
    public static Bereichsatz BereicheVon(TemplateManifest manifest) =>
        Bereichsatz.Laden(manifest.Directory);

    /// <summary>
    /// Je Bereich sein Bild aufgelegt und alle Ebenen der Reihe nach übereinander verblendet.
    /// Bereiche ohne Bild bekommen keins.
    /// </summary>
    public static RasterImage AuflegenJeBereich(TemplateManifest manifest, IReadOnlyList<RasterImage> bilder, int groesse)
    {
        IReadOnlyList<(int Index, RasterImage Bild)> ebenen = AuflegenJeBereichEinzeln(manifest,
            i => new Bereichsauftrag(i < bilder.Count ? bilder[i] : null, Laengsart.Ganz, 0), groesse);
        // Layers are blended in list order onto a blank image, so a later area covers an earlier
        // one where they overlap.
        var ergebnis = new RasterImage(groesse, groesse, null);
        foreach ((_, RasterImage ebene) in ebenen)
            ergebnis.BlendOver(ebene, 0, 0, 1.0);
        return ergebnis;
    }

    /// <summary>
    /// Die Schicht über die Bereiche, EINZELN: je Bereich eine eigene Ebene nach seinem Auftrag.
    /// Leer, wenn der Satz keine Bereiche hat.
    /// </summary>
    /// <returns>Die Ebenen in der Reihenfolge ihrer Bereiche: Index und Bild.</returns>
    public static IReadOnlyList<(int Index, RasterImage Bild)> AuflegenJeBereichEinzeln(TemplateManifest manifest,
        Func<int, Bereichsauftrag> auftrag, int groesse)
    {
        Bereichsatz bereiche = Bereichsatz.Laden(manifest.Directory);
        if (bereiche.Bereiche.Count == 0) return Array.Empty<(int, RasterImage)>();
        UvIslandMap inseln = RegionenVorschlag.Zerlegen(manifest, groesse);
        bool[] lackierbar = LackierbarMaske(inseln, groesse);
        return Bereichsauflegung.AuflegenEinzeln(auftrag, bereiche, inseln, lackierbar, groesse);
    }

    private static bool[] LackierbarMaske(UvIslandMap inseln, int groesse)
    {
        var maske = new bool[groesse * groesse];
        double skala = (double)inseln.Size / groesse;
        for (int y = 0; y < groesse; y++)
            for (int x = 0; x < groesse; x++)
            {
                int qx = (int)(x * skala), qy = (int)(y * skala);
                // The bounds check keeps sampling inside the island map; label 0 counts as not
                // paintable.
                maske[y * groesse + x] = qx < inseln.Size && qy < inseln.Size && inseln.LabelAt(qx, qy) > 0;
            }
        return maske;
    }

    /// <summary>
    /// Die Stauchung eines Bereichs als Zahl: Ausdehnung seiner lackierbaren Texel quer zur
    /// Mittellinie durch die Ausdehnung längs der Mittellinie. 0 bei ungültigem Index, ohne Mitte,
    /// bei zu kurzer Mittellinie oder wenn der Bereich längs keinen Texel weit reicht.
    /// </summary>
    public static double Stauchung(TemplateManifest manifest, int index, int groesse = 1024)
    {
        Bereichsatz bereiche = Bereichsatz.Laden(manifest.Directory);
        if (index < 0 || index >= bereiche.Bereiche.Count) return 0;
        Bereich bereich = bereiche.Bereiche[index];
        if (!bereich.HatMitte) return 0;
        UvIslandMap inseln = RegionenVorschlag.Zerlegen(manifest, groesse);
        bool[] maske = Bereichsauflegung.Maske(bereich, inseln, LackierbarMaske(inseln, groesse), groesse);
        // Mittellinie von-bis in Texeln; Senkrechte links davon: positiv bewertete Querachse.
        double mx = bereich.MitteVon.X * groesse, my = bereich.MitteVon.Y * groesse;
        double vx = bereich.MitteBis.X * groesse - mx, vy = bereich.MitteBis.Y * groesse - my;
        double laenge = Math.Sqrt(vx * vx + vy * vy);
        // Below one texel the direction cannot be normalised, so 0 comes back instead of a
        // division by zero.
        if (laenge < 1) return 0;
        vx /= laenge; vy /= laenge;
        // Cross extents start at 0, so the midline always lies within the width; with an empty
        // mask the along extent stays negative and the result is 0.
        double laengMin = double.MaxValue, laengMax = double.MinValue, querMax = 0, querMin = 0;
        for (int y = 0; y < groesse; y++)
            for (int x = 0; x < groesse; x++)
            {
                if (!maske[y * groesse + x]) continue;
                // Measured from texel centres.
                double px = x + 0.5 - mx, py = y + 0.5 - my;
                // l is the position along the midline, q the signed distance across it.
                double l = px * vx + py * vy, q = -px * vy + py * vx;
                if (l < laengMin) laengMin = l;
                if (l > laengMax) laengMax = l;
                if (q > querMax) querMax = q;
                if (q < querMin) querMin = q;
            }
        double laengs = laengMax - laengMin;
        double querBreit = querMax - querMin;
        if (laengs < 1) return 0;
        // E.g. 200 texels across and 100 along give 2.0.
        return querBreit / laengs;
    }
}
