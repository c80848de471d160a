/*
 * Locates the subject of an image on a uniform background without changing the image. The
 * background colour is estimated from eight border samples. A flood fill from every border pixel
 * then marks the reachable pixels within tolerance, and the bounding box of all unreached pixels
 * is returned. The result is null for images under 8 pixels on a side, when fewer than six samples
 * agree with the median colour, or when the box is too small.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RacePaintShop.Core.Ai;

/// <summary>
/// Findet den Inhalt eines Bildes vor gleichmäßigem Hintergrund.
/// </summary>
public static class ContentSnapper
{
    /// <summary>
    /// Sucht den Inhalt: die Hülle aller Pixel, die vom Bildrand aus nicht über
    /// Hintergrund erreichbar sind.
    /// Null, wenn es kein klar abgegrenztes Motiv gibt.
    /// </summary>
    public static ContentBounds? FindContentBounds(RasterImage image, int tolerance = 48)
    {
        // Schmaler als 8 px ist kein Motiv, sondern Kanten-Staub
        if (image.Width < 8 || image.Height < 8)
            return null;

        var width = image.Width;
        var pixels = image.Pixels;
        static (int B, int G, int R) ColorAt(byte[] p, int w, (int X, int Y) s)
        {
            var i = (s.Y * w + s.X) * 4;
            return (p[i], p[i + 1], p[i + 2]);
        }

        var samples = new[]
        {
            (0, 0), (width - 1, 0), (0, image.Height - 1), (width - 1, image.Height - 1),
            (width / 2, 0), (width / 2, image.Height - 1), (0, image.Height / 2), (width - 1, image.Height / 2)
        }.Select(s => ColorAt(pixels, width, s)).ToArray();

        // The median takes index 4 of the eight sorted values in each channel.
        var bg = (B: Median(samples.Select(c => c.B)), G: Median(samples.Select(c => c.G)), R: Median(samples.Select(c => c.R)));

        // Six of the eight samples must lie within tolerance of that colour, otherwise the
        // background is not treated as uniform.
        if (samples.Count(c => Matches(c.B, c.G, c.R, bg, tolerance)) < 6)
            return null;

        var visited = new bool[width * image.Height];
        var queue = new Queue<int>();

        void Enqueue(int x, int y)
        {
            var i = y * width + x;
            if (visited[i] || !Matches(pixels[i * 4], pixels[i * 4 + 1], pixels[i * 4 + 2], bg, tolerance))
                return;

            visited[i] = true;
            queue.Enqueue(i);
        }

        for (var x = 0; x < width; x++)
        {
            Enqueue(x, 0);
            Enqueue(x, image.Height - 1);
        }

        for (var y = 0; y < image.Height; y++)
        {
            Enqueue(0, y);
            Enqueue(width - 1, y);
        }

        // Pixels are only marked, never altered, so the image stays unchanged.
        while (queue.Count > 0)
        {
            var i = queue.Dequeue();
            var x = i % width;
            var y = i / width;
            if (x > 0) Enqueue(x - 1, y);
            if (x < width - 1) Enqueue(x + 1, y);
            if (y > 0) Enqueue(x, y - 1);
            if (y < image.Height - 1) Enqueue(x, y + 1);
        }

        // Nicht vom Rand erreichte Pixel sind Motiv; ihre Hülle ist der Inhalt.
        var left = width;
        var top = image.Height;
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < width; x++)
                if (!visited[y * width + x])
                {
                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                }

        // right stays at -1 when every pixel was reached. The size test uses coordinate
        // differences, so a box from x 10 to x 17 (difference 7) is rejected.
        return right < 0 || right - left < 8 || bottom - top < 8
            ? null
            : new ContentBounds(left, top, right, bottom);
    }

    /// <summary>
    /// Corners are inclusive pixel coordinates, so X1 and Y1 are the last content column and row.
    /// </summary>
    public readonly record struct ContentBounds(int X0, int Y0, int X1, int Y1)
    {
        /// <summary>Liegt der Inhalt mit der Kante am Bildrand?</summary>
        public bool TouchesEdge(int width, int height) =>
            X0 <= 0 || Y0 <= 0 || X1 >= width - 1 || Y1 >= height - 1;
    }

    private static bool Matches(int b, int g, int r, (int B, int G, int R) bg, int tolerance) =>
        Math.Abs(b - bg.B) <= tolerance && Math.Abs(g - bg.G) <= tolerance && Math.Abs(r - bg.R) <= tolerance;

    private static int Median(IEnumerable<int> values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        return sorted[sorted.Length / 2];
    }
}
