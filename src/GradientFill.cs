namespace RacePaintShop.Core;

/// <summary>
/// Erzeugt Farbverläufe als PNG in Canvas-Größe, optional auf eine Panel-Maske zugeschnitten.
/// </summary>
public static class GradientFill
{
    /// <summary>
    /// Verlauf zwischen zwei Endfarben <paramref name="a"/> und <paramref name="b"/>, je Endfarbe optional
    /// transparent, mit Richtung(en), Spiegelung, Balance und optionalen Stufenbreiten.
    /// </summary>
    public static byte[] BuildPng(
        RgbColor a,
        RgbColor b,
        IReadOnlyList<double> anglesDeg,
        bool mirror = false,
        int size = 1024,
        byte[]? maskPng = null,
        bool aTransparent = false,
        bool bTransparent = false,
        double balance = 0.5,
        IReadOnlyList<double>? stepWidths = null)
    {
        if (anglesDeg is null || anglesDeg.Count == 0) anglesDeg = new[] { 0.0 };

        // Balance: Lage des 50%-Punkts zwischen den beiden Endfarben.
        balance = Math.Clamp(balance, 0.02, 0.98);

        // Eine transparente Endfarbe übernimmt die Farbe der anderen Endfarbe mit Deckkraft 0.
        var top = aTransparent ? b : a;
        var bot = bTransparent ? a : b;
        double tA = aTransparent ? 0 : 255;
        double bA = bTransparent ? 0 : 255;

        // Panel-Bounds aus der Maske; sonst das ganze Bild.
        int x0 = 0, y0 = 0, x1 = size - 1, y1 = size - 1;
        if (maskPng is not null && TryMaskBounds(maskPng, size, out var bx0, out var by0, out var bx1, out var by1))
        {
            x0 = bx0; y0 = by0; x1 = bx1; y1 = by1;
        }

        // Gemittelte Richtung aller Winkel.
        double nx = 0, ny = 0;
        foreach (var deg in anglesDeg)
        {
            double rad = deg * Math.PI / 180.0;
            nx += Math.Cos(rad);
            ny += Math.Sin(rad);
        }
        // Opposing angles cancel, e.g. 0° and 180° give nx≈0, ny≈0. The length then falls below
        // 1e-6 and the anchor-distance branch runs.
        double len = Math.Sqrt(nx * nx + ny * ny);

        var n = new double[size * size];
        if (len > 1e-6)
        {
            // Projektion auf die Richtung, normiert über die vier Panelecken.
            var proj = new double[]
            {
                x0 * nx + y0 * ny, x1 * nx + y0 * ny, x0 * nx + y1 * ny, x1 * nx + y1 * ny,
            };
            // The corner projections map the panel box onto 0…1. Pixels outside the box clamp to 0
            // or 1.
            double projMin = proj.Min();
            double projRange = proj.Max() - projMin;
            if (projRange == 0) projRange = 1;

            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    double t = (x * nx + y * ny - projMin) / projRange;
                    // Mirror folds t: ends 0 and 1 become 1 and the middle becomes 0, so the
                    // second colour sits at both ends.
                    if (mirror) t = Math.Abs(t * 2 - 1);
                    n[y * size + x] = Math.Clamp(t, 0, 1);
                }
        }
        else
        {
            // Die Richtungen heben sich auf: für jede Richtung die Entfernung zu ihrem Anker,
            // pro Pixel die kleinste, normiert auf die größte.
            var anchorDist = anglesDeg
                .Select(deg => AnchorDistance(deg, x0, y0, x1, y1))
                .ToArray();
            double rangeMax = 0;
            var raw = new double[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    double min = double.MaxValue;
                    foreach (var dist in anchorDist)
                        min = Math.Min(min, dist(x, y));
                    raw[y * size + x] = min;
                    if (min > rangeMax) rangeMax = min;
                }
            if (rangeMax == 0) rangeMax = 1;
            for (int i = 0; i < raw.Length; i++)
            {
                // The pixel nearest an anchor gets t=1 and the farthest gets t=0. Mirror swaps
                // this.
                double t = 1.0 - raw[i] / rangeMax;
                if (mirror) t = 1.0 - t;
                n[i] = Math.Clamp(t, 0, 1);
            }
        }

