/*
 * Finds horizontal mirror lines on a UV island map, where paired panels lie above and below a
 * common row, and uses them to project a side-view image onto the paintable texture. Baender
 * derives each band's axis row and half height from those panel pairs. BaenderVon reads bands from
 * a template manifest, or computes them, falls back to the manifest's main axis when they run off
 * the image, and stores them as fractions of the map size. The Auflegen overloads then sample the
 * view for every target pixel: the column's position along the painted length picks the view
 * column, and the signed offset from the best-matching band axis picks the view row. The
 * island-based overload leaves small islands unpainted, lets large islands outside every band use
 * their own extent, and paints region overlays on top.
 */
namespace RacePaintShop.Core.Regions;

/// <summary>Getrennt gelegte Wagenseiten: je Achse ein Band, das einer Wagenflanke entspricht.</summary>
public static class Aufwicklung
{
    /// <summary>
    /// Achse is a row and HalbeHoehe the reach on each side of it, both in pixels of the map they
    /// were computed for; the manifest stores them divided by the map size.
    /// </summary>
    public sealed record Band(double Achse, double HalbeHoehe);

    /// <summary>Bezugshöhe beim Auflegen: die Höhe des eigenen Bandes oder für alle Bänder die größte.</summary>
    public enum Hoehenbezug
    {
        /// <summary>
        /// JeBand divides a pixel's offset by the half height of its own band; Einheitlich divides
        /// by the largest half height of all bands, so every band samples the view at the same
        /// scale.
        /// </summary>
        JeBand,
        Einheitlich
    }

