/*
 * Assigns each UV island of a car template a region: left or right side, front, hood, roof or
 * rear. The result can be snapped and rendered into a region map. Islands are measured first, and
 * the side pairs from Panelpaare are split into left and right. The axis that separates them
 * decides which direction runs lengthwise. Pair panels outside the lengthwise span of the large
 * pair panels are appended to the middle list. The middle list is then split around its two
 * largest parts. An optional nose mask from a plate or sticker layer can flip which end is the
 * front.
 */
using ImageMagick;

namespace RacePaintShop.Core.Regions;

/// <summary>
/// Schlaegt fuer die einzelnen Blechteile (Zusammenhangskomponenten der UV-
/// Inseln) Regionen vor.
///
///   Seiten rechts/links: die Panelpaare. Wo ihre Mittelpunkte weiter
///   auseinanderliegen, liegt die Querachse.
///   Stossfaenger: Paar-Panels ausserhalb der Laengsspanne der grossen
///   Paar-Panels gehen zurueck an die Mitte.
///   Haube und Dach: die beiden groessten Mittelteile; davor die Front,
///   dahinter das Heck. Wo vorn ist, sagt der Nasenhinweis.
/// </summary>
public static class RegionenVorschlag
{
    /// <summary>Karte mit vorgeschlagenen Regionen ausserhalb der UV-Inseln.</summary>
    public static RegionMap Erzeugen(UvIslandMap karte, int groesse = 1024,
                                     bool[]? nasenhinweis = null,
                                     bool restAnschnappen = true)
    {
        // The per-island assignment is complete before the optional snapping step and the map
        // conversion receive it.
        var proInsel = ProInsel(karte, nasenhinweis);
        if (restAnschnappen)
            Inselregionen.RestAnschnappen(karte, proInsel);
        return Inselregionen.ZuKarte(karte, proInsel, groesse);
    }

    public static CarRegion[] ProInsel(UvIslandMap karte, bool[]? nasenhinweis = null)
    {
        // Indexed directly by island label, so slot 0 is unused. Entries that no step assigns stay
        // at default(CarRegion).
        var proInsel = new CarRegion[karte.IslandCount + 1];
        var teile = Vermessen(karte);
        // No island reached 500 pixels, so every entry keeps its default.
        if (teile.Count == 0)
            return proInsel;

        var (seiteA, seiteB, mitte) = Panelpaare.Seiten(karte);
        // The returned axis orientation is reused by both later steps.
        var laengsIstX = SeitenVergeben(teile, seiteA, seiteB, proInsel);
        // Must run before MitteVergeben, because it appends stray pair panels to mitte.
        StossfaengerZurueckholen(teile, seiteA, seiteB, mitte, proInsel, laengsIstX);
        MitteVergeben(karte, teile, mitte, proInsel, laengsIstX, nasenhinweis);
        return proInsel;
    }

    /// <summary>
    /// Karte mit Auto-Vorschlaegen direkt aus dem Template-Manifest.
    /// </summary>
    public static RegionMap Erzeugen(TemplateManifest manifest, int groesse = 1024)
    {
        // The nose mask is built at the same groesse as the shrunk island map, so one mask cell
        // maps to one map pixel.
        return Erzeugen(Zerlegen(manifest, groesse), groesse,
                        Nasenhinweis(manifest, groesse));
    }

    public static UvIslandMap Zerlegen(TemplateManifest manifest, int groesse = 1024)
    {
        var preview = manifest.FindFirst(LayerRole.WirePreview);
        var uvMap = manifest.FindFirst(LayerRole.CoverageMask);
        // Detection runs at the template width, clamped between groesse and 4096. For example,
        // width 2048 with groesse 1024 gives 2048, and width 512 gives 1024. A groesse above 4096
        // makes Math.Clamp throw.
        var groesseRechnen = Math.Clamp(manifest.Width, groesse, 4096);
        // The cut mask is used only when the manifest declares region cuts and the loaded cuts
        // contain something. It is scaled to the detection resolution.
        var rechenMaske = manifest.HasRegionCuts
            ? RegionCuts.Load(manifest.RegionCutPath) is { Any: true } schnitte
                ? UvIslandMap.MaskeSkalieren(schnitte.Cut, schnitte.Size, groesseRechnen)
                : null
            : null;
        var karte = CarParts.Detect(preview is null ? null : manifest.LayerPath(preview),
                                    uvMap   is null ? null : manifest.LayerPath(uvMap),
                                    groesseRechnen, rechenMaske);
        // Labels are shrunk back to groesse so that all later steps work on one grid size.
        return karte.Verkleinern(groesse);
    }

