/*
 * Loads one livery, stretches it to a square working raster between 256 and 2048 pixels wide, and
 * cuts pieces out of it by rectangle, ellipse or colour fill. Each cut gets a pixel box from
 * ToPixels or the fill, CopyRegion copies those rows out of the shared working raster, alpha is
 * cleared outside the chosen shape, and Save writes a PNG and maps the box back to template scale.
 * The working raster is only read after construction, while the stamp and counter give each PNG of
 * one instance its own name.
 */
using ImageMagick;
using RacePaintShop.Core.Ai;

namespace RacePaintShop.Core;

/// <summary>
/// Manuelles Ausschneiden von Bausteinen (Rechteck-Zieh, Ellipse, Magic
/// Wand) aus einer geladenen iRacing-Lackierung. Die Livery wird quadratisch
/// auf Arbeitsgröße (256–2048 px) skaliert; Position und Skalierung der
/// Ausschnitte werden auf Vorlagengröße umgerechnet.
/// </summary>
public sealed class ManualLiveryExtractor
{
    private readonly RasterImage _work;   // quadratisch, Arbeitsgröße
    private readonly int _size;
    /// <summary>
    /// Equals templateSize divided by _size, e.g. a 4096 template gives _size 2048 and a scale of
    /// 2.0, while a 100 template gives _size 256 and about 0.39.
    /// </summary>
    private readonly double _scale;       // _size → Vorlagen-/SlotSize
    /// <summary>
    /// Set once to the second, so every PNG from this instance shares it and only the counter tells
    /// them apart.
    /// </summary>
    private readonly string _stamp;
    private int _counter;

    private const int WorkMax = 2048;

    public ManualLiveryExtractor(string liveryPath, int templateSize)
    {
        // Clamps the working size to 256..2048 regardless of how small or large the template is.
        _size = Math.Min(WorkMax, Math.Max(256, templateSize));
        using var magick = new MagickImage(liveryPath);
        // The resize ignores the aspect ratio, so a non-square livery is stretched; the pixel
        // indexing below relies on rows of exactly _size pixels with four bytes each.
        if (magick.Width != _size || magick.Height != _size)
            magick.Resize(new MagickGeometry((uint)_size, (uint)_size)
                { IgnoreAspectRatio = true });
        _work = RasterImage.FromMagick(magick);
        _scale = (double)templateSize / _size;
        _stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // Runs before any Save writes into AppPaths.Generated.
        AppPaths.EnsureCreated();
    }

    /// <summary>Rechteck (normierte Koordinaten). Einfarbiger Rand darum
    /// wird automatisch transparent gemacht.</summary>
    public ExtractedElement? ExtractRect(double nx0, double ny0, double nx1, double ny1,
        string label, DetectedElementType type = DetectedElementType.Other)
    {
        var (x0, y0, w, h) = ToPixels(nx0, ny0, nx1, ny1);
        // Boxes under 4 pixels on either side, including plain clicks, yield null instead of an
        // element.
        if (w < 4 || h < 4) return null;
        var raster = CopyRegion(x0, y0, w, h);
        // The returned flag is handed on to Save as backgroundRemoved.
        bool cut = BackgroundRemover.RemoveUniformBackground(raster, 48);
        return Save(raster, x0, y0, w, h, cut, label, type);
    }

