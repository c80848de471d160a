using ImageMagick;

namespace RacePaintShop.Core;

/// <summary>
/// Einfaches RGBA-Rasterbild (4 Bytes je Pixel) mit den Alpha-Operationen, die der Mustereditor braucht.
/// </summary>
public sealed class RasterImage {
    public byte[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride => Width * 4;

    public RasterImage(int width, int height, byte[]? pixels = null) {
        Width = width;
        Height = height;
        // A passed buffer is used as is, not copied, so the caller and this image share it.
        Pixels = pixels ?? new byte[width * height * 4];
        if (Pixels.Length != width * height * 4) {
            throw new ArgumentException("Pixelpuffer passt nicht zur Bildgröße.");
        }
    }

    /// <summary>
    /// Copying the array means the clone never shares pixels with this image.
    /// </summary>
    public RasterImage Clone() => new(Width, Height, (byte[])Pixels.Clone());

    /// <summary>Lädt eine Bilddatei, optional auf eine quadratische Größe skaliert.</summary>
    /// <param name="resizeTo"> Quadratische Zielgröße (optional). </param>
    /// <param name="schnell"> Triangle-Filter beim Verkleinern - reicht für grobe Vorschauen. </param>
    public static RasterImage FromPngFile(string path, int? resizeTo = null, bool schnell = false) {
        using var img = new MagickImage(path);
        if (resizeTo is int s && ((int)img.Width != s || (int)img.Height != s)) {
            // The Triangle filter applies only when shrinking; enlarging keeps the default filter.
            if (schnell && (uint)s < img.Width) {
                img.FilterType = FilterType.Triangle;
            }
            // Stretched like the template layers, so a non-square file still gives s × s.
            img.Resize(new MagickGeometry((uint)s, (uint)s) { IgnoreAspectRatio = true });
        }
        return FromMagick(img);
    }

    /// <summary>Kopie als ImageMagick-Bild (BGRA - also Alpha bleibt erhalten).</summary>
    public MagickImage ToMagick() {
        // The BGRA order matches Fill and the blend loops, which treat byte 0 as blue and byte 3
        // as alpha.
        var settings = new PixelReadSettings((uint)Width, (uint)Height, StorageType.Char, "BGRA");
        var image = new MagickImage();
        image.ReadPixels(Pixels, settings);
        image.Format = MagickFormat.Png32;
        return image;
    }

    /// <summary>Liest ein ImageMagick-Bild als BGRA-Raster ein (fehlender Alpha-Kanal wird ergänzt).</summary>
    public static RasterImage FromMagick(IMagickImage<byte> image) {
        using IMagickImage<byte> clone = image.Clone();
        // Without alpha the export would give 3 bytes per pixel and fail the constructor's buffer
        // length check.
        if (!clone.HasAlpha) {
            clone.Alpha(AlphaOption.Set);
        }
        byte[] px = (clone.GetPixels().ToByteArray("BGRA")
            ?? throw new InvalidOperationException("Pixel-Daten konnten nicht gelesen werden."));
        return new RasterImage((int)image.Width, (int)image.Height, px);
    }

    /// <summary>Multipliziert diesen Layer mit dem Alpha einer Maske (gleiche Größe).</summary>
    public void ApplyAlphaMask(RasterImage mask) {
        if (mask.Width != Width || mask.Height != Height) {
            throw new ArgumentException("Maske muss die gleiche Größe haben.");
        }
        byte[] dst = Pixels;
        byte[] m = mask.Pixels;
        // Only alpha bytes change, and only the mask's alpha is read. Integer division truncates,
        // e.g. 200 × 128 / 255 = 100.
        for (int i = 3; i < dst.Length; i += 4) {
            dst[i] = (byte)(dst[i] * m[i] / 255);
        }
    }

    /// <summary>Malt die angegebene Farbe mit voller Deckkraft auf alle Pixel.</summary>
    public void Fill(RgbColor color) {
        byte[] px = Pixels;
        for (int i = 0; i < px.Length; i += 4) {
            px[i] = color.B;
            px[i + 1] = color.G;
            px[i + 2] = color.R;
            px[i + 3] = 255;
        }
    }

    /// <summary>
    /// Legt <paramref name="source"/> mit Versatz und Deckkraft (0–1) straight-alpha-korrekt über die Fläche.
    /// </summary>
    public void BlendOver(RasterImage source, int offsetX = 0, int offsetY = 0, double opacity = 1.0) {
        int y0 = Math.Max(0, -offsetY);
        // Rows are clipped to the overlap. With offsetY = -10 the first source row drawn is 10,
        // and rows past the bottom edge are skipped.
        int y1 = Math.Min(source.Height, Height - offsetY);
        Parallel.For(y0, y1, y => {
            byte[] dst = Pixels;
            byte[] src = source.Pixels;
            int dy = y + offsetY;
            int x0 = Math.Max(0, -offsetX);
            int x1 = Math.Min(source.Width, Width - offsetX);
            for (int x = x0; x < x1; x++) {
                int si = (y * source.Width + x) * 4;
                // Opacity above 1 can push sa past 255, which takes the plain copy path.
                double sa = src[si + 3] * opacity;
                if (sa <= 0) {
                    continue;
                }
                int di = (dy * Width + (x + offsetX)) * 4;
                if (sa >= 255) {
                    dst[di] = src[si];
                    dst[di + 1] = src[si + 1];
                    dst[di + 2] = src[si + 2];
                    dst[di + 3] = 255;
                } else {
                    double f = sa / 255.0;
                    double inv = 1.0 - f;
                    // The destination colour counts with the alpha left of it under the source, and
                    // the sum is divided by the new alpha; the cast truncates. Over an opaque pixel
                    // 255 at f = 0.5 over 0 gives 127, over a transparent one it stays 255.
                    double da = dst[di + 3] * inv;
                    double a = sa + da;
                    dst[di] = (byte)((src[si] * sa + dst[di] * da) / a);
                    dst[di + 1] = (byte)((src[si + 1] * sa + dst[di + 1] * da) / a);
                    dst[di + 2] = (byte)((src[si + 2] * sa + dst[di + 2] * da) / a);
                    // Alpha a is sa plus the destination alpha·(1 − f), so 128 over 255 gives
                    // 128 + 127 = 255.
                    dst[di + 3] = (byte)Math.Min(255, a);
                }
            }
        });
    }

    /// <summary>
    /// Radiergummi: dünnt den Alpha am Ziel aus. <paramref name="strength"/> 0–1 (1 löscht die Maskenfläche
    /// ganz, 0.5 halb) — so lässt sich ein Loch feinfühlig nachschneiden, statt alles wegzureißen.
    /// </summary>
    public void EraseWith(RasterImage source, int offsetX = 0, int offsetY = 0, double strength = 1.0) {
        int y0 = Math.Max(0, -offsetY);
        int y1 = Math.Min(source.Height, Height - offsetY);
        strength = Math.Clamp(strength, 0, 1);
        Parallel.For(y0, y1, y => {
            byte[] dst = Pixels;
            byte[] src = source.Pixels;
            int dy = y + offsetY;
            int x0 = Math.Max(0, -offsetX);
            int x1 = Math.Min(source.Width, Width - offsetX);
            for (int x = x0; x < x1; x++) {
                int si = (y * source.Width + x) * 4;
                double f = src[si + 3] / 255.0 * strength;        // vom Radierer abgedeckter Anteil
                if (f <= 0) {
                    continue;
                }
                int di = (dy * Width + (x + offsetX)) * 4;
                // Colour channels stay as they are; alpha 200 with f = 0.5 becomes 100.
                dst[di + 3] = (byte)Math.Round(dst[di + 3] * (1.0 - f));
            }
        });
    }
}
