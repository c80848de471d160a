/*
 * Renders island contours as a size x size PNG mask. Islands come from the coverage image if one
 * is given, otherwise from the wireframe with a 2-pixel seal, otherwise there are none and the
 * mask stays empty. Non-island pixels reachable from the border are outside, the rest are holes;
 * island pixels next to outside form the outer contour, those next to a hole the inner one. The
 * chosen contours are widened by square dilation and stored as 255 or 0 bytes.
 */
using ImageMagick;

namespace RacePaintShop.Core.Regions;

/// <summary>
/// Innen- und Außenkonturen der Inseln als PNG-Maske, jede einzeln zuschaltbar.
/// Die Inseln stammen aus dem Abdeckungsbild oder, falls keines vorliegt, aus dem Drahtgitter.
/// </summary>
public static class WireLines
{
    /// <param name="thicknessPx">Gesamtbreite der Linie in Pixeln.</param>
    public static byte[] BuildMaskPng(string? wirePath, string? coveragePath,
                                      bool inner, bool outer, int thicknessPx, int size = 1024)
    {
        var island = new bool[size * size];
        // coveragePath wins when both paths are set; neither route applies a cut.
        UvIslandMap? labels = coveragePath != null
            ? UvIslandMap.DetectFromCoverage(coveragePath, size)
            : wirePath != null ? UvIslandMap.Detect(wirePath, size, null, 2) : null;
        if (labels != null)
            for (int i = 0; i < island.Length; i++) island[i] = labels.Labels[i] > 0;

        // Außenraum: alles, was vom Rand aus ohne Überschreiten der Grenze erreichbar ist.
        var outside = new bool[size * size];
        var stack = new Stack<int>();
        // Seed also serves as the flood step: it marks and pushes only non-island pixels not yet
        // outside, so holes enclosed by islands stay unmarked.
        void Seed(int i) { if (!outside[i] && !island[i]) { outside[i] = true; stack.Push(i); } }
        for (int x = 0; x < size; x++) { Seed(x); Seed((size - 1) * size + x); }
        for (int y = 0; y < size; y++) { Seed(y * size); Seed(y * size + size - 1); }
        while (stack.Count > 0)
        {
            int p = stack.Pop();
            int x = p % size, y = p / size;
            if (x > 0) Seed(p - 1);
            if (x < size - 1) Seed(p + 1);
            if (y > 0) Seed(p - size);
            if (y < size - 1) Seed(p + size);
        }

        var mask = new bool[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int i = y * size + x;
                if (!island[i]) continue;
                // Island pixels on the image edge count as outer contour even with no non-island
                // neighbour, since the edge is treated as facing outside.
                bool atBorder = x == 0 || y == 0 || x == size - 1 || y == size - 1;
                bool hatAussen = false, hatInnen = false;
                // A non-island neighbour the flood did not reach is a hole, making this pixel
                // inner contour; one pixel can be both inner and outer.
                if (x > 0 && !island[i - 1]) { if (outside[i - 1]) hatAussen = true; else hatInnen = true; }
                if (x < size - 1 && !island[i + 1]) { if (outside[i + 1]) hatAussen = true; else hatInnen = true; }
                if (y > 0 && !island[i - size]) { if (outside[i - size]) hatAussen = true; else hatInnen = true; }
                if (y < size - 1 && !island[i + size]) { if (outside[i + size]) hatAussen = true; else hatInnen = true; }
                if (atBorder) hatAussen = true;

                if ((outer && hatAussen) || (inner && hatInnen)) mask[i] = true;
            }

        // half is the dilation radius: thickness 2 or less gives 0 and keeps the one-pixel
        // contour, 3 or 4 gives 1 and a 3-pixel line, 5 gives 2 and a 5-pixel line.
        int half = Math.Max(0, (thicknessPx - 1) / 2);
        if (half > 0) mask = DilateSquare(mask, size, half); // quadratisch: auch diagonale Seiten voll

        var data = new byte[size * size];
        for (int i = 0; i < data.Length; i++) data[i] = mask[i] ? (byte)255 : (byte)0;

        using var img = new MagickImage(MagickColors.Black, (uint)size, (uint)size);
        img.ReadPixels(data, new PixelReadSettings((uint)size, (uint)size, StorageType.Char, "R"));
        // Contour bytes are read as the red channel over a black image before PNG encoding.
        return img.ToByteArray(MagickFormat.Png32);
    }

    /// <summary>
    /// Rows first, then columns, each inner loop stopping at the first hit, so radius r grows each
    /// set pixel into a (2r+1)-pixel square.
    /// </summary>
    private static bool[] DilateSquare(bool[] src, int size, int r)
    {
        var tmp = new bool[src.Length];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                bool d = false;
                for (int k = -r; k <= r && !d; k++)
                {
                    int nx = x + k;
                    if (nx >= 0 && nx < size && src[y * size + nx]) d = true;
                }
                tmp[y * size + x] = d;
            }
        var o = new bool[src.Length];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                bool d = false;
                for (int k = -r; k <= r && !d; k++)
                {
                    int ny = y + k;
                    if (ny >= 0 && ny < size && tmp[ny * size + x]) d = true;
                }
                o[y * size + x] = d;
            }
        return o;
    }
}