    /// <summary>Bestimmt aus den Panelpaaren der Inselkarte die Spiegelbänder (Achse und halbe Höhe).</summary>
    public static IReadOnlyList<Band> Baender(UvIslandMap karte)
    {
        IReadOnlyDictionary<int, int> panelpaare = Panelpaare.Finden(karte, 0.8);
        var (mitteX, mitteY, flaeche, minY, maxY) = Vermessen(karte);
        // Keeps each pair once (Key < Value) and drops labels outside the measured range. It also
        // keeps only pairs whose centroids differ more vertically than horizontally, so the pair
        // is mirrored across a horizontal line.
        var paare = panelpaare.Where(p => p.Key < p.Value && p.Key < flaeche.Length &&
                                          p.Value < flaeche.Length)
            .Where(p => Math.Abs(mitteY[p.Key] - mitteY[p.Value]) >
                        Math.Abs(mitteX[p.Key] - mitteX[p.Value])).ToList();

        if (paare.Count == 0)
            return [];

        // The map height is split into 64 bins; each pair adds its combined pixel area to the bin
        // holding the midpoint of its two centroids. On a 1024 map a bin is 16 rows, so a midpoint
        // at row 300 lands in bin 18.
        const int s = 64;
        var faecher = new double[s];

        foreach (var (panel, partner) in paare)
        {
            var y = (mitteY[panel] + mitteY[partner]) / 2;
            faecher[Math.Clamp((int)(y / karte.Size * s), 0, s - 1)] += flaeche[panel] + flaeche[partner];
        }

        if (faecher.Max() <= 0)
            return [];

        // Groups filled bins into runs. A run bridges a single empty bin but ends at two empty
        // bins in a row. With bins 10, 11 and 13 filled and 12, 14 and 15 empty, the run is 10..13
        // and scanning resumes at bin 16.
        var laeufe = new List<(int Anfang, int Ende, double Gewicht)>();
        for (var i = 0; i < s;)
        {
            if (faecher[i] <= 0)
            {
                i++;
                continue;
            }

            var anfang = i;
            var ende = i;
            var gewicht = 0.0;
            for (var luecke = 0; i < s && luecke <= 1; i++)
            {
                if (faecher[i] > 0)
                {
                    gewicht += faecher[i];
                    ende = i;
                    luecke = 0;
                }
                else
                {
                    luecke++;
                }
            }

            laeufe.Add((anfang, ende, gewicht));
        }

        if (laeufe.Count == 0)
            return [];

        // Runs lighter than 15 % of the heaviest run are dropped. Each remaining run gives one
        // axis at the weighted mean of its bin centres; bin 10 on a 1024 map has centre (10 + 0.5)
        // / 64 × 1024 = 168.
        var groesste = laeufe.Max(z => z.Gewicht);
        var achsen = new List<double>();

        foreach (var (anfang, ende, gewicht) in laeufe)
        {
            if (gewicht < AchsenSchwelle * groesste)
                continue;
            var k = 0.0;
            var t = 0.0;
            for (var zeile = anfang; zeile <= ende; zeile++)
            {
                k += faecher[zeile];
                t += faecher[zeile] * (zeile + 0.5) / s * karte.Size;
            }

            if (k <= 0)
                continue;
            achsen.Add(t / k);
        }

        if (achsen.Count == 0)
            return [];
        // Three rounds of reassignment follow. Each pair goes to the axis nearest its midpoint,
        // and each axis with members moves to the area-weighted median of their midpoints. Axes
        // without members keep their position.
        for (var runde = 0; runde < 3; runde++)
        {
            var gruppen = achsen.Select(_ => new List<(double Hoehe, double Gewicht)>()).ToList();
            foreach (var (panel, partner) in paare)
            {
                var y = (mitteY[panel] + mitteY[partner]) / 2;
                var naechste = NaechsteAchse(achsen, y, out _);
                gruppen[naechste].Add((y, flaeche[panel] + flaeche[partner]));
            }

            for (var i = 0; i < achsen.Count; i++)
                if (gruppen[i].Count > 0)
                    achsen[i] = GewichteterMedian(gruppen[i]);
        }

        // For each side of each pair, the farther of its top and bottom row from the assigned axis
        // measures how far the band must reach. The 0.85 quantile of these distances, weighted by
        // side area, becomes the half height, so the widest few sides do not set it.
        var reichweite = new List<List<(double Abstand, double Gewicht)>>(
            achsen.Select(_ => new List<(double Abstand, double Gewicht)>()));

        foreach (var (panel, partner) in paare)
        {
            var y = (mitteY[panel] + mitteY[partner]) / 2;
            var naechste = NaechsteAchse(achsen, y, out _);
            foreach (var seite in new[] { panel, partner })
            {
                var abstand = Math.Max(Math.Abs(minY[seite] - achsen[naechste]),
                    Math.Abs(maxY[seite] - achsen[naechste]));
                reichweite[naechste].Add((abstand, flaeche[seite]));
            }
        }

        var erstreckungen = new double[achsen.Count];
        for (var i = 0; i < achsen.Count; i++)
            erstreckungen[i] = reichweite[i].Count > 0
                ? GewichtetesQuantil(reichweite[i], 0.85)
                : 0;

        // Each axis is refined by a mirror search on the occupancy mask. The span is the half
        // height, or a quarter of the map size when no reach was measured, but never less than 8
        // rows.
        var belegt = Belegtmaske(karte);
        for (var i = 0; i < achsen.Count; i++)
        {
            var suchraum = Math.Max(8,
                erstreckungen[i] > 0 ? erstreckungen[i] : karte.Size / 4.0);
            achsen[i] = BesteSpiegelachse(belegt, karte.Size, achsen[i], suchraum);
        }

        // A band without a measured reach gets half the map size as its half height.
        return achsen.Select((achse, i) =>
                new Band(achse, erstreckungen[i] > 0 ? erstreckungen[i] : karte.Size / 2.0))
            .ToList();
    }

