/*
 * Reduces an image to at most ten flat colour zones. It resizes the image to a square, lets
 * ImageMagick quantize it without dithering, counts the colours of pixels with alpha 16 or more,
 * keeps the most frequent ones as the palette and maps every pixel to a palette index. Fainter
 * pixels get NoZone, and ZonePattern carries the result.
 */
using ImageMagick;

namespace RacePaintShop.Core;

/// <summary>Zonenmuster: je Pixel ein Palettenindex (NoZone = transparent),
/// bis zu 10 Farben.</summary>
public sealed class ZonePattern
{
    /// <summary>
    /// Lies outside the index range 0..9, so it never collides with a real zone.
    /// </summary>
    public const byte NoZone = 255;
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required byte[] ZoneIndex { get; init; }
    public required RgbColor[] Palette { get; init; }
}

/// <summary>Pixelmuster-Zonen: Quelle (Bild) je Pixel auf bis zu N
/// Palettenfarben (höchstens 10) quantisieren.</summary>
public static class PatternQuantizer
{
    public static ZonePattern Quantize(string imagePath, int zoneCount, int size)
    {
        using var img = new MagickImage(imagePath);
        return Quantize(img, zoneCount, size);
    }

    public static ZonePattern Quantize(MagickImage img, int zoneCount, int size)
    {
        // A count of 0 becomes 1 and 15 becomes 10.
        zoneCount = Math.Clamp(zoneCount, 1, 10);
        // The passed image is resized and quantized in place.
        img.Resize(new MagickGeometry((uint)size, (uint)size) { IgnoreAspectRatio = true });
        // Without dithering, zones form solid areas instead of noise. With transparency, one more
        // colour keeps the transparent area from merging into a zone.
        img.Quantize(new QuantizeSettings
        {
            Colors = (uint)(zoneCount + (img.IsOpaque ? 0 : 1)),
            DitherMethod = DitherMethod.No,
        });

        var raster = RasterImage.FromMagick(img);
        // 2) alle vorkommenden Farben zählen (Hauptfarben zuerst)
        var counts = new Dictionary<int, long>();
        var pixels = raster.Pixels;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            // Pixels with alpha below 16 count as invisible both here and when indexing.
            if (pixels[i + 3] < 16) continue;
            // Packs the BGRA bytes as R << 16 | G << 8 | B.
            int key = (pixels[i + 2] << 16) | (pixels[i + 1] << 8) | pixels[i];
            counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
        }
        if (counts.Count == 0)
            throw new InvalidDataException("Das Bild enthält keine sichtbaren Pixel.");
        // The palette can hold fewer colours than zoneCount when quantizing left fewer visible
        // colours.
        var palette = counts.OrderByDescending(kv => kv.Value)
            .Take(zoneCount)
            .Select(kv => new RgbColor((byte)(kv.Key >> 16), (byte)(kv.Key >> 8), (byte)kv.Key))
            .ToArray();

        // 3) Palettenindex pro Pixel; unbekannte Farben zur nächsten Palettenfarbe
        var paletteIndex = new Dictionary<int, byte>();
        for (int i = 0; i < palette.Length; i++)
            paletteIndex[(palette[i].R << 16) | (palette[i].G << 8) | palette[i].B] = (byte)i;

        var zoneIndex = new byte[raster.Width * raster.Height];
        for (int p = 0, i = 0; p < zoneIndex.Length; p++, i += 4)
        {
            if (pixels[i + 3] < 16)
            {
                zoneIndex[p] = ZonePattern.NoZone;
                continue;
            }
            int key = (pixels[i + 2] << 16) | (pixels[i + 1] << 8) | pixels[i];
            // Colours left out of the palette go to the nearest entry, and the result is cached so
            // each distinct colour is searched only once.
            if (!paletteIndex.TryGetValue(key, out var zi))
            {
                zi = NearestZone(palette, pixels[i + 2], pixels[i + 1], pixels[i]);
                paletteIndex[key] = zi;
            }
            zoneIndex[p] = zi;
        }

        return new ZonePattern
        {
            Width = raster.Width, Height = raster.Height,
            ZoneIndex = zoneIndex, Palette = palette,
        };
    }

    /// <summary>
    /// Uses squared RGB distance, and on a tie keeps the lower, more frequent index; (200,50,50)
    /// against red gives 8025 and against white 87075, so it maps to red.
    /// </summary>
    private static byte NearestZone(RgbColor[] palette, int r, int g, int b)
    {
        byte best = 0;
        int bestDist = int.MaxValue;
        for (int i = 0; i < palette.Length; i++)
        {
            int dr = r - palette[i].R, dg = g - palette[i].G, db = b - palette[i].B;
            int d = dr * dr + dg * dg + db * db;
            if (d < bestDist) { bestDist = d; best = (byte)i; }
        }
        return best;
    }
}
