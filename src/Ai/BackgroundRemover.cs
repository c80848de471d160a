/*
 * Makes a uniform background transparent in place. It estimates the background colour from eight
 * border samples, floods from every border pixel through neighbours within the tolerance, and sets
 * their alpha to zero. The flood's visited mask is then passed to SoftenEdges, which halves the
 * alpha of kept pixels that border the removed area. Matches and Median serve both the sampling
 * and the flood, and nothing changes when fewer than six samples agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RacePaintShop.Core.Ai;

/// <summary>
/// Entfernt einen gleichmäßigen Hintergrund – per Flood-Fill vom Bildrand aus.
/// </summary>
public static class BackgroundRemover
{
    /// <summary>Entfernt den Rand-Hintergrund transparent. False, wenn nichts zu tun ist.</summary>
    public static bool RemoveUniformBackground(RasterImage image, int tolerance = 48)
    {
        var width = image.Width;
        var height = image.Height;
        var pixels = image.Pixels;

        // Hintergrundfarbe aus den Ecken schätzen – unanfällig für ein einzelnes Ausreißerpixel.
        static (int B, int G, int R) ColorAt(byte[] p, int w, (int X, int Y) s)
        {
            // Each pixel takes 4 bytes in B, G, R, A order, so this returns the first three bytes.
            var i = (s.Y * w + s.X) * 4;
            return (p[i], p[i + 1], p[i + 2]);
        }

        var samples = new[]
        {
            (0, 0), (width - 1, 0), (0, height - 1), (width - 1, height - 1),
            (width / 2, 0), (width / 2, height - 1), (0, height / 2), (width - 1, height / 2)
        }.Select(s => ColorAt(pixels, width, s)).ToArray();

        // The median takes index 4 of the eight sorted values in each channel, so up to three
        // outliers cannot shift it.
        var bg = (B: Median(samples.Select(c => c.B)), G: Median(samples.Select(c => c.G)), R: Median(samples.Select(c => c.R)));

        // Ist überhaupt ein gleichmäßiger Hintergrund da?
        if (samples.Count(c => Matches(c.B, c.G, c.R, bg, tolerance)) < 6)
            return false;

        // Flood-Fill vom gesamten Bildrand aus, iterativ gegen Stack-Überlauf.
        var visited = new bool[width * height];
        var queue = new Queue<int>();

        void Enqueue(int x, int y)
        {
            var i = y * width + x;
            // Marking a pixel as visited when it is enqueued keeps it from entering the queue
            // twice, even at corners that both border loops reach.
            if (visited[i] || !Matches(pixels[i * 4], pixels[i * 4 + 1], pixels[i * 4 + 2], bg, tolerance))
                return;

            visited[i] = true;
            queue.Enqueue(i);
        }

        for (var x = 0; x < width; x++)
        {
            Enqueue(x, 0);
            Enqueue(x, height - 1);
        }

        for (var y = 0; y < height; y++)
        {
            Enqueue(0, y);
            Enqueue(width - 1, y);
        }

        while (queue.Count > 0)
        {
            var i = queue.Dequeue();
            // Alpha drops to zero as each pixel leaves the queue, while the colour bytes stay as
            // they are.
            pixels[i * 4 + 3] = 0;

            var x = i % width;
            var y = i / width;
            // The fill steps to four neighbours only, so background does not leak through diagonal
            // gaps in an outline.
            if (x > 0) Enqueue(x - 1, y);
            if (x < width - 1) Enqueue(x + 1, y);
            if (y > 0) Enqueue(x, y - 1);
            if (y < height - 1) Enqueue(x, y + 1);
        }

        SoftenEdges(image, visited);
        return true;
    }

    /// <summary>
    /// Halber Alpha-Wert am Übergang — nimmt dem harten Scherenschnitt die Treppenkanten.
    /// </summary>
    private static void SoftenEdges(RasterImage image, bool[] removed)
    {
        var width = image.Width;
        var height = image.Height;
        var pixels = image.Pixels;

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var i = y * width + x;
                if (removed[i])
                    continue;

                // A kept pixel counts as an edge pixel when any of its four neighbours was
                // removed. The bounds checks stop row ends from wrapping into the adjacent row.
                var touchesBackground =
                    (x > 0 && removed[i - 1]) || (x < width - 1 && removed[i + 1]) ||
                    (y > 0 && removed[i - width]) || (y < height - 1 && removed[i + width]);

                // Integer halving turns 255 into 127. Only the removed mask is read, so the
                // visiting order does not matter.
                if (touchesBackground)
                    pixels[i * 4 + 3] = (byte)(pixels[i * 4 + 3] / 2);
            }
        }
    }

    /// <summary>
    /// Each channel is compared on its own. With tolerance 48 and a background value of 200,
    /// channel values from 152 to 248 match.
    /// </summary>
    private static bool Matches(int b, int g, int r, (int B, int G, int R) bg, int tolerance) =>
        Math.Abs(b - bg.B) <= tolerance && Math.Abs(g - bg.G) <= tolerance && Math.Abs(r - bg.R) <= tolerance;

    private static int Median(IEnumerable<int> values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        return sorted[sorted.Length / 2];
    }
}
