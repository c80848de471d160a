/*
 * Guesses whether a livery image is painted with a two-colour linear gradient or with repeating
 * stripes, and at what angle. Detect shrinks the image to a square raster and, for every angle
 * from 0 to 165 degrees in 15-degree steps, ProjectBins averages pixel colours into slices along
 * that direction. ScoreGradient and ScoreStripes each rate those slices, and the best result of
 * each kind is kept. A stripe result wins if it reaches 0.75; otherwise a gradient result needs
 * 0.85; otherwise Kind None is returned. An optional manifest mask limits which pixels take part.
 */
using ImageMagick;

namespace RacePaintShop.Core;

/// <summary>
/// ผลตรวจลายเติมสีของรูป: ชนิด (gradient/stripes), สองสี, มุม, ความกว้างแถบ และความมั่นใจ
/// </summary>
public sealed record DetectedFill(DetectedFillKind Kind, RgbColor ColorA, RgbColor ColorB, double AngleDeg, int StripeWidthPx, double Confidence);

public static class FillDetector
{
    /// <summary>
    /// Size is the side of the square working raster, so the mask from TryPaintableMask is indexed
    /// as y * Size + x. Bins is the number of slices each projection is cut into.
    /// </summary>
    const int Size = 256, Bins = 64;

    /// <summary>panel mask จาก manifest — ไม่มี mask = ทั้งรูป</summary>
    public static DetectedFill Detect(string liveryPath, TemplateManifest? manifest = null)
    {
        using var m = new MagickImage(liveryPath);
        // Ignoring aspect ratio makes the resized pixels line up one-to-one with the Size×Size
        // mask. Angles are therefore measured in the stretched square.
        m.Resize(new MagickGeometry(Size, Size) { IgnoreAspectRatio = true });
        var raster = RasterImage.FromMagick(m);
        var mask = LiveryDecomposer.TryPaintableMask(manifest, Size);
        var none = new DetectedFill(DetectedFillKind.None, default, default, 0, 0, 0);
        double bestG = 0, bestS = 0;
        DetectedFill? bestGrad = null, bestStri = null;
        // Only half a turn is tried, because the opposite direction gives the same bins in reverse
        // order.
        for (int deg = 0; deg < 180; deg += 15)
        {
            var (bins, counts, tRange) = ProjectBins(raster, mask, deg);
            var g = ScoreGradient(bins, counts, deg);
            // Strict comparison means a tie keeps the earlier angle.
            if (g is not null && g.Confidence > bestG) { bestG = g.Confidence; bestGrad = g; }
            var s = ScoreStripes(bins, counts, deg, tRange);
            if (s is not null && s.Confidence > bestS) { bestS = s.Confidence; bestStri = s; }
        }
        // Stripes are checked first, so a stripe score of 0.75 wins even over a higher gradient
        // score.
        if (bestStri is not null && bestS >= 0.75) return bestStri;
        if (bestGrad is not null && bestG >= 0.85) return bestGrad;
        return none;
    }

    /// <summary>
    /// Projects each unmasked pixel onto the unit vector at angleDeg (t = x·cos + y·sin) and
    /// rescales t so that the masked extent spans 0..Bins. Returns per-bin mean colour, per-bin
    /// pixel counts, and the span of t in raster pixels. Example: at 0 degrees with no mask, t runs
    /// 0..255, so each bin covers about four columns.
    /// </summary>
    static (double[][] Bins, int[] Counts, double tRange) ProjectBins(RasterImage raster, bool[]? mask, double angleDeg)
    {
        var th = angleDeg * Math.PI / 180.0;
        var ct = Math.Cos(th);
        var st = Math.Sin(th);
        var pixels = raster.Pixels;
        // The first pass measures the extent over every masked pixel, including nearly transparent
        // ones that the second pass skips.
        double tMin = double.MaxValue, tMax = double.MinValue;
        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
            {
                if (mask is not null && !mask[y * Size + x]) continue;
                var t = x * ct + y * st;
                if (t < tMin) tMin = t;
                if (t > tMax) tMax = t;
            }
        // An empty or single-pixel mask gives empty arrays; ValidBins then yields no bins and both
        // scorers return null.
        if (tMax <= tMin) return ([], [], 0);
        var tRange = tMax - tMin;

        var sums = new double[Bins][];
        for (var i = 0; i < Bins; i++) sums[i] = new double[3];
        var counts = new int[Bins];

        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
            {
                if (mask is not null && !mask[y * Size + x]) continue;
                // Each pixel takes four bytes; byte 2 is read as red, 1 as green, 0 as blue and 3
                // as alpha.
                var i = (y * Size + x) * 4;
                if (pixels[i + 3] < 16) continue;
                var t = (x * ct + y * st - tMin) / tRange * Bins;
                // The pixel at tMax maps to exactly Bins, so the clamp keeps it in the last bin.
                var bin = (int)Math.Clamp(t, 0, Bins - 1);
                sums[bin][0] += pixels[i + 2];  // R
                sums[bin][1] += pixels[i + 1];  // G
                sums[bin][2] += pixels[i];      // B
                counts[bin]++;
            }

        // Sums are turned into means in place; empty bins stay at zero and are later dropped by
        // ValidBins.
        for (var i = 0; i < Bins; i++)
            if (counts[i] > 0)
                for (var c = 0; c < 3; c++)
                    sums[i][c] /= counts[i];

        return (sums, counts, tRange);
    }