    /// <summary>
    /// Wo die Nase liegt, laut Nummernschild- oder Aufkleber-Ebene des
    /// Templates: die sichtbar belegten Pixel dieser Ebene.
    /// </summary>
    public static bool[]? Nasenhinweis(TemplateManifest manifest, int groesse)
    {
        // Number plates are tried before stickers. The first layer with enough covered pixels
        // wins.
        foreach (var rolle in new[] { LayerRole.NumberPlates, LayerRole.CarStickers })
        {
            var layer = manifest.FindFirst(rolle);
            if (layer is null) continue;
            var path = manifest.LayerPath(layer);
            if (!File.Exists(path)) continue;
            try
            {
                using var img = new MagickImage(path);
                // Aspect ratio is ignored so the mask is exactly groesse by groesse, which
                // NaseLiegtHinten indexes as a square.
                img.Resize(new MagickGeometry((uint)groesse, (uint)groesse)
                           { IgnoreAspectRatio = true });
                // Adding an alpha channel guarantees the "A" channel exists; an image without
                // alpha then reads as fully opaque.
                if (!img.HasAlpha) img.Alpha(AlphaOption.Set);
                var p = img.GetPixels().ToByteArray("A");
                if (p is null) continue;
                var maske = new bool[groesse * groesse];
                int belegt = 0;
                // A pixel counts as covered when its alpha byte exceeds 60 of 255. The loop stops
                // at the shorter of the two lengths.
                for (int i = 0; i < maske.Length && i < p.Length; i++)
                    if (p[i] > 60) { maske[i] = true; belegt++; }
                // At most 100 covered pixels is treated as no hint, and the next role is tried.
                // Any exception while reading the image also skips to the next role.
                if (belegt > 100) return maske;
            }
            catch { }
        }
        return null;
    }

    // --------------------------------------------------------------- Paare

    private static bool SeitenVergeben(IReadOnlyDictionary<int, Teil> teile,
        HashSet<int> seiteA, HashSet<int> seiteB, CarRegion[] proInsel)
    {
        // With one side empty, no sides are assigned and the lengthwise axis defaults to X.
        if (seiteA.Count == 0 || seiteB.Count == 0) return true;

        double Mitte(HashSet<int> gruppe, Func<Teil, double> wert)
        {
            // Only labels that survived measurement are averaged; an empty group yields 0.
            var werte = gruppe.Where(teile.ContainsKey).Select(l => wert(teile[l])).ToList();
            return werte.Count == 0 ? 0 : werte.Average();
        }

        // Die beiden Seiten liegen quer zur Laengsachse auseinander: wo ihre
        // Mittelpunkte weiter auseinanderliegen, ist die Querachse.
        var dy = Math.Abs(Mitte(seiteA, t => t.MitteY) - Mitte(seiteB, t => t.MitteY));
        var dx = Math.Abs(Mitte(seiteA, t => t.MitteX) - Mitte(seiteB, t => t.MitteX));
        // Example: side centroids at y=200 and y=800 with nearly equal x give dy=600 ≥ dx, so
        // lengthwise is X. A tie also picks X.
        var laengsIstX = dy >= dx;
        // When lengthwise is X, seiteA becomes Right if its mean Y is smaller. Otherwise seiteA
        // becomes Right if its mean X is larger. seiteB always gets the opposite side.
        var aLinks = laengsIstX ? Mitte(seiteA, t => t.MitteY) < Mitte(seiteB, t => t.MitteY)
                                : Mitte(seiteA, t => t.MitteX) > Mitte(seiteB, t => t.MitteX);

        foreach (var l in seiteA)
            if (l < proInsel.Length) proInsel[l] = aLinks ? CarRegion.Right : CarRegion.Left;
        foreach (var l in seiteB)
            if (l < proInsel.Length) proInsel[l] = aLinks ? CarRegion.Left : CarRegion.Right;
        return laengsIstX;
    }

