using ImageMagick;

using RacePaintShop.Core.Regions;

namespace RacePaintShop.Core.Ai;

/// <summary>
/// Erzeugt Panelmasken aus einer UV-Vorlage und schneidet Bilder auf diese Panelform zu.
/// </summary>
public static class PanelMask
{
    /// <summary>
    /// Ermittelt die Panelform aus einer UV-Vorlage.
    /// Gibt ein Graustufen-PNG zurück: weiß = Panel, schwarz = außerhalb.
    /// </summary>
    public static byte[] BuildPng(string sourcePngPath, bool isWire, int size = 1024)
    {
        // Wire-UV: alle erkannten Inseln bilden zusammen die Maske.
        bool[] m;
        if (isWire)
        {
            var karte = UvIslandMap.Detect(sourcePngPath, size);
            m = karte.BuildSolidMask(karte.AllIslandLabels(), 3);
        }
        else
        {
            // Sonst: Panel genau dort, wo die Vorlage etwas abdeckt.
            var karte = UvIslandMap.DetectFromCoverage(sourcePngPath, size);
            // Any label above 0 counts as panel. Labels must be set on the coverage path.
            m = new bool[size * size];
            for (int i = 0; i < m.Length; i++) m[i] = karte.Labels![i] > 0;
        }

        // One byte per pixel in row order, 255 for panel and 0 outside, matching the
        // single-channel read below.
        var maske = new byte[size * size];
        for (int i = 0; i < maske.Length; i++) maske[i] = m[i] ? (byte)255 : (byte)0;

        using var img = new MagickImage(MagickColors.Black, (uint)size, (uint)size);
        img.ReadPixels(maske, new PixelReadSettings((uint)size, (uint)size, StorageType.Char, "R"));
        return img.ToByteArray(MagickFormat.Png);
    }

    /// <summary>
    /// Schneidet den Bereich (x,y,w,h) aus dem Bild heraus.
    /// </summary>
    public static byte[] CropPng(byte[] imagePng, int x, int y, int w, int h)
    {
        using var image = new MagickImage(imagePng);
        // Width and height are clamped to at least 1. ResetPage drops the crop's page offset so
        // the PNG does not keep the old canvas origin.
        image.Crop(new MagickGeometry(x, y, (uint)Math.Max(1, w), (uint)Math.Max(1, h)));
        image.ResetPage();
        return image.ToByteArray(MagickFormat.Png);
    }

    /// <summary>
    /// Schneidet das Bild auf die Panelform zu: die Graustufen der Maske werden zur Deckkraft des Bildes.
    /// </summary>
    public static byte[] Clip(byte[] imagePng, byte[] maskPng)
    {
        using var image = new MagickImage(imagePng);
        using var mask = new MagickImage(maskPng);
        // The mask is stretched to the image size, ignoring aspect ratio, so every image pixel has
        // a mask pixel.
        if (mask.Width != image.Width || mask.Height != image.Height)
            mask.Resize(new MagickGeometry(image.Width, image.Height) { IgnoreAspectRatio = true });

        // Alphakanal einschalten, dann die Maske als Deckkraft übernehmen.
        image.Alpha(AlphaOption.Set);
        // CopyAlpha replaces any existing alpha with the mask's grey values. ClipMultiply below
        // keeps existing transparency instead.
        image.Composite(mask, CompositeOperator.CopyAlpha);

        return image.ToByteArray(MagickFormat.Png);
    }

    /// <summary>
    /// Schneidet das Bild auf die Panelform zu, indem die vorhandene Deckkraft mit der Maske (Graustufen)
    /// multipliziert wird. Die Farben bleiben unverändert.
    /// </summary>
    public static byte[] ClipMultiply(byte[] imagePng, byte[] maskPng)
    {
        using var image = new MagickImage(imagePng);
        image.Alpha(AlphaOption.Set);   // Alphakanal einschalten, vorhandene Deckkraft bleibt
        using var mask = new MagickImage(maskPng);
        if (mask.Width != image.Width || mask.Height != image.Height)
            mask.Resize(new MagickGeometry(image.Width, image.Height) { IgnoreAspectRatio = true });

        // Farben 1:1 übernehmen, Deckkraft mit der Maske multiplizieren.
        var pixels = image.GetPixels().ToByteArray("RGBA")!;
        // Only the red channel is read, one byte per pixel, so mask index i lines up with pixel i
        // of the RGBA array.
        var mw = mask.GetPixels().ToByteArray("R")!;
        for (int i = 0; i < mw.Length; i++)
            pixels[i * 4 + 3] = (byte)(pixels[i * 4 + 3] * mw[i] / 255);

        // The result is rebuilt from raw 8-bit RGBA at the source size, so only pixel data carries
        // over.
        using var fertig = new MagickImage();
        fertig.ReadPixels(pixels, new PixelReadSettings((uint)image.Width, (uint)image.Height, StorageType.Char, "RGBA"));
        return fertig.ToByteArray(MagickFormat.Png);
    }

    /// <summary>
    /// Wie <see cref="ClipMultiply"/>, schiebt das Bild aber zuerst um <paramref name="dx"/>/<paramref name="dy"/> Pixel.
    /// </summary>
    public static byte[] OffsetAndClip(byte[] imagePng, int dx, int dy, byte[] maskPng)
        => OffsetScaleAndClip(imagePng, dx, dy, 1.0, maskPng);

    /// <summary>
    /// Wie <see cref="OffsetAndClip"/>, skaliert das Bild aber erst um <paramref name="scale"/>.
    /// </summary>
    public static byte[] OffsetScaleAndClip(byte[] imagePng, int dx, int dy, double scale, byte[] maskPng)
    {
        using var image = new MagickImage(imagePng);
        var iw = image.Width;
        var ih = image.Height;
        image.Alpha(AlphaOption.Set);   // Alphakanal einschalten, vorhandene Deckkraft bleibt

        // A scale within 0.001 of 1 skips resampling, so plain offsets keep the source pixels
        // unchanged.
        if (Math.Abs(scale - 1.0) > 0.001)
            image.Resize(new MagickGeometry(
                (uint)Math.Max(1, Math.Round(iw * scale)),
                (uint)Math.Max(1, Math.Round(ih * scale)))
            { IgnoreAspectRatio = true });

        // Mittig auf eine transparente Leinwand in Originalgröße legen, dann verschieben.
        using var frame = new MagickImage(MagickColors.Transparent, iw, ih);
        // Example: iw 1024 at scale 0.5 gives width 512 and ox = 256 + dx. A scale above 1 gives
        // negative offsets, and the frame cuts off what overhangs.
        int ox = (int)Math.Round(((double)iw - image.Width) / 2.0) + dx;
        int oy = (int)Math.Round(((double)ih - image.Height) / 2.0) + dy;
        frame.Composite(image, ox, oy, CompositeOperator.Over);

        // Masking happens after the shift, so the panel shape stays fixed while the artwork moves
        // under it.
        return ClipMultiply(frame.ToByteArray(MagickFormat.Png), maskPng);
    }
}