    /// <summary>
    /// Fits a straight line to each channel against bin position. Confidence is the average R² of
    /// the three fits, weighted by each channel's range, so a channel that barely changes hardly
    /// counts. ColorA is the fitted colour at position 0 and ColorB the fitted colour at position
    /// 1.
    /// </summary>
    static DetectedFill? ScoreGradient(double[][] bins, int[] counts, double angleDeg)
    {
        var valid = ValidBins(bins, counts);
        if (valid.Count < 8) return null;
        double weightedR2Sum = 0, weightSum = 0;
        var startRgb = new double[3];
        var endRgb = new double[3];
        for (var c = 0; c < 3; c++)
        {
            var ts = valid.Select(v => v.T).ToArray();
            var ys = valid.Select(v => v.RGB[c]).ToArray();
            var (slope, intercept, r2) = LinearFit(ts, ys);
            var range = ys.Max() - ys.Min();
            weightedR2Sum += r2 * range;
            weightSum += range;
            startRgb[c] = Math.Clamp(intercept, 0, 255);
            // T runs from 0 to 1, so intercept + slope is the fitted colour at the far end. Both
            // ends are clamped to the byte range.
            endRgb[c] = Math.Clamp(intercept + slope, 0, 255);
        }
        // A total range under 1 means every channel is flat, i.e. a uniform fill.
        if (weightSum < 1) return null;
        var confidence = weightedR2Sum / weightSum;
        var colorA = new RgbColor((byte)startRgb[0], (byte)startRgb[1], (byte)startRgb[2]);
        var colorB = new RgbColor((byte)endRgb[0], (byte)endRgb[1], (byte)endRgb[2]);
        // End colours closer than 50 in RGB distance are not treated as a gradient.
        if (ColorDistance(colorA, colorB) < 50) return null;

        return new DetectedFill(
            DetectedFillKind.Gradient,
            colorA,
            colorB,
            angleDeg,
            0,
            Math.Clamp(confidence, 0, 1));
    }

