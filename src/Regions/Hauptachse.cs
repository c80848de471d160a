using System.Text.Json;
using ImageMagick;

namespace RacePaintShop.Core.Regions;

/// <summary>
/// Feste Symmetrieachse des Autos im UV. Sie wird einmal bestimmt — grob auf 256 Texeln,
/// dann fein auf 1024 Texeln um die grobe Antwort — und ins Manifest geschrieben. Danach
/// wird sie nur noch gelesen, damit die Spiegelung nicht je Aufruf springt.
/// </summary>
public static class Hauptachse
{
    private const int Grob = 256;
    private const int Fein = 1024;

    public sealed record Befund(double Achse, double Deckung, bool NaseLinks);

    /// <summary>
    /// A stored axis is reused only when axis and nose side are both present; a missing coverage
    /// then reads as 0.
    /// </summary>
    public static Befund Von(TemplateManifest manifest, bool merken = true)
    {
        // Eine schon bekannte Achse bleibt stehen.
        if (manifest.HauptAchse is { } a && manifest.NaseLinks is { } links)
            return new Befund(a, manifest.HauptachsenDeckung ?? 0, links);
        Befund befund = Bestimmen(manifest);
        manifest.HauptAchse = befund.Achse;
        manifest.HauptachsenDeckung = befund.Deckung;
        manifest.NaseLinks = befund.NaseLinks;
        if (merken)
            // Auf nur lesbaren Vorlagen oder voller Platte schlägt das Speichern fehl — das
            // Ergebnis hilft trotzdem, nur das Merken entfällt und wird beim nächsten Mal nachgeholt.
            try { manifest.Save(); } catch { }
        return befund;
    }

    public static Befund Bestimmen(TemplateManifest manifest)
    {
        bool[] grob = Aufwicklung.Lackierbar(manifest, Grob), fein = Aufwicklung.Lackierbar(manifest, Fein);
        // Grob über den mittleren Bereich suchen, dann fein in ±8 Texeln um die grobe Achse.
        double wert = 0, achse = 128;
        // Covers 15% to 85% of the edge (38.4/256 to 217.6/256) in one-texel steps; strict
        // greater-than keeps the first best axis, and 128 stays if every score is 0.
        for (double a = 38.4; a <= 217.6; a += 1.0)
        {
            double d = Deckung(grob, Grob, a);
            if (d > wert) { wert = d; achse = a; }
        }
        // The coarse axis scaled to the fine grid, e.g. 100 becomes 400; then 33 candidates from
        // 392 to 408 in half-texel steps.
        double feineAchse = achse / Grob * Fein, feinerWert = 0, feinBeste = feineAchse;
        for (double a = feineAchse - 8; a <= feineAchse + 8; a += 0.5)
        {
            double d = Deckung(fein, Fein, a);
            if (d > feinerWert) { feinerWert = d; feinBeste = a; }
        }
        // Stored as a fraction of the edge, e.g. 400 / 1024 = 0.390625, so callers scale it to any
        // texture size.
        double reell = feinBeste / Fein;
        return new Befund(reell, feinerWert, NaseLinksBestimmen(manifest, reell));
    }

    /// <summary>
    /// Welcher Abstand von der Achse erreicht die lackierbare Fläche noch. Gerechnet je
    /// lackierbarem Texel als Zeilenabstand zur Achse, davon das 85-Perzentil, mindestens 4;
    /// ohne lackierbare Fläche die halbe Kantenlänge.
    /// </summary>
    public static double Reichweite(TemplateManifest manifest, double achseAnteil, int groesse)
    {
        bool[] lackierbar = Aufwicklung.Lackierbar(manifest, groesse);
        double achse = achseAnteil * groesse;
        var abstaende = new List<int>();
        for (int zeile = 0; zeile < groesse; zeile++)
        {
            int abstand = (int)Math.Abs(zeile - achse);
            for (int spalte = 0; spalte < groesse; spalte++)
                if (lackierbar[zeile * groesse + spalte]) abstaende.Add(abstand);
        }
        if (abstaende.Count == 0) return groesse / 2.0;
        abstaende.Sort();
        // 85th percentile by index, e.g. 101 distances give index 85; the result never drops below
        // 4.
        return Math.Max(4, abstaende[(int)((abstaende.Count - 1) * 0.85)]);
    }