    /// <summary>Legt die Bereiche über das Ergebnis.</summary>
    private static void BereicheDarueber(RasterImage ergebnis, RasterImage ansicht, Bereichsatz? bereiche,
        UvIslandMap inseln, int groesse)
    {
        if (bereiche is null || bereiche.Bereiche.Count == 0)
            return;
        // Marks which output pixels lie on an island by sampling the island map at truncated
        // scaled coordinates. With a 2048 map and output size 1024 the scale is 2, so output pixel
        // (10, 5) reads island pixel (20, 10).
        var vorhanden = new bool[groesse * groesse];
        var skalierung = (double)inseln.Size / groesse;
        for (var zeile = 0; zeile < groesse; zeile++)
        for (var spalte = 0; spalte < groesse; spalte++)
        {
            var x = (int)(spalte * skalierung);
            var y = (int)(zeile * skalierung);
            if (x < inseln.Size && y < inseln.Size)
                vorhanden[zeile * groesse + spalte] = inseln.LabelAt(x, y) > 0;
        }

        // The overlay is copied onto the result four bytes at a time, and only where its fourth
        // byte is nonzero, so those overlay pixels leave the projection untouched. The loop also
        // stops at the end of the shorter buffer.
        var darueber = Bereichsauflegung.Auflegen(ansicht, bereiche, inseln, vorhanden, groesse);
        var nach = ergebnis.Pixels;
        var von = darueber.Pixels;
        for (var i = 0; i < groesse * groesse && i * 4 + 3 < nach.Length && i * 4 + 3 < von.Length; i++)
        {
            var o = i * 4;
            if (von[o + 3] == 0)
                continue;
            nach[o] = von[o];
            nach[o + 1] = von[o + 1];
            nach[o + 2] = von[o + 2];
            nach[o + 3] = von[o + 3];
        }
    }

    /// <summary>Keine Bänder oder ein Band, das deutlich über das Bild hinausreicht.</summary>
    private static bool Unplausibel(IReadOnlyList<Band> baender, int groesse)
    {
        if (baender.Count == 0)
            return true;
        // The margin is 5 % of the image size: at 1024, a band may reach 51.2 pixels past either
        // edge before it counts as implausible.
        var spielraum = groesse * 0.05;
        return baender.Any(b => b.Achse - b.HalbeHoehe < -spielraum ||
                                b.Achse + b.HalbeHoehe > groesse + spielraum);
    }

    /// <summary>
    /// Returns only the axis rows from Baender, without the half heights.
    /// </summary>
    public static IReadOnlyList<double> Achsen(UvIslandMap karte)
        => Baender(karte).Select(b => b.Achse).ToList();

    /// <summary>Die Spiegelbänder einer Vorlage: aus dem Manifest, sonst neu bestimmt und dort gemerkt.</summary>
    public static IReadOnlyList<Band> BaenderVon(TemplateManifest manifest, int groesse = 1024,
        bool merken = true)
    {
        // Stored bands are fractions of the map size; here they are scaled to the requested size
        // without being recomputed.
        if (manifest.Spiegelbaender.Count > 0)
            return manifest.Spiegelbaender
                .Select(b => new Band(b.Achse * groesse, b.Reichweite * groesse)).ToList();

        var karte = RegionenVorschlag.Zerlegen(manifest, groesse);
        var baender = Baender(karte);

        // An empty or overreaching result is replaced by a single band on the manifest's main
        // axis. That axis is a fraction and gets scaled, while the reach from
        // Hauptachse.Reichweite is used as returned.
        if (Unplausibel(baender, groesse))
        {
            var hauptachse = Hauptachse.Von(manifest, false);
            var reichweite = Hauptachse.Reichweite(manifest, hauptachse.Achse, groesse);
            baender = [new Band(hauptachse.Achse * groesse, reichweite)];
        }

        if (baender.Count == 0)
            return baender;
        // Bands are stored divided by the decomposed map's size, so a later call at another size
        // can scale them back.
        manifest.Spiegelbaender = baender.Select(b => new Spiegelband(b.Achse / karte.Size,
            b.HalbeHoehe / karte.Size)).ToList();
        // Any exception from Save is discarded. The bands are still returned and remain set on the
        // manifest object.
        if (merken)
            try
            {
                manifest.Save();
            }
            catch
            {
            }

        return baender;
    }