    private static void StossfaengerZurueckholen(IReadOnlyDictionary<int, Teil> teile,
        HashSet<int> seiteA, HashSet<int> seiteB, List<int> mitte,
        CarRegion[] proInsel, bool laengsIstX)
    {
        var paare = seiteA.Concat(seiteB)
                          .Where(teile.ContainsKey)
                          .Select(l => teile[l])
                          .ToList();
        if (paare.Count == 0) return;
        // Large pair panels have at least half the biggest area. With a biggest area of 40000, the
        // cutoff is 20000.
        var groesste = paare.Max(t => t.Flaeche);
        var grosse = paare.Where(t => t.Flaeche >= 0.5 * groesste).ToList();
        var vorn = grosse.Min(t => laengsIstX ? t.X0 : t.Y0);
        var hinten = grosse.Max(t => laengsIstX ? t.X1 : t.Y1);

        foreach (var t in paare)
        {
            // A panel counts as inside if its extent overlaps the span [vorn, hinten] at all. Only
            // panels entirely before or behind it are reset to None and moved to the middle.
            var liegtInMitte = (laengsIstX ? t.X1 : t.Y1) >= vorn
                            && (laengsIstX ? t.X0 : t.Y0) <= hinten;
            if (!liegtInMitte && t.Label < proInsel.Length)
            {
                proInsel[t.Label] = CarRegion.None;
                mitte.Add(t.Label);
            }
        }
    }

    // -------------------------------------------------------------- Mitte

    private static void MitteVergeben(UvIslandMap karte, IReadOnlyDictionary<int, Teil> teile,
        List<int> mitte, CarRegion[] proInsel, bool laengsIstX, bool[]? nasenhinweis)
    {
        var diese = mitte.Where(teile.ContainsKey).Select(l => teile[l]).ToList();
        if (diese.Count == 0) return;

        double Vorn(Teil t) => laengsIstX ? t.MitteX : t.MitteY;
        double VonVorn0(Teil t) => laengsIstX ? t.X0 : t.Y0;
        double VonVorn1(Teil t) => laengsIstX ? t.X1 : t.Y1;

        var vorn = diese.Min(VonVorn0);
        var hinten = diese.Max(VonVorn1);
        // The span is kept at least 1, because NaseLiegtHinten divides by it.
        var umgekehrt = NaseLiegtHinten(karte, mitte, laengsIstX, (int)vorn,
                                        (int)Math.Max(1, hinten - vorn), nasenhinweis);

        // Negating positions when reversed keeps the front at the smallest Pos. The edges swap, so
        // PosVorn0 takes the negated far edge.
        double Pos(Teil t) => umgekehrt ? -Vorn(t) : Vorn(t);
        double PosVorn0(Teil t) => umgekehrt ? -VonVorn1(t) : VonVorn0(t);
        double PosVorn1(Teil t) => umgekehrt ? -VonVorn0(t) : VonVorn1(t);

        // Motorhaube und Dach: die beiden groessten Mittelteile, von vorn nach
        // hinten geordnet.
        var zentral = diese.OrderByDescending(t => t.Flaeche)
                           .Take(2).OrderBy(Pos).ToList();
        // Hood is the frontmost of the two largest middle parts. With only one part, hood and roof
        // are the same part.
        var haube = zentral[0];
        var dach = zentral.Count > 1 ? zentral[1] : zentral[0];

        foreach (var t in diese)
        {
            if (t.Label >= proInsel.Length) continue;
            double p = Pos(t);
            // Parts ahead of the hood centre are Front when ahead of the hood's front edge,
            // otherwise Hood. Parts behind the roof centre are Rear when past its back edge,
            // otherwise Roof. Parts in between take the nearer centre, with ties going to Hood.
            // Example: hood at 300, roof at 600 and a part at 450 gives 150 ≤ 150, so Hood.
            if (p < Pos(haube))
                proInsel[t.Label] = p < PosVorn0(haube) ? CarRegion.Front : CarRegion.Hood;
            else if (p > Pos(dach))
                proInsel[t.Label] = p > PosVorn1(dach) ? CarRegion.Rear : CarRegion.Roof;
            else
                proInsel[t.Label] = (p - Pos(haube) <= Pos(dach) - p)
                                    ? CarRegion.Hood : CarRegion.Roof;
        }
    }

