namespace RacePaintShop.Core;

/// <summary>
/// Schreibt eine unkomprimierte TGA-Datei (Type 2) — 24 Bit BGR oder 32 Bit BGRA.
/// </summary>
public static class TgaWriter
{
    /// <summary>
    /// Schreibt ein Bild als TGA (Type 2, unkomprimiert). <paramref name="bitsPerPixel"/>
    /// 24 (BGR → <see cref="Write24"/>) oder 32 (BGRA → <see cref="Write32"/>);
    /// andere Werte fallen auf 24 Bit BGR zurück.
    /// </summary>
    public static void Write(RasterImage image, string path, int bitsPerPixel)
    {
        if (bitsPerPixel == 32) Write32(image, path);
        else Write24(image, path);
    }

    /// <summary>
    /// This delegates to the two-argument Write, which is the 24-bit BGR writer.
    /// </summary>
    public static void Write24(RasterImage image, string path) => Write(image, path);

    /// <summary>32-Bit-Variante (BGRA) — wird für Lackierungen mit Alpha (LMU) verwendet.</summary>
    public static void Write32(RasterImage image, string path)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(stream);

        writer.Write((byte)0); // ID-Länge
        writer.Write((byte)0); // Farbmap
        writer.Write((byte)2); // unkomprimiert true-color
        // Five zero bytes fill the color-map specification, since type 2 has no map.
        writer.Write(new byte[5]);
        writer.Write((ushort)0);
        writer.Write((ushort)0);
        writer.Write((ushort)image.Width);
        writer.Write((ushort)image.Height);
        writer.Write((byte)32); // Bit pro Pixel
        // 0x08 declares 8 alpha bits. Bit 5 is clear, so the origin is bottom-left and rows are
        // written from last to first.
        writer.Write((byte)0x08); // bottom-up, 8-Bit-Alpha

        var rowBuffer = new byte[image.Width * 4];
        // Bottom-up order is required by the descriptor byte. Without it the texture would appear
        // upside down.
        for (var row = image.Height - 1; row >= 0; row--)
        {
            // Each row is copied straight from Stride, so the pixels must already be 4-byte BGRA.
            Array.Copy(image.Pixels, row * image.Stride, rowBuffer, 0, rowBuffer.Length);
            writer.Write(rowBuffer);
        }
    }

    public static void Write(RasterImage image, string path)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(stream);

        // 18-Byte-Header
        writer.Write((byte)0);  // ID-Länge
        writer.Write((byte)0);  // Farbmap
        writer.Write((byte)2);  // unkomprimiert true-color
        writer.Write(new byte[5]); // Farbmap-Intervall + Ursprung
        writer.Write((ushort)0); // xorigin
        writer.Write((ushort)0); // yorigin
        writer.Write((ushort)image.Width);
        writer.Write((ushort)image.Height);
        writer.Write((byte)24);  // Bits pro Pixel
        writer.Write((byte)0);   // Descriptor: bottom-up

        // 24-bit rows are written with no padding, 3 bytes per pixel.
        var rowBuffer = new byte[image.Width * 3];
        for (var row = image.Height - 1; row >= 0; row--)
        {
            var pixelIndex = row * image.Stride;
            var bufferIndex = 0;
            for (var col = 0; col < image.Width; col++)
            {
                rowBuffer[bufferIndex++] = image.Pixels[pixelIndex];       // B
                rowBuffer[bufferIndex++] = image.Pixels[pixelIndex + 1];   // G
                rowBuffer[bufferIndex++] = image.Pixels[pixelIndex + 2];   // R
                // Alpha (pixelIndex + 3) wird verworfen
                pixelIndex += 4;
            }
            writer.Write(rowBuffer);
        }
    }
}