    /// <summary>
    /// Splits bins into bright and dark by median luma and groups consecutive same-side bins into
    /// runs. The score measures how evenly sized the inner runs are.
    /// </summary>
    static DetectedFill? ScoreStripes(double[][] bins, int[] counts, double angleDeg, double tRangePx)
    {
        var valid = ValidBins(bins, counts);
        if (valid.Count < 12) return null;

        var lums = valid.Select(v => 0.299 * v.RGB[0] + 0.587 * v.RGB[1] + 0.114 * v.RGB[2]).ToArray();
        // For an even count this takes the upper middle value. Bins equal to the median count as
        // bright.
        double median = lums.OrderBy(v => v).ElementAt(lums.Length / 2);

        var runs = new List<(bool High, int Len)>();
        foreach (var lum in lums)
        {
            var high = lum >= median;
            if (runs.Count > 0 && runs[^1].High == high) runs[^1] = (high, runs[^1].Len + 1);
            else runs.Add((high, 1));
        }
        var switchCount = runs.Count - 1;
        // At least 4 switches means at least 5 runs, so the core below always drops both edge
        // runs.
        if (switchCount < 4) return null;

        // ตัด run แรก/สุดท้ายทิ้ง เพราะถูกขอบ panel ตัด
        var core = runs.Count > 2 ? runs.Skip(1).Take(runs.Count - 2).ToList() : runs;
        var avgRun = core.Average(r => r.Len);
        // An average core run shorter than 2 bins is treated as noise.
        if (avgRun < 2) return null;
        var variance = core.Average(r => Math.Pow(r.Len - avgRun, 2));
        var stddev = Math.Sqrt(variance);

        // This is one minus the coefficient of variation. Core runs 4, 4, 4 give stddev 0 and
        // confidence 1; runs 2 and 6 give average 4, stddev 2 and confidence 0.5.
        var confidence = Math.Clamp(1.0 - stddev / avgRun, 0, 1);

        // สีเฉลี่ยของกลุ่มมืด/สว่าง
        var sumDark = new double[3];
        var sumBright = new double[3];
        int nDark = 0, nBright = 0;
        for (var i = 0; i < valid.Count; i++)
        {
            // Colours are grouped by the same median test as the runs, over all valid bins
            // including the edge runs.
            if (lums[i] >= median)
            {
                for (var c = 0; c < 3; c++) sumBright[c] += valid[i].RGB[c];
                nBright++;
            }
            else
            {
                for (var c = 0; c < 3; c++) sumDark[c] += valid[i].RGB[c];
                nDark++;
            }
        }
        if (nBright == 0 || nDark == 0) return null;
        var darkColor = new RgbColor((byte)(sumDark[0] / nDark), (byte)(sumDark[1] / nDark), (byte)(sumDark[2] / nDark));
        var brightColor = new RgbColor((byte)(sumBright[0] / nBright), (byte)(sumBright[1] / nBright), (byte)(sumBright[2] / nBright));
        if (ColorDistance(darkColor, brightColor) < 60) return null;

        // แปลงความยาว run กลับเป็น width จริง ตามสัดส่วน tRange
        var scaledPx = Math.Clamp(avgRun * (tRangePx / Bins) * 4, 8, 512);
        // Fewer than 6 switches scales the score down; 4 switches multiplies it by about 0.67.
        var regularity = confidence * Math.Min(1.0, switchCount / 6.0);

        return new DetectedFill(
            DetectedFillKind.Stripes,
            darkColor,
            brightColor,
            angleDeg,
            (int)scaledPx,
            Math.Clamp(regularity, 0, 1));
    }

    /// <summary>bin ที่มี pixel มากพอ (ตัด bin นอก panel)</summary>
    static List<(double T, double[] RGB)> ValidBins(double[][] bins, int[] counts)
    {
        var result = new List<(double, double[])>();
        if (bins.Length == 0) return result;
        // Integer division keeps the threshold at least 4 pixels, or one sixth of the average bin
        // count. A full unmasked 256×256 raster averages 1024 pixels per bin, giving a threshold
        // of 170.
        var binMinCoverage = Math.Max(4, counts.Sum() / Bins / 6);
        for (var i = 0; i < bins.Length; i++)
        {
            if (counts[i] < binMinCoverage) continue; // outside panel
            // T is the bin centre in 0..1 from the original index, so dropped bins leave gaps
            // rather than shifting later positions.
            result.Add(((i + 0.5) / Bins, bins[i]));
        }
        return result;
    }

    /// <returns>(slope, intercept, R²)</returns>
    static (double Slope, double Intercept, double R2) LinearFit(double[] xs, double[] ys)
    {
        // Ordinary least squares; R² is the squared Pearson correlation of xs and ys.
        int n = xs.Length;
        double meanX = xs.Average(), meanY = ys.Average();
        double num = 0, denX = 0, denY = 0;
        for (var i = 0; i < n; i++)
        {
            num += (xs[i] - meanX) * (ys[i] - meanY);
            denX += (xs[i] - meanX) * (xs[i] - meanX);
            denY += (ys[i] - meanY) * (ys[i] - meanY);
        }
        // Constant inputs give a flat line through the mean with R² 0.
        if (denX < 1e-9 || denY < 1e-9) return (0, meanY, 0);
        var slope = num / denX;
        var r2 = (num * num) / (denX * denY);
        return (slope, meanY - slope * meanX, r2);
    }

    /// <summary>
    /// Euclidean distance in RGB space, from 0 up to about 441.7.
    /// </summary>
    static double ColorDistance(RgbColor a, RgbColor b)
    {
        double dr = a.R - b.R, dg = a.G - b.G, db = a.B - b.B;
        return Math.Sqrt(dr * dr + dg * dg + db * db);
    }
}
