/*
 * Re-targets a project's overlay elements from one template layout to another by rewriting each
 * element's image path, position and scale in place. AdaptOverlays tries up to three rebuild paths
 * in turn: WordArt is re-rendered at the templates' size ratio, AI elements with master variants
 * are clipped to the target panel mask, and fills are rebuilt from the target's masks. Each path
 * writes a new PNG to the generated folder and skips the rest. When a path does not apply or
 * throws, the element falls through to the next one and finally to MapPosition. MapPosition moves
 * the element through the region maps loaded once by TryLoadRegionMap, or proportionally when no
 * region match is found.
 */
using ImageMagick;
using RacePaintShop.Core.Ai;
using RacePaintShop.Core.Regions;

namespace RacePaintShop.Core;

/// <summary>
/// Überträgt die Elemente eines Projekts auf eine Vorlage mit anderem Layout, bei der dieselben
/// Fahrzeugteile an anderen Pixelpositionen liegen.
/// </summary>
public static class DesignTransfer
{
    /// <summary>
    /// Passt die Overlays an die Zielvorlage an: WordArt wird skaliert neu gerastert, KI-Elemente
    /// mit Master-Varianten werden auf die Panelmaske der Zielvorlage zugeschnitten, Füllungen
    /// werden mit den Masken der Zielvorlage neu gerendert; alle übrigen Elemente werden über die
    /// Regionskarten neu positioniert.
    /// </summary>
    public static void AdaptOverlays(LiveryProject target, TemplateManifest sourceManifest,
        TemplateManifest targetManifest, byte[] targetPanelMaskPng, int size = 1024)
    {
        // Thickness is given relative to a 1024 px render and is kept at least 1: thickness 3
        // gives 6 at size 2048 and round(0.75) = 1 at size 256.
        static int ScaleThk(int thickness, int size) => Math.Max(1, (int)Math.Round(thickness * size / 1024.0));
        if (target.Overlays.Count == 0) return;
        RegionMap? srcMap = TryLoadRegionMap(sourceManifest);
        RegionMap? dstMap = TryLoadRegionMap(targetManifest);
        // The smaller of the width and height ratios is used, so content scaled by it fits in both
        // dimensions: a 2048x2048 source and a 4096x2048 target give min(2, 1) = 1. Max(1, …)
        // keeps a zero-sized source from dividing by zero.
        double textScale = Math.Min(
            targetManifest.Width / (double)Math.Max(1, sourceManifest.Width),
            targetManifest.Height / (double)Math.Max(1, sourceManifest.Height));
        string templateName = Path.GetFileName(targetManifest.Directory);
        // One stamp is shared by the whole call, so file names rely on fileIdx to stay distinct.
        // fileIdx is shared by all branches and advances only when a file is written.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        int fileIdx = 0;
        foreach (OverlayElement el in target.Overlays)
        {
            // WordArt: mit dem Größenverhältnis der Vorlagen neu rastern und neu positionieren.
            TextArtSpec? spec = TextArtSpec.FromJson(el.TextSpec);
            if (spec is not null)
            {
                try
                {
                    // Element fields are assigned only after the PNG is written, so a failed
                    // render or write leaves the element unchanged for the next path.
                    TextArtSpec scaled = spec.ScaledCopy(textScale);
                    byte[] png = TextArt.RenderPng(scaled);
                    AppPaths.EnsureCreated();
                    string dest = Path.Combine(AppPaths.Generated, $"textart_{templateName}_{stamp}_{fileIdx:D2}.png");
                    File.WriteAllBytes(dest, png);
                    fileIdx++;
                    el.ImagePath = dest;
                    el.TextSpec = scaled.ToJson();
                    (el.X, el.Y) = MapPosition(el.X, el.Y, sourceManifest, srcMap, targetManifest, dstMap);
                    // The new raster already includes textScale, so the scale is reset to 1 rather
                    // than multiplied.
                    el.Scale = 1.0;
                    continue;
                }
                catch { /* nächstes Verfahren versuchen */ }
            }
            // KI-Element mit Master-Varianten: Varianten auf die Panelmaske der Zielvorlage zuschneiden.
            if (el.MasterVariants.Count > 0 && targetPanelMaskPng is not null)
            {
                try
                {
                    // Finds which variant is currently shown so the same position is picked among
                    // the new files. IndexOf returns -1 when ImagePath is not in the list, and Max
                    // turns that into 0.
                    int keepIndex = el.Variants.Count > 0
                        ? Math.Max(0, el.Variants.IndexOf(el.ImagePath)) : 0;
                    AppPaths.EnsureCreated();
                    var outPaths = new List<string>();
                    foreach (string p in el.MasterVariants)
                    {
                        if (!File.Exists(p)) continue;
                        byte[] clipped = PanelMask.Clip(File.ReadAllBytes(p), targetPanelMaskPng);
                        string dest = Path.Combine(AppPaths.Generated,
                            $"ki_full_{templateName}_{stamp}_{fileIdx:D2}_{(outPaths.Count + 1):D2}.png");
                        File.WriteAllBytes(dest, clipped);
                        outPaths.Add(dest);
                    }
                    if (outPaths.Count > 0)
                    {
                        fileIdx++;
                        // A variant list is kept only when at least two clipped files exist; a
                        // single result is just the image.
                        el.Variants = outPaths.Count > 1 ? outPaths : new List<string>();
                        // Missing master files are skipped, so there may be fewer outputs than
                        // before; the index is clamped to the last one.
                        el.ImagePath = outPaths[Math.Min(keepIndex, outPaths.Count - 1)];
                        el.X = targetManifest.Width / 2.0;
                        el.Y = targetManifest.Height / 2.0;
                        using var m = new MagickImage(el.ImagePath);
                        // The element is centred and scaled so the clipped image spans the full
                        // target width: a 2048 px wide image on a 4096 px template gets scale 2.
                        el.Scale = targetManifest.Width / (double)m.Width;
                        continue;
                    }
                }
                catch { /* nächstes Verfahren versuchen */ }
            }
            // Füllung: mit den Masken der Zielvorlage neu rendern.
            FillSpec? fill = FillSpec.FromJson(el.FillSpec);
            if (fill is not null)
            {
                try
                {
                    // Defaults to the panel mask. The line and region branches replace it, and a
                    // part fill that cannot build a part crop also renders with it.
                    byte[]? grayPng = targetPanelMaskPng;
                    if (fill.IsPart)
                    {
                        var wire = targetManifest.FindFirst(LayerRole.WirePreview);
                        var cover = targetManifest.FindFirst(LayerRole.CoverageMask);
                        // With neither layer present, no part label, or no crop, the part branch
                        // does not continue and falls through to the generic fill render below.
                        if (wire is not null || cover is not null)
                        {
                            UvIslandMap map = CarParts.Detect(
                                wire is null ? null : targetManifest.LayerPath(wire),
                                cover is null ? null : targetManifest.LayerPath(cover), size);
                            // A missing PartX or PartY throws here, and the outer catch sends the
                            // element to MapPosition.
                            int label = CarParts.LabelAtNormalized(map, fill.PartX!.Value, fill.PartY!.Value);
                            // A fixed fallback colour is used when ColorA is not valid hex.
                            RgbColor partColor = RgbColor.TryFromHex(fill.ColorA, out RgbColor pc) ? pc
                                : new RgbColor(0xE1, 0x15, 0x15);
                            (byte[] Png, int X, int Y, int W, int H)? part = label > 0
                                ? CarParts.BuildPartOverlayCropped(map, label, fill.EffectivePartArea,
                                    ScaleThk(fill.LineThickness, size), partColor, size)
                                : null;
                            if (part is not null)
                            {
                                AppPaths.EnsureCreated();
                                string partDest = Path.Combine(AppPaths.Generated,
                                    $"part_{templateName}_{stamp}_{fileIdx:D2}.png");
                                File.WriteAllBytes(partDest, part.Value.Png);
                                fileIdx++;
                                // Converts render-size pixels to template pixels. For a 4096 px
                                // template at size 1024, pk = 4, and a crop with X = 100 and W =
                                // 50 is centred at (100 + 25) × 4 = 500.
                                double pk = targetManifest.Width / (double)size;
                                el.ImagePath = partDest;
                                el.X = (part.Value.X + part.Value.W / 2.0) * pk;
                                el.Y = (part.Value.Y + part.Value.H / 2.0) * pk;
                                el.Scale = pk;
                                continue;
                            }
                        }
                    }
                    else if (fill.IsLines)
                    {
                        // Linienmaske aus Drahtgitter und Abdeckungsmaske der Zielvorlage neu bestimmen.
                        var wire = targetManifest.FindFirst(LayerRole.WirePreview);
                        var cover = targetManifest.FindFirst(LayerRole.CoverageMask);
                        if (wire is not null || cover is not null)
                        {
                            grayPng = WireLines.BuildMaskPng(
                                wire is null ? null : targetManifest.LayerPath(wire),
                                cover is null ? null : targetManifest.LayerPath(cover),
                                fill.LinesInner, fill.LinesOuter,
                                ScaleThk(fill.LineThickness, size), size);
                        }
                    }
                    else if (fill.RegionIndex is byte ri
                        && targetManifest.HasRegionMap)
                    {
                        // The inner catch keeps the panel mask when the region map cannot be read,
                        // so the fill still renders.
                        try
                        {
                            var map = RegionMap.Load(targetManifest.RegionMapPath);
                            grayPng = map.BuildGrayMaskPng(ri, size);
                        }
                        catch { }
                    }
                    byte[] png = fill.BuildPng(grayPng, size);
                    AppPaths.EnsureCreated();
                    string dest = Path.Combine(AppPaths.Generated, $"{fill.Kind}_{templateName}_{stamp}_{fileIdx:D2}.png");
                    File.WriteAllBytes(dest, png);
                    fileIdx++;
                    el.ImagePath = dest;
                    el.X = targetManifest.Width / 2.0;
                    el.Y = targetManifest.Height / 2.0;
                    // The fill is rendered at size pixels, so this scale stretches it to the
                    // template width.
                    el.Scale = targetManifest.Width / (double)size;
                    continue;
                }
                catch { }
            }
            (el.X, el.Y) = MapPosition(el.X, el.Y, sourceManifest, srcMap, targetManifest, dstMap);
            el.Scale *= textScale;
        }
    }