    /// <summary>Legt die Ansicht über die Bänder auf die Zielregionen.</summary>
    public static RasterImage Auflegen(RasterImage ansicht, RegionMap regionen,
        IReadOnlyList<Band> baender, IReadOnlyCollection<CarRegion> ziele, Ansichtsart art,
        int groesse = 1024, Fuellart fuellart = Fuellart.Fuellen, UvIslandMap? abseits = null,
        bool naseLinks = true, Hoehenbezug hoehenbezug = Hoehenbezug.JeBand,
        bool ausserhalbFrei = false)
    {
        // The result starts as a new image of the output size. With an empty view, no bands or no
        // targets, it is returned as created.
        var ergebnis = new RasterImage(groesse, groesse);
        if (ansicht.Width < 1 || ansicht.Height < 1 || baender.Count == 0 || ziele.Count == 0)
            return ergebnis;

        var maskengroesse = regionen.Size;
        // Only region bytes 1 to 6 can be targets; 0 and larger values never are.
        var istZiel = new bool[7];
        foreach (var z in ziele)
        {
            var n = (byte)z;
            if (n is > 0 and < 7)
                istZiel[n] = true;
        }

        // The horizontal extent of all nonzero regions defines u from 0 to 1. gesamt is at least
        // 1, so a single-column extent does not divide by zero.
        var (von, bis) = Laengsausdehnung(regionen);
        var gesamt = Math.Max(1, bis - von);

        // In fill mode the view is first cropped to the aspect of painted length over band height,
        // using the tallest band. Schaetzwert maps only the distance from the axis, so its height
        // is one half height; other modes use the full band of two. A length of 940 with half
        // height 200 gives a target aspect of 940 / 400 = 2.35.
        var hoechste = baender.Max(b => b.HalbeHoehe);
        if (fuellart is Fuellart.Fuellen && hoechste > 0)
        {
            var soll = art is Ansichtsart.Schaetzwert ? hoechste : hoechste * 2;
            ansicht = MittigZuschneiden(ansicht, gesamt / soll);
        }

        // Is null when no island map was given, so every pixel then uses the shared bands.
        var abseitsAchsen = AbseitsAchsen(abseits, baender);
        var p = ergebnis.Pixels;
        var q = ansicht.Pixels;
        for (var y = 0; y < groesse; y++)
        for (var x = 0; x < groesse; x++)
        {
            // Output pixels are mapped to mask cells by integer scaling, and every lookup below
            // uses mask coordinates.
            var maskx = x * maskengroesse / groesse;
            var masky = y * maskengroesse / groesse;
            var region = regionen.Index[masky * maskengroesse + maskx];
            if (region >= istZiel.Length || !istZiel[region])
                continue;

            // A large island outside every band uses its own band. Otherwise the band with the
            // smallest distance relative to its half height applies.
            var insel = abseitsAchsen is null ? 0 : abseits!.LabelAt(maskx, masky);
            double achse, halb;
            if (insel > 0 && insel < abseitsAchsen!.Length && abseitsAchsen[insel] is { } eigen)
            {
                achse = eigen.Achse;
                halb = eigen.HalbeHoehe;
            }
            else
            {
                var band = PassendesBand(baender, masky);
                achse = band.Achse;
                halb = band.HalbeHoehe;
            }

            if (halb <= 0)
                continue;

            // u runs from 0 at the first region column to 1 at the last, and is reversed when the
            // nose is not on the left.
            var u = (maskx - von) / gesamt;
            if (!naseLinks)
                u = 1 - u;
            var halbe = hoehenbezug is Hoehenbezug.Einheitlich && hoechste > 0 ? hoechste : halb;
            // roh is the signed offset from the axis in half heights. With axis 300, half height
            // 100 and row 250, roh is −0.5, so the full band maps v to 0.25. Schaetzwert takes the
            // absolute value 0.5, so rows above and below the axis read the same view row.
            var roh = (masky - achse) / halbe;
            var v = art is Ansichtsart.Schaetzwert ? Math.Abs(roh) : 0.5 + roh / 2;

            // Without ausserhalbFrei, positions outside the band or region are clamped to the
            // view's edge row or column. Clamping to 0.9999 keeps each index below the width and
            // height.
            if (ausserhalbFrei && (v < 0 || v > 1 || u < 0 || u > 1))
                continue;

            var quellx = (int)(Math.Clamp(u, 0, 0.9999) * ansicht.Width);
            var quelly = (int)(Math.Clamp(v, 0, 0.9999) * ansicht.Height);
            // Each pixel is four bytes, copied unchanged from the source.
            var i = (y * groesse + x) * 4;
            var s = (quelly * ansicht.Width + quellx) * 4;
            p[i] = q[s];
            p[i + 1] = q[s + 1];
            p[i + 2] = q[s + 2];
            p[i + 3] = q[s + 3];
        }

        return ergebnis;
    }

