namespace RacePaintShop.Core.Regions;

/// <summary>
/// Auswertung einer Regionskarte — reine Funktion ohne UI, damit zugewiesen und noch zu tun
/// nicht auseinanderlaufen können.
/// </summary>
public static class Kartendeckung
{
    /// <summary>Anteil je Region an allen zugewiesenen Pixeln, größter zuerst.</summary>
    public static IReadOnlyList<Regionsanteil> Anteile(RegionMap karte)
    {
        (long[] zaehler, long zugewiesen) = Histogramm(karte);
        // Only the six predefined regions are listed, largest pixel count first; every share is 0
        // on an empty map.
        return CarRegions.Assignable
            .Select(r => new Regionsanteil(r, zaehler[(byte)r], zugewiesen == 0 ? 0 : (double)zaehler[(byte)r] / zugewiesen))
            .OrderByDescending(a => a.Pixel)
            .ToList();
    }

    /// <summary>Predefined Regions, die kein einziges Pixel auf der Karte haben.</summary>
    public static IReadOnlyList<CarRegion> NichtZugewiesen(RegionMap karte)
    {
        (long[] zaehler, long zugewiesen) = Histogramm(karte);
        if (zugewiesen == 0) return Array.Empty<CarRegion>(); // eine leere Karte meldet sonst alle sechs Seiten als fehlend
        return CarRegions.Assignable.Where(r => zaehler[(byte)r] == 0).ToList();
    }

    private static (long[] Zaehler, long Zugewiesen) Histogramm(RegionMap karte)
    {
        var zaehler = new long[256];
        foreach (byte i in karte.Index) zaehler[i]++;
        long zugewiesen = 0;
        // Index 0 is unassigned; custom regions from 7 up count as assigned, so the six shares can
        // sum to less than 1.
        for (int i = 1; i < zaehler.Length; i++) zugewiesen += zaehler[i];
        return (zaehler, zugewiesen);
    }
}

public sealed record Regionsanteil(CarRegion Region, long Pixel, double Anteil);
