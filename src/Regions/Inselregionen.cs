namespace RacePaintShop.Core.Regions;

/// <summary>
/// Regionen von der UV-Seite aus: die Inseln sind die natürliche Einheit, also wird die
/// Kennzeichnung auf der Insel gespeichert und auf der Karte aufgebrannt statt umgekehrt.
/// </summary>
public static class Inselregionen
{
    /// <summary>Jedes Kartenpixel bekommt die Region der Insel, auf der es liegt.</summary>
    public static RegionMap ZuKarte(UvIslandMap inseln, IReadOnlyList<CarRegion> proInsel, int groesse = 1024)
    {
        var karte = new RegionMap(groesse);
        // Step from map pixel to island-map pixel, e.g. an island map of 2048 and a map of 1024
        // give a step of 2.
        double skala = (double)inseln.Size / groesse;
        for (int y = 0; y < groesse; y++)
            for (int x = 0; x < groesse; x++)
            {
                int inselNr = inseln.LabelAt((int)(x * skala), (int)(y * skala));
                // Label 0 lies off every island; labels beyond the list stay unassigned.
                if (inselNr > 0 && inselNr < proInsel.Count) karte.Index[y * groesse + x] = (byte)proInsel[inselNr];
            }
        return karte;
    }

    /// <summary>Aus einer (neu aufbereiteten) Karte je Insel die Mehrheitsregion zurückgewinnen.</summary>
    public static CarRegion[] AusKarte(UvIslandMap inseln, RegionMap karte)
    {
        // One column per possible byte value of the map; row 0 stays unused.
        var stimmen = new int[inseln.IslandCount + 1, 256];
        double skala = (double)inseln.Size / karte.Size;
        for (int y = 0; y < karte.Size; y++)
            for (int x = 0; x < karte.Size; x++)
            {
                int inselNr = inseln.LabelAt((int)(x * skala), (int)(y * skala));
                if (inselNr > 0 && inselNr <= inseln.IslandCount) stimmen[inselNr, karte.Index[y * karte.Size + x]]++;
            }
        var ergebnis = new CarRegion[inseln.IslandCount + 1];
        for (int i = 1; i <= inseln.IslandCount; i++)
        {
            int beste = 0, zahl = 0;
            // Starting at 1 means unassigned pixels never win; an island without assigned pixels
            // gets None, and ties keep the lower region.
            for (int r = 1; r < 256; r++) if (stimmen[i, r] > zahl) { zahl = stimmen[i, r]; beste = r; }
            ergebnis[i] = (CarRegion)beste;
        }
        return ergebnis;
    }

    /// <summary>
    /// Unzugewiesene Inseln bekommen die Region der zugewiesenen Insel, deren Schwerpunkt ihrem
    /// am nächsten liegt. Gibt die Zahl der so zugeschlagenen Inseln zurück; ohne zugewiesene
    /// Inseln bleibt alles, wie es ist.
    /// </summary>
    public static int RestAnschnappen(UvIslandMap inseln, CarRegion[] proInsel)
    {
        (double[] schwerX, double[] schwerY, int[] groesse) = Schwerpunkte(inseln);
        var zugewiesen = new List<int>();
        var lose = new List<int>();
        for (int i = 1; i <= inseln.IslandCount && i < proInsel.Length; i++)
        {
            // Islands with no pixels are skipped and keep their entry.
            if (groesse[i] == 0) continue;
            if (proInsel[i] == CarRegion.None) lose.Add(i);
            else zugewiesen.Add(i);
        }
        if (zugewiesen.Count == 0) return 0;
        foreach (int los in lose)
        {
            int beste = zugewiesen[0];
            double besteAbstand = double.MaxValue;
            foreach (int ziel in zugewiesen)
            {
                double dx = schwerX[los] - schwerX[ziel], dy = schwerY[los] - schwerY[ziel];
                double abstand = dx * dx + dy * dy;
                // Squared distance is enough for comparing; ties keep the earlier island.
                if (abstand < besteAbstand) { besteAbstand = abstand; beste = ziel; }
            }
            // Only islands assigned from the start serve as targets, so a filled-in island never
            // passes its region on to another.
            proInsel[los] = proInsel[beste];
        }
        return lose.Count;
    }

    /// <summary>
    /// Spiegelt links und rechts in der Zuordnung. Nur die beiden Seiten tauschen; alle anderen
    /// Regionen bleiben, wo sie sind.
    /// </summary>
    public static void SeitenTauschen(CarRegion[] proInsel)
    {
        for (int i = 0; i < proInsel.Length; i++)
            proInsel[i] = proInsel[i] switch
            {
                CarRegion.Left => CarRegion.Right,
                CarRegion.Right => CarRegion.Left,
                var sonst => sonst,
            };
    }

    /// <summary>Anteil jeder Region an der Inselfläche (Index 1..6), als Bruchteil von 1.</summary>
    public static double[] Anteile(UvIslandMap inseln, IReadOnlyList<CarRegion> proInsel)
    {
        var (_, _, groesse) = Schwerpunkte(inseln);
        // Index 0 and regions above 6 count toward the total but get no share, so the six shares
        // can sum to less than 1.
        var anteile = new double[7];
        long gesamt = 0;
        for (int i = 1; i <= inseln.IslandCount && i < proInsel.Count; i++)
        {
            gesamt += groesse[i];
            int region = (int)proInsel[i];
            if (region is > 0 and < 7) anteile[region] += groesse[i];
        }
        if (gesamt == 0) return anteile;
        for (int r = 0; r < anteile.Length; r++) anteile[r] /= gesamt;
        return anteile;
    }

    private static (double[] X, double[] Y, int[] Groesse) Schwerpunkte(UvIslandMap inseln)
    {
        int n = inseln.IslandCount;
        var x = new double[n + 1]; var y = new double[n + 1]; var groesse = new int[n + 1];
        for (int r = 0; r < inseln.Size; r++)
            for (int c = 0; c < inseln.Size; c++)
            {
                int i = inseln.LabelAt(c, r);
                if (i <= 0 || i > n) continue;
                x[i] += c; y[i] += r; groesse[i]++;
            }
        for (int i = 1; i <= n; i++)
            if (groesse[i] > 0) { x[i] /= groesse[i]; y[i] /= groesse[i]; }
        return (x, y, groesse);
    }
}