    /// <summary>Die Ansicht mittig auf das Band zugeschnitten.</summary>
    public static RasterImage MittigZuschneiden(RasterImage bild, double verhaeltnis)
    {
        // verhaeltnis is the target width over height. Images smaller than 2 pixels in either
        // direction are returned as they are.
        if (verhaeltnis <= 0 || bild.Width < 2 || bild.Height < 2)
            return bild;
        var breite = bild.Width;
        var hoehe = bild.Height;
        // The side that is too long is shortened and the crop is centred. For 1000 × 500 with
        // ratio 4, the width stays and the height becomes 250, starting at row 125. With ratio 1,
        // the width becomes 500, starting at column 250.
        if ((double)breite / hoehe < verhaeltnis)
            hoehe = Math.Max(1, (int)(breite / verhaeltnis));
        else
            breite = Math.Max(1, (int)(hoehe * verhaeltnis));
        if (breite == bild.Width && hoehe == bild.Height)
            return bild;

        var x0 = (bild.Width - breite) / 2;
        var y0 = (bild.Height - hoehe) / 2;
        var zugeschnitten = new RasterImage(breite, hoehe, null);
        // Rows are copied one at a time because the cropped rows are not contiguous in the source.
        for (var y = 0; y < hoehe; y++)
            Array.Copy(bild.Pixels, ((y + y0) * bild.Width + x0) * 4,
                zugeschnitten.Pixels, y * breite * 4, breite * 4);
        return zugeschnitten;
    }

    /// <summary>Legt die Ansicht auf die lackierbaren Inseln; Inseln unter <paramref name="minInselAnteil"/>
    /// der lackierten Fläche bleiben frei.</summary>
    public static RasterImage Auflegen(RasterImage ansicht, UvIslandMap inseln,
        IReadOnlyList<Band> baender, Ansichtsart art, int groesse = 1024,
        Fuellart fuellart = Fuellart.Strecken, Bereichsatz? bereiche = null, bool naseLinks = true,
        double minInselAnteil = 0, Hoehenbezug hoehenbezug = Hoehenbezug.JeBand,
        bool ausserhalbFrei = false)
    {
        // Background pixels and pixels of small islands are not paintable. The same island map is
        // passed on as abseits, so large islands outside the bands get their own band.
        var kleine = KleineInseln(inseln, minInselAnteil);
        var lackierbar = new bool[inseln.Size * inseln.Size];
        for (var i = 0; i < lackierbar.Length && i < inseln.Labels.Length; i++)
        {
            var label = inseln.Labels[i];
            lackierbar[i] = label > 0 && !kleine.Contains(label);
        }

        var ergebnis = Auflegen(ansicht, lackierbar, inseln.Size, baender, art, groesse, fuellart,
            inseln, naseLinks, hoehenbezug, ausserhalbFrei);
        // Region overlays are drawn last and cover the projection wherever their fourth byte is
        // nonzero.
        BereicheDarueber(ergebnis, ansicht, bereiche, inseln, groesse);
        return ergebnis;
    }