    /// <summary>
    /// Liegt der Nasenhinweis auf den Mittelteilen ueberwiegend in der hinteren
    /// Haelfte ihrer Laengsspanne, zeigt die Nase nach hinten.
    /// </summary>
    private static bool NaseLiegtHinten(UvIslandMap karte, List<int> mitte,
        bool laengsIstX, int vorn, int spanne, bool[]? nasenhinweis)
    {
        // Without a hint, the front is assumed to lie at the low coordinate end.
        if (nasenhinweis is null) return false;
        var mitteLabels = new bool[karte.IslandCount + 1];
        foreach (var l in mitte)
            if (l < mitteLabels.Length) mitteLabels[l] = true;

        double sumMitte = 0;
        long anzahl = 0;
        // Converts mask cells to map pixels, treating the mask as square. A map of Size 1024 with
        // a 1024×1024 mask gives a step of 1.
        var schritt = (double)karte.Size / Math.Sqrt(nasenhinweis.Length);
        var m = (int)Math.Sqrt(nasenhinweis.Length);
        for (int gy = 0; gy < m; gy++)
            for (int gx = 0; gx < m; gx++)
            {
                if (!nasenhinweis[gy * m + gx]) continue;
                var l = karte.LabelAt((int)(gx * schritt), (int)(gy * schritt));
                // Only covered cells that land on middle islands count, which ignores plates on
                // side panels.
                if (l <= 0 || l >= mitteLabels.Length || !mitteLabels[l]) continue;
                sumMitte += laengsIstX ? gx * schritt : gy * schritt;
                anzahl++;
            }
        // Fewer than 50 matching cells is too weak to flip the direction.
        if (anzahl < 50) return false;
        // Normalises the mean hint position to the middle span. Example: vorn 100, span 800 and
        // mean 600 give 0.625, so the nose lies at the back.
        return ((sumMitte / anzahl) - vorn) / spanne > 0.5;
    }

    // ------------------------------------------------------------- Panels

    private sealed record Teil(int Label, int Flaeche, double MitteX, double MitteY,
                               int X0, int X1, int Y0, int Y1);

    /// <summary>
    /// A single pass over every pixel accumulates area, coordinate sums and bounding box per label.
    /// </summary>
    private static Dictionary<int, Teil> Vermessen(UvIslandMap karte)
    {
        int n = karte.IslandCount;
        var flaeche = new int[n + 1];
        var sx = new double[n + 1];
        var sy = new double[n + 1];
        // Sentinel values let the first pixel of a label set both its minimum and maximum.
        var x0 = new int[n + 1]; Array.Fill(x0, int.MaxValue);
        var x1 = new int[n + 1]; Array.Fill(x1, -1);
        var y0 = new int[n + 1]; Array.Fill(y0, int.MaxValue);
        var y1 = new int[n + 1]; Array.Fill(y1, -1);

        for (int y = 0; y < karte.Size; y++)
            for (int x = 0; x < karte.Size; x++)
            {
                var l = karte.LabelAt(x, y);
                if (l <= 0) continue;
                flaeche[l]++; sx[l] += x; sy[l] += y;
                if (x < x0[l]) x0[l] = x; if (x > x1[l]) x1[l] = x;
                if (y < y0[l]) y0[l] = y; if (y > y1[l]) y1[l] = y;
            }

        var werte = new Dictionary<int, Teil>();
        // Islands under 500 pixels are dropped, so no later step assigns them a region. The
        // centroid is the coordinate sum divided by the area.
        for (int l = 1; l <= n; l++)
            if (flaeche[l] >= 500)
                werte[l] = new Teil(l, flaeche[l], sx[l] / flaeche[l],
                                    sy[l] / flaeche[l], x0[l], x1[l], y0[l], y1[l]);
        return werte;
    }
}