        // Stufen: je Band ein weicher Übergang mit der angegebenen Breite; Breite 0 = harte Kante.
        var steps = stepWidths is { Count: > 0 }
            ? stepWidths.Select(v => Math.Clamp(v, 0, 1)).ToArray()
            : new[] { 0.5 };
        int stepCount = steps.Length;
        var outBytes = new byte[size * size * 4];
        for (int i = 0; i < n.Length; i++)
        {
            // Bends n so that n=balance lands on g=0.5. With balance 0.25: n=0.125→0.25,
            // n=0.25→0.5, n=0.625→0.75.
            double g = n[i] < balance
                ? 0.5 * n[i] / balance
                : 0.5 + 0.5 * (n[i] - balance) / (1.0 - balance);
            g = Math.Clamp(g, 0, 1);
            // The clamp keeps g=1 in the last band. With 3 steps, g=0.5 → 1.5 → band 1, fill 0.5.
            int band = Math.Clamp((int)(g * stepCount), 0, stepCount - 1);
            double fill = g * stepCount - band;
            double bw = steps[band] * 0.5;
            double f;
            if (bw <= 0.001)
                f = fill < 0.5 ? 0 : 1; // harte Kante
            else
            {
                // The ramp is centred on fill 0.5 and spans the band's step width. Width 0.5 gives
                // bw 0.25, rising from fill 0.25 to 0.75.
                f = Math.Clamp((fill - (0.5 - bw)) / (2 * bw), 0, 1);
                f = f * f * (3 - 2 * f); // SmoothStep
            }
            // Each band adds 1/stepCount. With the default single step of 0.5, g<0.25 is the first
            // colour and g>0.75 the second.
            double pos = (band + f) / stepCount; // 0 = erste Endfarbe … 1 = zweite Endfarbe
            int o = i * 4;
            outBytes[o] = (byte)Math.Round(top.R + (bot.R - top.R) * pos);
            outBytes[o + 1] = (byte)Math.Round(top.G + (bot.G - top.G) * pos);
            outBytes[o + 2] = (byte)Math.Round(top.B + (bot.B - top.B) * pos);
            outBytes[o + 3] = (byte)Math.Round(tA + (bA - tA) * pos);
        }

        // Pixels are one byte per channel in RGBA order, matching StorageType.Char and the "RGBA"
        // map.
        using var img = new ImageMagick.MagickImage();
        img.ReadPixels(outBytes, new ImageMagick.PixelReadSettings(
            (uint)size, (uint)size, ImageMagick.StorageType.Char, "RGBA"));
        var png = img.ToByteArray(ImageMagick.MagickFormat.Png);

