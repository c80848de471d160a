namespace RacePaintShop.Core;

/// <summary>Pixelmuster neu einfärben: die Farbkanäle jedes Pixels dienen als
/// Masken für bis zu drei Zielfarben — die Transparenz (Alpha) bleibt erhalten.</summary>
public static class PatternRecolorer
{
    /// <summary>Dreikanal-Maske einfärben (BGRA): Rot-, Grün- und Blauanteil
    /// jedes Pixels gewichten zone1, zone2 und zone3; die Summe wird auf 255
    /// begrenzt.</summary>
    public static void Recolor(RasterImage image, RgbColor zone1, RgbColor zone2,
        RgbColor zone3)
    {
        var p = image.Pixels;
        // Rows are processed in parallel; each iteration writes only its own row's bytes.
        System.Threading.Tasks.Parallel.For(0, image.Height, y =>
        {
            int row = y * image.Stride;
            for (int x = row, end = row + image.Stride; x < end; x += 4)
            {
                byte b = p[x], g = p[x + 1], r = p[x + 2]; // BGRA
                p[x] = Mix(r, g, b, zone1.B, zone2.B, zone3.B);
                p[x + 1] = Mix(r, g, b, zone1.G, zone2.G, zone3.G);
                p[x + 2] = Mix(r, g, b, zone1.R, zone2.R, zone3.R);
            }
        });
    }

    private static byte Mix(byte r, byte g, byte b, byte c1, byte c2, byte c3)
    {
        // Weights can add up past 255: (128,128,0) with zone1 = zone2 = white gives 256, clamped
        // to 255. A pure red pixel yields zone1 exactly.
        int v = (r * c1 + g * c2 + b * c3) / 255;
        return (byte)(v > 255 ? 255 : v);
    }

    /// <summary>Zonenmuster mit einer Farbe je Zone rendern (Preview).</summary>
    public static RasterImage RenderZonePattern(ZonePattern pattern,
        IReadOnlyList<RgbColor> zoneColors)
    {
        var raster = new RasterImage(pattern.Width, pattern.Height);
        var p = raster.Pixels;
        System.Threading.Tasks.Parallel.For(0, pattern.Height, y =>
        {
            int row = y * pattern.Width;
            for (int x = 0; x < pattern.Width; x++)
            {
                byte zone = pattern.ZoneIndex[row + x];
                int o = (row + x) * 4;
                // Only alpha is set for empty zones; the colour bytes keep the new raster's
                // initial values.
                if (zone == ZonePattern.NoZone) { p[o + 3] = 0; continue; }
                // Zone indices past the end of the list use the last colour.
                var c = zoneColors[Math.Min(zone, zoneColors.Count - 1)];
                p[o] = c.B; p[o + 1] = c.G; p[o + 2] = c.R; p[o + 3] = 255;
            }
        });
        return raster;
    }
}