    /// <summary>Inseln, deren Anteil an der lackierten Fläche unter <c>anteil</c> liegt.</summary>
    internal static HashSet<int> KleineInseln(UvIslandMap inseln, double anteil)
    {
        var ergebnis = new HashSet<int>();
        // A share of 0 or below disables the filter and returns an empty set.
        if (anteil <= 0)
            return ergebnis;

        // Shares are measured against the pixel count of all labelled islands, not the whole map.
        // At 0.002 with 100 000 island pixels, islands under 200 pixels count as small.
        var flaechen = new Dictionary<int, int>();
        var lackierteFlaeche = 0;
        foreach (var label in inseln.Labels)
        {
            if (label <= 0)
                continue;
            flaechen[label] = flaechen.TryGetValue(label, out var bisher) ? bisher + 1 : 1;
            lackierteFlaeche++;
        }

        if (lackierteFlaeche == 0)
            return ergebnis;
        foreach (var (label, groesse) in flaechen)
            if ((double)groesse / lackierteFlaeche < anteil)
                ergebnis.Add(label);
        return ergebnis;
    }

    /// <param name="lackierbar">Welche Felder eine Ansicht hergeben. Nur wirksam mit gleicher Feldzahl wie Maske.</param>
    public static RasterImage Auflegen(RasterImage ansicht, bool[] lackierbar, int maskengroesse,
        IReadOnlyList<Band> baender, Ansichtsart art, int groesse = 1024,
        Fuellart fuellart = Fuellart.Strecken, UvIslandMap? abseits = null, bool naseLinks = true,
        Hoehenbezug hoehenbezug = Hoehenbezug.JeBand, bool ausserhalbFrei = false)
    {
        // Paintable cells become the Left region, and only that region is targeted, so the
        // RegionMap overload does the projection. Indexes beyond the shorter of the two arrays are
        // not set here.
        var maske = new RegionMap(maskengroesse);
        for (var i = 0; i < maske.Index.Length && i < lackierbar.Length; i++)
            if (lackierbar[i])
                maske.Index[i] = (byte)CarRegion.Left;
        return Auflegen(ansicht, maske, baender, [CarRegion.Left], art, groesse, fuellart, abseits,
            naseLinks, hoehenbezug, ausserhalbFrei);
    }

    /// <summary>Welche Felder lackierbar sind: aus der Deckungsmaske, sonst aus den Inseln, sonst alle.</summary>
    public static bool[] Lackierbar(TemplateManifest manifest, int groesse)
    {
        var maske = manifest.FindFirst(LayerRole.CoverageMask); // Die Deckungschicht sagt aus was lackierbar ist
        // Each source is tried in turn, and any exception moves on to the next: first the coverage
        // mask layer, then the islands of the decomposed template, then a mask where every pixel
        // is paintable.
        if (maske is not null)
            try
            {
                return UvIslandMap.ReadPaintableMask(manifest.LayerPath(maske), groesse);
            }
            catch
            {
            }

        try
        {
            var karte = RegionenVorschlag.Zerlegen(manifest, groesse);
            // A decomposition without islands falls through to the all-true mask.
            if (karte.IslandCount > 0)
            {
                var lackierbar = new bool[groesse * groesse];
                for (var i = 0; i < lackierbar.Length && i < karte.Labels.Length; i++)
                    lackierbar[i] = karte.Labels[i] > 0;
                return lackierbar;
            }
        }
        catch
        {
        }

        var alles = new bool[groesse * groesse];
        Array.Fill(alles, true);
        return alles;
    }

    /// <summary>Kleinste und größte Spalte, in der eine Region liegt; ohne Region die ganze Breite.</summary>
    public static (double Von, double Bis) Laengsausdehnung(RegionMap regionen)
    {
        var groesse = regionen.Size;
        var von = int.MaxValue;
        var bis = -1;
        for (var y = 0; y < groesse; y++)
        for (var x = 0; x < groesse; x++)
        {
            // Any nonzero region counts. Regions spanning columns 40 to 980 give (40, 980); an
            // empty map gives the full width, 0 to Size − 1.
            if (regionen.Index[y * groesse + x] == 0)
                continue;
            if (x < von)
                von = x;
            if (x > bis)
                bis = x;
        }

        return bis < 0 ? (0, groesse - 1) : (von, bis);
    }

    /// <summary>
    /// Runs lighter than this fraction of the heaviest run produce no axis.
    /// </summary>
    private const double AchsenSchwelle = 0.15;
    public const double KleinbauteilSchwelle = 0.002;