        // Maskenschnitt: nichts außerhalb vom Panel.
        return maskPng is null ? png : RacePaintShop.Core.Ai.PanelMask.ClipMultiply(png, maskPng);
    }

    /// <summary>
    /// Verlauf über beliebig viele Farbstopps mit Deckkraft, Modus linear/radial/konisch, Wiederholen
    /// und Mittelpunkt (radial/konisch).
    /// <paramref name="repeat"/> = Anzahl der Wiederholungen des Verlaufs.
    /// </summary>
    /// <param name="angleDeg">
    /// LINEAR: Richtungswinkel. KONISCH: Startwinkel. RADIAL: nicht verwendet.
    /// </param>
    public static byte[] BuildStopsPng(
        IReadOnlyList<GradStop> stops,
        GradMode mode,
        double angleDeg,
        double centerX = 0.5,
        double centerY = 0.5,
        int repeat = 0,
        int size = 1024,
        byte[]? maskPng = null)
    {
        // Without stops, one opaque white stop is used. Sorting by Pos lets Sample scan
        // neighbouring pairs.
        var pts = (stops is { Count: > 0 } ? stops : new[] { new GradStop(new RgbColor(255, 255, 255), 0, 1) })
            .OrderBy(s => s.Pos)
            .ToArray();

        // Panel-Bounds aus der Maske; sonst das ganze Bild.
        int x0 = 0, y0 = 0, x1 = size - 1, y1 = size - 1;
        if (maskPng is not null && TryMaskBounds(maskPng, size, out var bx0, out var by0, out var bx1, out var by1))
        {
            x0 = bx0; y0 = by0; x1 = bx1; y1 = by1;
        }

        // The centre is relative to the panel box, so 0.5 is the middle of the box and not of the
        // canvas.
        double cx = x0 + Math.Clamp(centerX, 0, 1) * (x1 - x0);
        double cy = y0 + Math.Clamp(centerY, 0, 1) * (y1 - y0);
        double rad = angleDeg * Math.PI / 180.0;
        double nx = Math.Cos(rad), ny = Math.Sin(rad);

        // Linear: Projektion auf die Richtung, normiert auf die Panelbox.
        var proj = new[]
        {
            x0 * nx + y0 * ny, x1 * nx + y0 * ny, x0 * nx + y1 * ny, x1 * nx + y1 * ny,
        };
        double projMin = proj.Min();
        double range = proj.Max() - projMin;
        if (range == 0) range = 1;

        // Radial: Distanz zum Mittelpunkt, normiert auf die entfernteste Panelecke.
        double radialRange = Math.Max(
            Math.Max(H(x0 - cx, y0 - cy), H(x1 - cx, y0 - cy)),
            Math.Max(H(x0 - cx, y1 - cy), H(x1 - cx, y1 - cy)));
        // Guards a single-pixel box, where every corner distance is 0.
        if (radialRange < 1e-6) radialRange = 1;

        // repeat 0 and 1 both draw the gradient once.
        int reps = Math.Max(1, repeat);
        var px = new byte[size * size * 4];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Conic measures turns from the start angle. "+1" and Frac keep the value in
                // [0,1), e.g. −90° with start 0 → 0.75. Radial values beyond the farthest panel
                // corner clamp to 1.
                double t = mode switch
                {
                    GradMode.Radial => H(x - cx, y - cy) / radialRange,
                    GradMode.Conic => Frac((Math.Atan2(y - cy, x - cx) * (180.0 / Math.PI) - angleDeg) / 360.0 + 1),
                    _ => (x * nx + y * ny - projMin) / range,
                };
                // Sawtooth: with reps 3, t=0.5 → 0.5, and t=1 wraps to 0, the first stop.
                if (reps > 1) t = Frac(t * reps);
                var (r, gCol, b, a) = Sample(pts, Math.Clamp(t, 0, 1));
                int o = (y * size + x) * 4;
                px[o] = r; px[o + 1] = gCol; px[o + 2] = b; px[o + 3] = a;
            }

        using var img = new ImageMagick.MagickImage();
        img.ReadPixels(px, new ImageMagick.PixelReadSettings(
            (uint)size, (uint)size, ImageMagick.StorageType.Char, "RGBA"));
        var png = img.ToByteArray(ImageMagick.MagickFormat.Png);
        return maskPng is null ? png : RacePaintShop.Core.Ai.PanelMask.ClipMultiply(png, maskPng);
    }

    /// <summary>Nachkommaanteil: v − ⌊v⌋.</summary>
    private static double Frac(double v) => v - Math.Floor(v);

    private static (byte r, byte g, byte b, byte a) Sample(GradStop[] pts, double t)
    {
        // Before the first or after the last stop the end colour holds.
        if (t <= pts[0].Pos) return Rgba(pts[0]);
        if (t >= pts[^1].Pos) return Rgba(pts[^1]);
        for (int i = 0; i < pts.Length - 1; i++)
        {
            var s0 = pts[i];
            var s1 = pts[i + 1];
            if (t < s0.Pos || t > s1.Pos) continue;
            double span = s1.Pos - s0.Pos;
            // Stops at the same position give f=0, a hard jump.
            double f = span <= 1e-9 ? 0 : (t - s0.Pos) / span;
            return (
                (byte)Math.Round(s0.Color.R + (s1.Color.R - s0.Color.R) * f),
                (byte)Math.Round(s0.Color.G + (s1.Color.G - s0.Color.G) * f),
                (byte)Math.Round(s0.Color.B + (s1.Color.B - s0.Color.B) * f),
                (byte)Math.Round((s0.Alpha + (s1.Alpha - s0.Alpha) * f) * 255));
        }
        return Rgba(pts[^1]);
    }

    private static (byte r, byte g, byte b, byte a) Rgba(GradStop s) =>
        (s.Color.R, s.Color.G, s.Color.B, (byte)Math.Round(Math.Clamp(s.Alpha, 0, 1) * 255));

    /// <summary>
    /// Enger Panel-Bereich der Maske (Rotkanal, >128 = Panel) als Ganzzahlbox; die Maske wird dazu auf
    /// die Canvas-Größe gebracht. Liefert false, wenn die Maske leer ist → Aufrufer nimmt das Gesamtbild.
    /// </summary>
    private static bool TryMaskBounds(byte[] maskPng, int size, out int x0, out int y0, out int x1, out int y1)
    {
        x0 = y0 = 0; x1 = y1 = size - 1;
        using var m = new ImageMagick.MagickImage(maskPng);
        // The aspect ratio is ignored so mask indices line up with canvas pixels.
        if ((int)m.Width != size || (int)m.Height != size)
            m.Resize(new ImageMagick.MagickGeometry((uint)size, (uint)size) { IgnoreAspectRatio = true });
        // One byte per pixel from the red channel, indexed y*size+x.
        var grayscale = m.GetPixels().ToByteArray("R");
        if (grayscale is null) return false;

        int minX = size, minY = size, maxX = -1, maxY = -1;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (grayscale[y * size + x] > 128)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
        // No pixel above 128, so the caller uses the whole image.
        if (maxX < 0) return false;
        x0 = minX; y0 = minY; x1 = maxX; y1 = maxY;
        return true;
    }

    /// <summary>
    /// Entfernung eines Pixels zum Anker einer Richtung: bei den acht Kompassrichtungen zur jeweiligen
    /// Panelkante bzw. -ecke, sonst zum Punkt auf der Panelbox in Richtung des Winkels.
    /// </summary>
    private static Func<int, int, double> AnchorDistance(double deg, int x0, int y0, int x1, int y1)
    {
        // Normalises into [0,360), e.g. −90 → 270. Only exact multiples of 45 hit the edge and
        // corner cases.
        deg = ((deg % 360) + 360) % 360;
        return deg switch
        {
            0 => (x, _) => x1 - x,
            180 => (x, _) => x - x0,
            90 => (_, y) => y1 - y,
            270 => (_, y) => y - y0,
            45 => (x, y) => H(x1 - x, y1 - y),
            135 => (x, y) => H(x - x0, y1 - y),
            225 => (x, y) => H(x - x0, y - y0),
            315 => (x, y) => H(x1 - x, y - y0),
            // Sonstige Winkel: Entfernung zum Punkt auf der Ellipse um die Panelbox.
            _ => (x, y) =>
            {
                double rad = deg * Math.PI / 180.0;
                // A point on the ellipse inscribed in the panel box, e.g. 0° → middle of the right
                // edge.
                double gx = x0 + (0.5 + 0.5 * Math.Cos(rad)) * (x1 - x0);
                double gy = y0 + (0.5 + 0.5 * Math.Sin(rad)) * (y1 - y0);
                return H(x - gx, y - gy);
            },
        };
    }

    internal static double H(double a, double b) => Math.Sqrt(a * a + b * b);

    /// <summary>Ein Farbstopp: Farbe, Position 0…1, Deckkraft 0…1.</summary>
    public readonly record struct GradStop(RgbColor Color, double Pos, double Alpha);

    public enum GradMode { Linear, Radial, Conic }
}
