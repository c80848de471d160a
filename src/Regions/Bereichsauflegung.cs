namespace RacePaintShop.Core.Regions;

/// <summary>
/// Legt Bilder entlang der Mittellinie eines Bereichs auf seine Texel: längs der Linie die
/// Bildbreite, quer dazu die Bildhöhe – gemessen wie bei <see cref="KiBand.Stauchung"/>.
/// </summary>
public static class Bereichsauflegung
{
    /// <summary>Die lackierbaren Texel (Raster <paramref name="groesse"/>) auf den Inseln unter den Punkten des Bereichs.</summary>
    public static bool[] Maske(Bereich bereich, UvIslandMap inseln, bool[] lackierbar, int groesse)
    {
        var gewaehlt = new HashSet<int>();
        foreach (Punkt p in bereich.Punkte)
        {
            int l = CarParts.LabelAtNormalized(inseln, p.X, p.Y);
            if (l > 0) gewaehlt.Add(l);
        }
        var maske = new bool[groesse * groesse];
        if (gewaehlt.Count == 0) return maske;
        double skala = (double)inseln.Size / groesse;
        for (int y = 0; y < groesse; y++)
            for (int x = 0; x < groesse; x++)
            {
                int i = y * groesse + x;
                maske[i] = i < lackierbar.Length && lackierbar[i]
                    && gewaehlt.Contains(inseln.LabelAt((int)(x * skala), (int)(y * skala)));
            }
        return maske;
    }

    /// <summary>Je Bereich mit Mittellinie und Bild eine eigene Ebene: Index des Bereichs und Bild.</summary>
    public static IReadOnlyList<(int Index, RasterImage Bild)> AuflegenEinzeln(Func<int, Bereichsauftrag> auftrag,
        Bereichsatz bereiche, UvIslandMap inseln, bool[] lackierbar, int groesse)
    {
        var ebenen = new List<(int, RasterImage)>();
        for (int i = 0; i < bereiche.Bereiche.Count; i++)
        {
            Bereich bereich = bereiche.Bereiche[i];
            Bereichsauftrag a = auftrag(i);
            if (!bereich.HatMitte || a.Bild is null) continue;
            var ebene = new RasterImage(groesse, groesse);
            Legen(ebene, a.Bild, bereich, Maske(bereich, inseln, lackierbar, groesse), a.Versatz);
            ebenen.Add((i, ebene));
        }
        return ebenen;
    }

    /// <summary>Dieselbe Ansicht in jeden Bereich gelegt, als ein Bild; spätere Bereiche liegen oben.</summary>
    public static RasterImage Auflegen(RasterImage ansicht, Bereichsatz bereiche, UvIslandMap inseln,
        bool[] vorhanden, int groesse)
    {
        var ergebnis = new RasterImage(groesse, groesse);
        foreach ((_, RasterImage ebene) in AuflegenEinzeln(_ => new Bereichsauftrag(ansicht, Laengsart.Ganz, 0),
                     bereiche, inseln, vorhanden, groesse))
            ergebnis.BlendOver(ebene);
        return ergebnis;
    }

    /// <summary>Legt das Bild über die ganze Länge der Maske entlang der Mittellinie, um <paramref name="versatz"/> verschoben.</summary>
    private static void Legen(RasterImage ziel, RasterImage bild, Bereich bereich, bool[] maske, double versatz)
    {
        int groesse = ziel.Width;
        double mx = bereich.MitteVon.X * groesse, my = bereich.MitteVon.Y * groesse;
        double vx = bereich.MitteBis.X * groesse - mx, vy = bereich.MitteBis.Y * groesse - my;
        double laenge = Math.Sqrt(vx * vx + vy * vy);
        if (laenge <= 0) return;
        vx /= laenge; vy /= laenge;

        // Ausdehnung längs und quer wie in KiBand.Stauchung; die Mittellinie liegt immer in der Breite.
        double lMin = double.MaxValue, lMax = double.MinValue, qMin = 0, qMax = 0;
        for (int i = 0; i < maske.Length; i++)
        {
            if (!maske[i]) continue;
            double px = i % groesse + 0.5 - mx, py = i / groesse + 0.5 - my;
            double l = px * vx + py * vy, q = -px * vy + py * vx;
            lMin = Math.Min(lMin, l); lMax = Math.Max(lMax, l);
            qMin = Math.Min(qMin, q); qMax = Math.Max(qMax, q);
        }
        double laengs = lMax - lMin, quer = qMax - qMin;
        if (laengs <= 0 || quer <= 0) return;

        for (int i = 0; i < maske.Length; i++)
        {
            if (!maske[i]) continue;
            double px = i % groesse + 0.5 - mx, py = i / groesse + 0.5 - my;
            double u = ((px * vx + py * vy) - lMin) / laengs - versatz;
            double v = ((-px * vy + py * vx) - qMin) / quer;
            // Was der Versatz aus dem Bild schiebt, bleibt frei.
            if (u < 0 || u >= 1) continue;
            int sx = Math.Min(bild.Width - 1, (int)(u * bild.Width));
            int sy = Math.Min(bild.Height - 1, (int)(v * bild.Height));
            Array.Copy(bild.Pixels, (sy * bild.Width + sx) * 4, ziel.Pixels, i * 4, 4);
        }
    }
}
