/*
 * Renders a Bauplan into a BGRA RasterImage one pixel at a time. Each pixel starts from the base
 * colour, optionally blended lengthwise towards a second base colour. Every stripe is then blended
 * over it in list order, weighted by its coverage, so later stripes cover earlier ones. Deckung
 * supplies that coverage with soft edges on both axes.
 */
using System;
using System.Linq;

namespace RacePaintShop.Core.Design;

/// <summary>
/// Malt einen Bauplan zu einem flachen UV-Bild – ganz ohne Grafikpaket.
/// </summary>
public static class BauplanMaler
{
    // Kantenweiche als Anteil der Bildmaße – harte Kanten würden unsauber wirken.
    private const double Kantenweiche = 0.004;

    public static RasterImage Malen(Bauplan plan, Palette palette, int breite = 2048, int hoehe = 512)
    {
        var bild = new RasterImage(breite, hoehe);
        var px = bild.Pixels;

        var grund = RgbColor.FromHex(palette.Grund);
        var grund2 = plan.GrundVerlauf ? RgbColor.FromHex(palette.Grund2) : grund;
        var farben = plan.Streifen.Select(s => RgbColor.FromHex(palette[s.Farbe])).ToArray();

        for (var zeile = 0; zeile < hoehe; zeile++)
        {
            // v and u are pixel centres scaled to 0..1. With hoehe 512, row 0 gives v = 0.5/512.
            var v = (zeile + 0.5) / hoehe;
            for (var spalte = 0; spalte < breite; spalte++)
            {
                var u = (spalte + 0.5) / breite;

                // Grundfarbe, optional mit Verlauf entlang der Länge
                var r = Mischen(grund.R, grund2.R, u);
                var g = Mischen(grund.G, grund2.G, u);
                var b = Mischen(grund.B, grund2.B, u);

                for (var i = 0; i < plan.Streifen.Count; i++)
                {
                    var s = plan.Streifen[i];
                    // A stripe is skipped outright outside its lengthwise range, so its lengthwise
                    // coverage ramps only on the inner half of the soft edge and is 0.5 exactly at
                    // LaengsVon and LaengsBis.
                    if (u < s.LaengsVon || u > s.LaengsBis)
                        continue;

                    // Das quer-Intervall wandert mit der Position entlang der Laenge
                    // – damit bekommt der Chevron seine V-Form
                    var rUeberLaenge = s.LaengsBis > s.LaengsVon
                        ? (u - s.LaengsVon) / (s.LaengsBis - s.LaengsVon)
                        : 0;
                    // A null rear edge keeps the front value, and a stripe with no lengthwise
                    // extent uses the front values throughout.
                    var querVon = s.Von + ((s.VonHinten ?? s.Von) - s.Von) * rUeberLaenge;
                    var querBis = s.Bis + ((s.BisHinten ?? s.Bis) - s.Bis) * rUeberLaenge;

                    var querDeckung = Deckung(v, querVon, querBis);
                    var laengsDeckung = Deckung(u, s.LaengsVon, s.LaengsBis);
                    var deckung = querDeckung * laengsDeckung;
                    if (deckung <= 0)
                        continue;

                    var f = farben[i];
                    // Coverage lies in 0..1, so the blended value stays within the byte range.
                    r = (byte)(r + (f.R - r) * deckung);
                    g = (byte)(g + (f.G - g) * deckung);
                    b = (byte)(b + (f.B - b) * deckung);
                }

                var idx = (zeile * breite + spalte) * 4;    // BGRA
                px[idx] = b;
                px[idx + 1] = g;
                px[idx + 2] = r;
                px[idx + 3] = 255;
            }
        }

        return bild;
    }

    private static byte Mischen(byte a, byte b, double t) =>
        (byte)(a + (b - a) * Math.Clamp(t, 0, 1));

    /// <summary>
    /// Deckung einer Kante mit weichem Verlauf – 1 innen, 0 ausserhalb,
    /// linear am Übergang.
    /// </summary>
    private static double Deckung(double wert, double von, double bis)
    {
        if (bis <= von)
            return 0;

        // The soft zone extends 0.004 on each side of an edge, 0.008 across in total: about 4
        // pixels at height 512 and 16 at width 2048.
        if (wert < von - Kantenweiche || wert > bis + Kantenweiche)
            return 0;

        var nachRechts = Math.Clamp((wert - (von - Kantenweiche)) / (2 * Kantenweiche), 0, 1);
        var nachLinks = Math.Clamp((bis + Kantenweiche - wert) / (2 * Kantenweiche), 0, 1);
        // Taking the smaller ramp gives 0.5 at wert = von. A band narrower than the soft zone
        // never reaches full coverage.
        return Math.Min(nachRechts, nachLinks);
    }
}