    private static double Deckung(bool[] belegt, int kante, double achse)
    {
        long gleich = 0, vereint = 0;
        for (int zeile = 0; zeile < kante; zeile++)
        {
            // The axis runs along the rows: row r mirrors to 2·axis − r, so with axis 100.5 row 90
            // pairs with row 111.
            int gespiegelt = (int)Math.Round(2 * achse - zeile);
            bool spiegelImRaster = gespiegelt >= 0 && gespiegelt < kante;
            for (int spalte = 0; spalte < kante; spalte++)
            {
                bool a = belegt[zeile * kante + spalte];
                // Mirror rows outside the grid count as empty, so they add to the union but never
                // to the overlap, which lowers the score for axes near an edge.
                bool b = spiegelImRaster && belegt[gespiegelt * kante + spalte];
                if (a && b) gleich++;
                if (a || b) vereint++;
            }
        }
        // Overlap divided by union of the mask and its mirror image, from 0 to 1; 0 when nothing
        // is paintable.
        return vereint == 0 ? 0 : (double)gleich / vereint;
    }

    /// <summary>
    /// Steht die Nase links? Entscheidend sind die Aufkleberflecken ohne gespiegeltes
    /// Gegenstück: der einsame Fleck, der der Achse am nächsten liegt, zeigt die Seite.
    /// </summary>
    private static bool NaseLinksBestimmen(TemplateManifest manifest, double achse)
    {
        List<(double X, double Y, long Groesse)> flecken = Aufkleberflecken(manifest);
        if (flecken.Count == 0) return true;
        var gepaart = new HashSet<int>();
        for (int a = 0; a < flecken.Count; a++)
            for (int b = a + 1; b < flecken.Count; b++)
                if (Math.Abs(flecken[a].X - flecken[b].X) <= 0.06 && Math.Abs(flecken[a].Y + flecken[b].Y - 2 * achse) <= 0.05)
                {
                    gepaart.Add(a);
                    gepaart.Add(b);
                }
        var allein = Enumerable.Range(0, flecken.Count).Where(i => !gepaart.Contains(i)).ToList();
        if (allein.Count == 0) return true; // alle Flecken haben ein Gegenstück — die Spiegelung verrät nichts
        int stirn = allein.OrderBy(i => Math.Abs(flecken[i].Y - achse)).First();
        // The nose counts as left when that lone patch lies in the left half of the texture.
        return flecken[stirn].X < 0.5;
    }

    /// <summary>Die Flecken des ersten Aufkleberbandes, das die Vorlage bringt.</summary>
    private static List<(double X, double Y, long Groesse)> Aufkleberflecken(TemplateManifest manifest)
    {
        foreach (LayerRole rolle in new[] { LayerRole.NumberPlates, LayerRole.CarStickers, LayerRole.Markings })
        {
            TemplateLayer? ebene = manifest.FindFirst(rolle);
            string pfad = ebene is null ? "" : manifest.LayerPath(ebene);
            if (File.Exists(pfad))
                try
                {
                    List<(double X, double Y, long Groesse)> gefunden = Flecken(pfad);
                    if (gefunden.Count > 0) return gefunden;
                }
                catch { /* die Probe ist freiwillig */ }
        }
        return new();
    }

    /// <summary>
    /// Zusammenhängende Flecken im Alphakanal auf 512×512, ab 30 Pixeln Größe; die zehn größten
    /// mit Schwerpunkt als Anteil der Kante.
    /// </summary>
    private static List<(double X, double Y, long Groesse)> Flecken(string pfad)
    {
        var flecken = new List<(double X, double Y, long Groesse)>();
        using MagickImage bild = new(pfad);
        bild.Resize(new MagickGeometry(512, 512) { IgnoreAspectRatio = true });
        if (!bild.HasAlpha) bild.Alpha(AlphaOption.Set);
        byte[]? alpha = bild.GetPixels().ToByteArray("A");
        if (alpha is null) return flecken;
        var belegt = new bool[512 * 512];
        for (int i = 0; i < belegt.Length && i < alpha.Length; i++) belegt[i] = alpha[i] > 60;
        var besucht = new bool[belegt.Length];
        var stack = new Stack<int>();
        for (int start = 0; start < belegt.Length; start++)
        {
            if (!belegt[start] || besucht[start]) continue;
            // Pixels are marked on push, so none enters the stack twice; the explicit stack avoids
            // deep recursion on large patches.
            stack.Push(start); besucht[start] = true;
            long groesse = 0; double summeX = 0, summeY = 0;
            while (stack.Count > 0)
            {
                int mitte = stack.Pop(); groesse++;
                int x = mitte % 512, y = mitte / 512;
                summeX += x; summeY += y;
                foreach ((int dx, int dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    int nx = x + dx, ny = y + dy;
                    if (nx < 0 || ny < 0 || nx >= 512 || ny >= 512) continue;
                    int j = ny * 512 + nx;
                    if (belegt[j] && !besucht[j]) { besucht[j] = true; stack.Push(j); }
                }
            }
            // Patches under 30 pixels are dropped before the ten largest are taken.
            if (groesse < 30) continue;
            flecken.Add((summeX / groesse / 512, summeY / groesse / 512, groesse));
        }
        return flecken.OrderByDescending(f => f.Groesse).Take(10).ToList();
    }
}