    /// <summary>
    /// Builds an array indexed by island label, with index 0 unused. Islands of at least 500 pixels
    /// whose top and bottom rows both lie outside every band get a band of their own; all other
    /// entries stay null. An island spanning rows 700 to 800 gets axis 750 with half height 50.
    /// Returns null when there is no island map or no band.
    /// </summary>
    private static Band[]? AbseitsAchsen(UvIslandMap? inseln, IReadOnlyList<Band> baender)
    {
        if (inseln is null || baender.Count == 0)
            return null;
        var anzahl = inseln.IslandCount;
        var kleinerRand = new int[anzahl + 1];
        var groesserRand = new int[anzahl + 1];
        var belegt = new int[anzahl + 1];
        Array.Fill(kleinerRand, int.MaxValue);
        Array.Fill(groesserRand, -1);
        for (var y = 0; y < inseln.Size; y++)
        for (var x = 0; x < inseln.Size; x++)
        {
            var label = inseln.LabelAt(x, y);
            if (label <= 0 || label > anzahl)
                continue;
            belegt[label]++;
            if (y < kleinerRand[label])
                kleinerRand[label] = y;
            if (y > groesserRand[label])
                groesserRand[label] = y;
        }

        var achsen = new Band[anzahl + 1];
        for (var label = 1; label <= anzahl; label++)
        {
            if (belegt[label] < 500)
                continue;
            var abseits = true;
            foreach (var rand in new[] { kleinerRand[label], groesserRand[label] })
            foreach (var band in baender)
                if (band.HalbeHoehe > 0 && Math.Abs(rand - band.Achse) <= band.HalbeHoehe)
                    abseits = false;
            if (!abseits)
                continue;
            // A single-row island has half height 0 and keeps the shared bands.
            var halbeHoehe = (groesserRand[label] - kleinerRand[label]) / 2.0;
            if (halbeHoehe > 0)
                achsen[label] = new Band(kleinerRand[label] + halbeHoehe, halbeHoehe);
        }

        return achsen;
    }

    /// <summary>
    /// Picks the band with the smallest distance measured in units of its half height, not in
    /// pixels. For bands (200, 50) and (600, 200), row 350 scores 3 against 1.25 and takes the
    /// second band. Bands with half height 0 are skipped, and if all are skipped the first band is
    /// returned. At least one band is required.
    /// </summary>
    private static Band PassendesBand(IReadOnlyList<Band> baender, double y)
    {
        var bester = baender[0];
        var beste = double.MaxValue;
        foreach (var band in baender)
        {
            if (band.HalbeHoehe <= 0)
                continue;
            var abstand = Math.Abs(y - band.Achse) / band.HalbeHoehe;
            if (abstand < beste)
            {
                beste = abstand;
                bester = band;
            }
        }

        return bester;
    }

    /// <summary>
    /// True where a pixel belongs to any island.
    /// </summary>
    private static bool[] Belegtmaske(UvIslandMap karte)
    {
        var r = new bool[karte.Size * karte.Size];
        for (var i = 0; i < r.Length; i++)
            r[i] = karte.Labels[i] > 0;
        return r;
    }