    public ExtractedElement? ExtractEllipse(double nx0, double ny0, double nx1, double ny1,
        string label)
    {
        var (x0, y0, w, h) = ToPixels(nx0, ny0, nx1, ny1);
        if (w < 4 || h < 4) return null;
        var raster = CopyRegion(x0, y0, w, h);
        bool cut = BackgroundRemover.RemoveUniformBackground(raster, 48);
        // Each pixel centre is scaled by the half sizes, and pixels outside the unit circle get
        // alpha 0; with w = h = 10, pixel (0,4) gives 0.81 + 0.01 = 0.82 and stays, while (0,0)
        // gives 1.62 and is cleared.
        double cx = w / 2.0, cy = h / 2.0;
        var px = raster.Pixels;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double dx = (x + 0.5 - cx) / cx, dy = (y + 0.5 - cy) / cy;
                if (dx * dx + dy * dy > 1.0) px[(y * w + x) * 4 + 3] = 0;
            }
        return Save(raster, x0, y0, w, h, cut, label, DetectedElementType.Other);
    }

    /// <summary>Zauberstab: zusammenhängenden Bereich ähnlicher Farbe um den
    /// Klickpunkt wählen (Toleranz je Kanal). Liefert das Element als
    /// Rechteck-Ausschnitt der BBox; nicht gewählte Pixel darin werden transparent.</summary>
    public ExtractedElement? MagicWand(double nx, double ny, int tolerance, string label)
    {
        int sx = Math.Clamp((int)(nx * _size), 0, _size - 1);
        int sy = Math.Clamp((int)(ny * _size), 0, _size - 1);
        var px = _work.Pixels;
        int seedIdx = (sy * _size + sx) * 4;
        // Read in BGRA byte order, and alpha is not part of the comparison.
        var seed = (B: px[seedIdx], G: px[seedIdx + 1], R: px[seedIdx + 2]);

        // Covers the whole working image and serves both as the visited set and as the final
        // selection for the 4-connected breadth-first fill.
        var inMask = new bool[_size * _size];
        var queue = new Queue<int>();

        // Compares against the seed colour, not the neighbour, so the region cannot drift through
        // a gradient beyond the tolerance.
        void Try(int x, int y)
        {
            int pos = y * _size + x;
            if (inMask[pos]) return;
            int o = pos * 4;
            if (Math.Abs(px[o] - seed.B) > tolerance
                || Math.Abs(px[o + 1] - seed.G) > tolerance
                || Math.Abs(px[o + 2] - seed.R) > tolerance)
                return;
            inMask[pos] = true;
            queue.Enqueue(pos);
        }

        // The seed is marked directly so it is enqueued only once.
        inMask[sy * _size + sx] = true;
        queue.Enqueue(sy * _size + sx);

        // The bounding box grows as each pixel is dequeued.
        int minX = sx, minY = sy, maxX = sx, maxY = sy;
        while (queue.Count > 0)
        {
            int i = queue.Dequeue();
            int x = i % _size, y = i / _size;
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
            if (x > 0) Try(x - 1, y);
            if (x < _size - 1) Try(x + 1, y);
            if (y > 0) Try(x, y - 1);
            if (y < _size - 1) Try(x, y + 1);
        }

        int w = maxX - minX + 1, h = maxY - minY + 1;
        if (w < 4 || h < 4) return null;
        var raster = CopyRegion(minX, minY, w, h);
        var r = raster.Pixels;
        // Pixels in the box that the fill did not reach, even ones of the same colour, become
        // transparent.
        for (int yy = 0; yy < h; yy++)
            for (int xx = 0; xx < w; xx++)
                if (!inMask[(minY + yy) * _size + minX + xx])
                    r[(yy * w + xx) * 4 + 3] = 0;
        // Kanten weich: Randpixel der Maske mit halber Deckkraft, damit der
        // Ausschnitt ohne harte Kante aufliegt.
        SoftenMaskEdges(raster, inMask, minX, minY);
        return Save(raster, minX, minY, w, h, true, label, DetectedElementType.Other);
    }

    /// <summary>
    /// Halves the alpha of each selected pixel that has an unselected 4-neighbour, so 255 becomes
    /// 127; neighbours are checked in working-image coordinates, and pixels on the image border
    /// count as edge because In is false outside it.
    /// </summary>
    private void SoftenMaskEdges(RasterImage raster, bool[] inMask, int offX, int offY)
    {
        int w = raster.Width, h = raster.Height;
        var px = raster.Pixels;
        bool In(int x, int y) =>
            x >= 0 && y >= 0 && x < _size && y < _size && inMask[y * _size + x];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int ax = offX + x, ay = offY + y;
                if (!In(ax, ay)) continue;
                if (In(ax - 1, ay) && In(ax + 1, ay) && In(ax, ay - 1) && In(ax, ay + 1))
                    continue;
                px[(y * w + x) * 4 + 3] /= 2;
            }
    }

    /// <summary>
    /// Truncates and clamps to 0.._size with an exclusive end, e.g. _size 1024 and nx 0.25 to 0.5
    /// give x0 256 and w 256; corners may come in either order.
    /// </summary>
    private (int x0, int y0, int w, int h) ToPixels(double nx0, double ny0, double nx1, double ny1)
    {
        int x0 = Math.Clamp((int)(Math.Min(nx0, nx1) * _size), 0, _size);
        int y0 = Math.Clamp((int)(Math.Min(ny0, ny1) * _size), 0, _size);
        int x1 = Math.Clamp((int)(Math.Max(nx0, nx1) * _size), 0, _size);
        int y1 = Math.Clamp((int)(Math.Max(ny0, ny1) * _size), 0, _size);
        return (x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>
    /// One BlockCopy per row, starting at byte ((y0 + y) * _size + x0) * 4 of the working raster.
    /// </summary>
    private RasterImage CopyRegion(int x0, int y0, int w, int h)
    {
        var dst = new RasterImage(w, h);
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(_work.Pixels, ((y0 + y) * _size + x0) * 4,
                dst.Pixels, y * w * 4, w * 4);
        return dst;
    }

    private ExtractedElement Save(RasterImage raster, int x0, int y0, int w, int h,
        bool backgroundRemoved, string label,
        DetectedElementType type = DetectedElementType.Other)
    {
        // The counter is zero-padded to three digits, giving m000, m001 and so on.
        string png = Path.Combine(AppPaths.Generated, $"import_{_stamp}_m{_counter:D3}.png");
        _counter++;
        using var magick = raster.ToMagick();
        magick.Write(png);
        // The detected element keeps the box normalised to the working size, while the returned
        // centre is in template pixels, e.g. x0 256 and w 256 at scale 2 give a centre x of 768.
        var element = new DetectedElement(
            type, label,
            x0 / (double)_size, y0 / (double)_size, (x0 + w) / (double)_size, (y0 + h) / (double)_size);
        return new ExtractedElement(element, png,
            (x0 + w / 2.0) * _scale, (y0 + h / 2.0) * _scale, _scale, backgroundRemoved);
    }
}
