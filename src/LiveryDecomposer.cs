/*
 * Splits a finished livery image into separately saved graphic elements plus a small base-color
 * palette. DecomposeAsync sends a stretched 2048×2048 PNG copy to the vision analyzer. It then
 * reopens the file at a working size and crops a padded window around each detected box. Each
 * window is tightened to its found content, a uniform background is cleared, and the element is
 * written as a PNG with its center scaled into template pixels. ExtractBaseColors quantizes the
 * image, limited to template panel pixels when TryPaintableMask yields a usable mask.
 */
using ImageMagick;
using RacePaintShop.Core.Ai;

namespace RacePaintShop.Core;

/// <summary>
/// Zerlegt ein fertiges Livery-Bild (z. B. aus iRacing TeamDB): die KI
/// findet einzelne Sponsoren-/Streifengrafiken, jede wird — einzeln
/// gepadded — isoliert gepixelt und als Overlay importiert;
/// die Base-Farben werden aus dem Bild geholt.
/// </summary>
public sealed class LiveryDecomposer
{
    private readonly RacePaintShop.Core.Ai.IVisionAnalyzer _analyzer;
    public LiveryDecomposer(RacePaintShop.Core.Ai.IVisionAnalyzer analyzer) => _analyzer = analyzer;

    /// <summary>Arbeitsbildgröße für die Ausschnitte.</summary>
    private const int WorkMax = 2048;

    /// <summary>Bildgröße für die Erkennung.</summary>
    private const int AnalyzeSize = 2048;

    /// <summary>
    /// Analyzer box coordinates are used as fractions of the image side and multiplied by the
    /// working size. Elements whose window degenerates are dropped.
    /// </summary>
    public async Task<DecompositionResult> DecomposeAsync(
        string liveryPath, int templateSize, int baseColorCount = 4, CancellationToken ct = default,
        TemplateManifest? manifest = null)
    {
        byte[] sourceBytes;
        using (var tmp = new MagickImage(liveryPath))
        using (var work = tmp.Clone())
        {
            // Stretching ignores the aspect ratio, so the same fractional boxes fit the later
            // working-size copy.
            work.Resize(new MagickGeometry(AnalyzeSize, AnalyzeSize) { IgnoreAspectRatio = true });
            work.Format = MagickFormat.Png;
            sourceBytes = work.ToByteArray();
        }

        var elements = await _analyzer.DetectElementsAsync(sourceBytes, ct);

        // The working side is the template size held between 256 and 2048: 4096 gives 2048, 100
        // gives 256, and 1024 stays 1024.
        int size = Math.Min(WorkMax, Math.Max(256, templateSize));
        using var image = new MagickImage(liveryPath);
        if (image.Width != size || image.Height != size)
            image.Resize(new MagickGeometry((uint)size, (uint)size) { IgnoreAspectRatio = true });

        AppPaths.EnsureCreated();
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // This factor converts working pixels back to template pixels. For example, a 4096
        // template over a 2048 work size gives 2.0.
        double templatePerWork = (double)templateSize / size;

        var extracted = new List<ExtractedElement>();
        int k = 0;
        foreach (var e in elements)
        {
            ct.ThrowIfCancellationRequested();
            double boxW = Math.Max(1, (e.X1 - e.X0) * size);
            double boxH = Math.Max(1, (e.Y1 - e.Y0) * size);
            // Padding is 12 % of the box side and at least 8 px, so a 200 px wide box gets 24 px
            // on each side.
            int margin = Math.Max(8, (int)(boxW * 0.12));
            int marginY = Math.Max(8, (int)(boxH * 0.12));

            // iterativ: wird die exakte Form am Rand beschnitten, das
            // Fenster vergrößern und die Kontur erneut finden
            int x = 0, y = 0, w = 0, h = 0;
            RasterImage? raster = null;
            for (int pass = 0; pass < 3; pass++)
            {
                x = Math.Clamp((int)(e.X0 * size) - margin, 0, size);
                y = Math.Clamp((int)(e.Y0 * size) - marginY, 0, size);
                int x1 = Math.Clamp((int)(e.X1 * size) + margin, 0, size);
                int y1 = Math.Clamp((int)(e.Y1 * size) + marginY, 0, size);
                w = x1 - x; h = y1 - y;
                // A window under 4 px in either direction leaves raster or size unusable, and the
                // element is skipped below.
                if (w < 4 || h < 4) break;

                using (var crop = image.Clone())
                {
                    crop.Crop(new MagickGeometry(x, y, (uint)w, (uint)h));
                    crop.ResetPage();
                    raster = RasterImage.FromMagick(crop);
                    // If no content bounds are found, the padded crop already assigned to raster
                    // is kept.
                    var bounds = ContentSnapper.FindContentBounds(raster, 48);
                    if (bounds == null) break;
                    var c = bounds.Value;
                    // Margins double and the window is retried while content still touches its
                    // edge. This stops on the third pass or once the window covers the whole
                    // image, and the bounds are then accepted as they are.
                    if (c.TouchesEdge(w, h) && pass < 2 && (x > 0 || y > 0 || x1 < size || y1 < size))
                    {
                        margin *= 2; marginY *= 2;
                        continue;
                    }
                    // Bounds are relative to the window, so they are shifted by x/y. The far edges
                    // get one extra pixel, and every side gets 3 px of padding, clamped to the
                    // image.
                    int cx = Math.Clamp(x + c.X0 - 3, 0, size);
                    int cy = Math.Clamp(y + c.Y0 - 3, 0, size);
                    int cx1 = Math.Clamp(x + c.X1 + 1 + 3, 0, size);
                    int cy1 = Math.Clamp(y + c.Y1 + 1 + 3, 0, size);
                    // A snapped box smaller than 4 px keeps the padded crop instead.
                    if (cx1 - cx >= 4 && cy1 - cy >= 4)
                    {
                        x = cx; y = cy; w = cx1 - cx; h = cy1 - cy;
                        using var recrop = image.Clone();
                        recrop.Crop(new MagickGeometry(x, y, (uint)w, (uint)h));
                        recrop.ResetPage();
                        raster = RasterImage.FromMagick(recrop);
                    }
                    break;
                }
            }
            // k only advances for written elements, so file indices stay consecutive.
            if (raster == null || w < 4 || h < 4) continue;
            bool freed = BackgroundRemover.RemoveUniformBackground(raster, 48);

            string path = Path.Combine(AppPaths.Generated, $"import_{stamp}_{k:D3}.png");
            using (var mw = raster.ToMagick()) mw.Write(path);

            // For the center in template pixels, x 100, w 50 and factor 2 give (100 + 25) · 2 =
            // 250.
            double tx = (x + w / 2.0) * templatePerWork;
            double ty = (y + h / 2.0) * templatePerWork;
            extracted.Add(new ExtractedElement(e, path, tx, ty, templatePerWork, freed));
            k++;
        }

        // Base colors are read from the original file, not the resized working copy.
        var baseColors = ExtractBaseColors(liveryPath, baseColorCount, manifest);
        return new DecompositionResult(templateSize, extracted, baseColors);
    }

