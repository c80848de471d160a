namespace RacePaintShop.Core.Regions;

/// <summary>
/// Spiegelgleiche Inselpaare: die linke und die rechte Wagenseite liegen im UV als gespiegelte
/// Formen nebeneinander oder übereinander.
/// </summary>
public static class Panelpaare
{
    /// <summary>Mindestdeckung für <see cref="Seiten"/>, wie Aufwicklung sie für die Bänder nimmt.</summary>
    private const double SeitenSchwelle = 0.8;

    private sealed record Insel(int Label, int X0, int Y0, int X1, int Y1, int Flaeche);

    /// <summary>
    /// Jede Insel mit einem Spiegelzwilling zeigt auf ihn, in beide Richtungen. Zwillinge sind Inseln,
    /// deren Masken – eine davon oben-unten oder links-rechts gespiegelt und mittig auf das Rechteck
    /// der anderen gelegt – sich mindestens mit <paramref name="schwelle"/> decken (Schnitt durch
    /// Vereinigung). Die besten Paare zuerst; jede Insel gehört zu höchstens einem Paar.
    /// </summary>
    public static IReadOnlyDictionary<int, int> Finden(UvIslandMap karte, double schwelle)
    {
        var inseln = Vermessen(karte);
        var kandidaten = new List<(double Deckung, int A, int B)>();
        for (int i = 0; i < inseln.Count; i++)
            for (int j = i + 1; j < inseln.Count; j++)
            {
                Insel a = inseln[i], b = inseln[j];
                // Die Deckung kann das Flächenverhältnis nie übersteigen.
                if ((double)Math.Min(a.Flaeche, b.Flaeche) / Math.Max(a.Flaeche, b.Flaeche) < schwelle) continue;
                double d = Math.Max(Deckung(karte, a, b, obenUnten: true), Deckung(karte, a, b, obenUnten: false));
                if (d >= schwelle) kandidaten.Add((d, a.Label, b.Label));
            }

        var paare = new Dictionary<int, int>();
        foreach (var (_, a, b) in kandidaten.OrderByDescending(k => k.Deckung))
        {
            if (paare.ContainsKey(a) || paare.ContainsKey(b)) continue;
            paare[a] = b;
            paare[b] = a;
        }
        return paare;
    }

    /// <summary>
    /// Die Zwillinge jedes Paares auf zwei Seiten verteilt – einheitlich: Seite A liegt bei allen
    /// Paaren oben (bzw. links, wenn die Paare eher nebeneinander liegen) – und alle übrigen
    /// Inseln in der Mitte.
    /// </summary>
    public static (HashSet<int> A, HashSet<int> B, List<int> Mitte) Seiten(UvIslandMap karte)
    {
        var paare = Finden(karte, SeitenSchwelle);
        var inseln = Vermessen(karte).ToDictionary(i => i.Label);
        double MitteX(int l) => (inseln[l].X0 + inseln[l].X1) / 2.0;
        double MitteY(int l) => (inseln[l].Y0 + inseln[l].Y1) / 2.0;

        var je = paare.Where(p => p.Key < p.Value).ToList();
        bool uebereinander = je.Sum(p => Math.Abs(MitteY(p.Key) - MitteY(p.Value)))
                             >= je.Sum(p => Math.Abs(MitteX(p.Key) - MitteX(p.Value)));
        var a = new HashSet<int>();
        var b = new HashSet<int>();
        foreach (var (k, v) in je)
        {
            bool kZuerst = uebereinander ? MitteY(k) <= MitteY(v) : MitteX(k) <= MitteX(v);
            a.Add(kZuerst ? k : v);
            b.Add(kZuerst ? v : k);
        }
        var mitte = inseln.Keys.Where(l => !paare.ContainsKey(l)).OrderBy(l => l).ToList();
        return (a, b, mitte);
    }

    /// <summary>Rechteck und Fläche jeder Insel mit Pixeln.</summary>
    private static List<Insel> Vermessen(UvIslandMap karte)
    {
        int n = karte.IslandCount;
        var x0 = new int[n + 1]; Array.Fill(x0, int.MaxValue);
        var y0 = new int[n + 1]; Array.Fill(y0, int.MaxValue);
        var x1 = new int[n + 1]; Array.Fill(x1, -1);
        var y1 = new int[n + 1]; Array.Fill(y1, -1);
        var flaeche = new int[n + 1];
        for (int y = 0; y < karte.Size; y++)
            for (int x = 0; x < karte.Size; x++)
            {
                int l = karte.LabelAt(x, y);
                if (l <= 0 || l > n) continue;
                flaeche[l]++;
                if (x < x0[l]) x0[l] = x;
                if (x > x1[l]) x1[l] = x;
                if (y < y0[l]) y0[l] = y;
                if (y > y1[l]) y1[l] = y;
            }
        var inseln = new List<Insel>();
        for (int l = 1; l <= n; l++)
            if (flaeche[l] > 0) inseln.Add(new Insel(l, x0[l], y0[l], x1[l], y1[l], flaeche[l]));
        return inseln;
    }

    /// <summary>Schnitt durch Vereinigung von b und der gespiegelten, auf b zentrierten Insel a.</summary>
    private static double Deckung(UvIslandMap karte, Insel a, Insel b, bool obenUnten)
    {
        // Versatz der Rechteckmitten (doppelt, damit halbe Pixel ganzzahlig bleiben).
        int dx2 = (b.X0 + b.X1) - (a.X0 + a.X1);
        int dy2 = (b.Y0 + b.Y1) - (a.Y0 + a.Y1);
        long schnitt = 0;
        for (int y = a.Y0; y <= a.Y1; y++)
            for (int x = a.X0; x <= a.X1; x++)
            {
                if (karte.LabelAt(x, y) != a.Label) continue;
                // Spiegeln im eigenen Rechteck, dann auf b verschieben.
                int mx = obenUnten ? x : a.X0 + a.X1 - x;
                int my = obenUnten ? a.Y0 + a.Y1 - y : y;
                int tx = mx + (int)Math.Round(dx2 / 2.0), ty = my + (int)Math.Round(dy2 / 2.0);
                if (karte.LabelAt(tx, ty) == b.Label) schnitt++;
            }
        long vereint = a.Flaeche + b.Flaeche - schnitt;
        return vereint == 0 ? 0 : (double)schnitt / vereint;
    }
}