    /// <summary>
    /// Tries candidate axes in half-row steps within clamp(spanne / 4, 6, 60) rows of start. Each
    /// candidate is scored by mirroring the rows within spanne of it: the share of occupied pixels
    /// that are also occupied at their mirrored position. Spanne 100 gives ±25 rows, or 101
    /// candidates. The earliest best candidate wins ties, and start is kept when no candidate finds
    /// any occupied pixel.
    /// </summary>
    private static double BesteSpiegelachse(bool[] belegt, int groesse, double start, double spanne)
    {
        var suchraum = Math.Clamp(spanne * 0.25, 6, 60);
        const double schrittmass = 0.5;
        var beste = start;
        var bestePassung = -1.0;
        for (var versatz = start - suchraum; versatz <= start + suchraum; versatz += schrittmass)
        {
            long deckungen = 0;
            long vorhanden = 0;
            var von = Math.Max(0, (int)(versatz - spanne));
            var bis = Math.Min(groesse - 1, (int)(versatz + spanne));
            for (var zeile = von; zeile <= bis; zeile++)
            {
                // The mirror of row r across axis c is 2c − r, rounded. Rows whose mirror falls
                // off the map are skipped.
                var spiegel = (int)Math.Round(2 * versatz - zeile);
                if (spiegel < 0 || spiegel >= groesse)
                    continue;
                var zeilenStart = zeile * groesse;
                var spiegelStart = spiegel * groesse;
                for (var spalte = 0; spalte < groesse; spalte++)
                {
                    var hier = belegt[zeilenStart + spalte];
                    var andere = belegt[spiegelStart + spalte];
                    if (hier && andere)
                        deckungen++;
                    if (hier || andere)
                        vorhanden++;
                }
            }

            if (vorhanden == 0)
                continue;
            var anteil = (double)deckungen / vorhanden;
            if (anteil <= bestePassung)
                continue;
            bestePassung = anteil;
            beste = versatz;
        }

        return beste;
    }

    private static double GewichteterMedian(List<(double Wert, double Gewicht)> werte)
        => GewichtetesQuantil(werte, 0.5);

    /// <summary>
    /// Sorts the caller's list in place by value, then returns the first value whose cumulative
    /// weight reaches the given share of the total. Values 1, 2, 3 with weights 1, 1, 2 and share
    /// 0.5 give target 2, reached at value 2. Every caller passes a non-empty list.
    /// </summary>
    private static double GewichtetesQuantil(List<(double Wert, double Gewicht)> werte, double anteil)
    {
        werte.Sort((a, b) => a.Wert.CompareTo(b.Wert));
        var ziel = werte.Sum(w => w.Gewicht) * anteil;
        var n = 0.0;
        foreach (var (wert, gewicht) in werte)
        {
            n += gewicht;
            if (n >= ziel)
                return wert;
        }

        return werte[^1].Wert;
    }

    /// <summary>
    /// Returns the index of the axis nearest to y in absolute distance; the earlier axis wins ties.
    /// The list must not be empty.
    /// </summary>
    private static int NaechsteAchse(IReadOnlyList<double> achsen, double y, out double achse)
    {
        var index = 0;
        var abstand = Math.Abs(y - achsen[0]);
        for (var i = 1; i < achsen.Count; i++)
        {
            var d = Math.Abs(y - achsen[i]);
            if (d < abstand)
            {
                abstand = d;
                index = i;
            }
        }

        achse = achsen[index];
        return index;
    }

    /// <summary>
    /// One pass over the map collects, for each label from 1 to IslandCount, the centroid, pixel
    /// count, top row and bottom row; index 0 stays unused. Labels outside that range are ignored.
    /// A label with no pixels keeps centroid 0, MinY int.MaxValue and MaxY −1.
    /// </summary>
    private static (double[] MitteX, double[] MitteY, int[] Flaeche, int[] MinY, int[] MaxY) Vermessen(
        UvIslandMap karte)
    {
        var anzahl = karte.IslandCount;
        var x = new double[anzahl + 1];
        var y = new double[anzahl + 1];
        var n = new int[anzahl + 1];
        var kleinerRand = new int[anzahl + 1];
        var groesserRand = new int[anzahl + 1];
        Array.Fill(kleinerRand, int.MaxValue);
        Array.Fill(groesserRand, -1);
        for (var yi = 0; yi < karte.Size; yi++)
        for (var xi = 0; xi < karte.Size; xi++)
        {
            var label = karte.LabelAt(xi, yi);
            if (label <= 0 || label > anzahl)
                continue;
            x[label] += xi;
            y[label] += yi;
            n[label]++;
            if (yi < kleinerRand[label])
                kleinerRand[label] = yi;
            if (yi > groesserRand[label])
                groesserRand[label] = yi;
        }

        for (var i = 1; i <= anzahl; i++)
            if (n[i] > 0)
            {
                x[i] /= n[i];
                y[i] /= n[i];
            }

        return (x, y, n, kleinerRand, groesserRand);
    }
}