    /// <summary>
    /// Base-Farben des Bildes. Bevorzugt nur in den VORLAGEN-PANELS (zonenfarbig
    /// eingebrannt im Bild) — das wahre Base-Design, ohne Sponsoren/Logos/
    /// Zahlen. Ohne diese Maske Fallback auf das Gesamtbild.
    /// </summary>
    public static IReadOnlyList<RgbColor> ExtractBaseColors(string liveryPath, int count,
        TemplateManifest? manifest = null)
    {
        // Any failure, such as an unreadable file, yields an empty palette.
        try
        {
            using var full = new MagickImage(liveryPath);
            full.Resize(new MagickGeometry(256, 256) { IgnoreAspectRatio = true });

            // The mask is requested at 256, so index i matches pixel i of the 256×256 image, whose
            // RGBA bytes start at i·4.
            bool[]? panel = TryPaintableMask(manifest, 256);
            if (panel != null)
            {
                var raster = RasterImage.FromMagick(full);
                var idx = new List<int>(panel.Length);
                for (int i = 0; i < panel.Length; i++)
                    if (panel[i] && raster.Pixels[i * 4 + 3] >= 16) idx.Add(i);
                // If fewer than 64 panel pixels have alpha of at least 16, the whole image is used
                // instead.
                if (idx.Count >= 64)
                {
                    // Selected pixels are packed into a square and wrap to the start. For example,
                    // 1000 pixels give side 32, so the last 24 slots repeat the first ones.
                    int side = (int)Math.Ceiling(Math.Sqrt(idx.Count));
                    var stack = new RasterImage(side, side);
                    for (int i = 0; i < side * side; i++)
                    {
                        int src = idx[i % idx.Count] * 4;
                        int dst = i * 4;
                        stack.Pixels[dst] = raster.Pixels[src];
                        stack.Pixels[dst + 1] = raster.Pixels[src + 1];
                        stack.Pixels[dst + 2] = raster.Pixels[src + 2];
                        stack.Pixels[dst + 3] = 255;
                    }
                    using var s = stack.ToMagick();
                    // The palette size is held to 2..10.
                    return PatternQuantizer.Quantize(s, Math.Clamp(count, 2, 10), side).Palette.ToList();
                }
            }
            return PatternQuantizer.Quantize(full, Math.Clamp(count, 2, 10), 256).Palette.ToList();
        }
        catch { return Array.Empty<RgbColor>(); }
    }

    /// <summary>
    /// Wahre Composite-Maske des Vorlage-Coverage/Panel-Layers.
    /// <c>null</c>, wenn kein Panel-Layer gesetzt/lesbar ist oder er unspezifisch
    /// (zu voll/leer für ein echtes UV-Panel) — aufrufend dann auf Fallback.
    /// </summary>
    public static bool[]? TryPaintableMask(TemplateManifest? manifest, int size)
    {
        try
        {
            var layer = manifest?.PanelMaskSource;
            if (manifest == null || layer == null) return null;
            string path = manifest.LayerPath(layer);
            if (!File.Exists(path)) return null;
            bool[] mask;
            // A coverage-mask layer is read directly. Other layers are labeled as UV islands, and
            // any label above 0 counts as paintable.
            if (layer.Role == LayerRole.CoverageMask)
                mask = RacePaintShop.Core.Regions.UvIslandMap.ReadPaintableMask(path, size);
            else
            {
                var map = RacePaintShop.Core.Regions.UvIslandMap.Detect(path, size);
                mask = new bool[size * size];
                for (int i = 0; i < mask.Length; i++) mask[i] = map.Labels[i] > 0;
            }
            // Masks covering under 2 % or over 98 % count as unspecific. At size 256, 1310 or
            // fewer of 65536 true pixels returns null.
            double f = mask.Count(p => p) / (double)mask.Length;
            return f < 0.02 || f > 0.98 ? null : mask;
        }
        catch { return null; }
    }
}