    /// <summary>Regionskarte der Vorlage; null, wenn keine vorhanden oder sie nicht lesbar ist.</summary>
    static RegionMap? TryLoadRegionMap(TemplateManifest manifest)
    {
        try
        {
            return manifest.HasRegionMap ? RegionMap.Load(manifest.RegionMapPath) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Bildet eine Position auf die Zielvorlage ab: gleiche relative Lage innerhalb derselben Region
    /// der Zielvorlage, sonst proportional zur Vorlagengröße.
    /// </summary>
    static (double X, double Y) MapPosition(double x, double y,
        TemplateManifest src, RegionMap? srcMap, TemplateManifest dst, RegionMap? dstMap)
    {
        // Normalises to 0..1 of the source template. Positions outside the canvas are clamped to
        // its edge.
        double u = Math.Clamp(x / Math.Max(1, src.Width), 0, 1);
        double v = Math.Clamp(y / Math.Max(1, src.Height), 0, 1);
        if (srcMap is not null && dstMap is not null)
        {
            // Converts to a cell of the square region map. The clamp keeps u = 1 in range: on a
            // 256-cell map, 256 becomes 255.
            int si = Math.Clamp((int)(u * srcMap.Size), 0, srcMap.Size - 1);
            int sj = Math.Clamp((int)(v * srcMap.Size), 0, srcMap.Size - 1);
            CarRegion region = srcMap.At(si, sj);
            if (region != CarRegion.None)
            {
                var srcBox = srcMap.BoundingBox(new[] { region }, srcMap.Size);
                var dstBox = dstMap.BoundingBox(new[] { region }, dstMap.Size);
                if (srcBox is not null && dstBox is not null)
                {
                    var (sx, sy, sx2, sy2) = srcBox.Value;
                    var (dx, dy, dx2, dy2) = dstBox.Value;
                    // Relative position inside the region's source bounding box, with 0.5 (centre)
                    // for a degenerate box. Example: box x 100..200 with u·Size = 150 gives rx =
                    // 0.5; a target box 40..80 on a 256-cell map then gives u2 = (40 + 20) / 256.
                    double rx = sx2 > sx ? ((u * srcMap.Size) - sx) / (sx2 - sx) : 0.5;
                    double ry = sy2 > sy ? ((v * srcMap.Size) - sy) / (sy2 - sy) : 0.5;
                    double u2 = (dx + Math.Clamp(rx, 0, 1) * (dx2 - dx)) / dstMap.Size;
                    double v2 = (dy + Math.Clamp(ry, 0, 1) * (dy2 - dy)) / dstMap.Size;
                    return (u2 * dst.Width, v2 * dst.Height);
                }
            }
        }
        // Used when either map is missing, the point lies in no region, or the region is absent
        // from either map.
        return (u * dst.Width, v * dst.Height);
    }
}
