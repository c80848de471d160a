/*
 * Renders a square RGBA stripe or pattern image from a list of colour bands and returns it as PNG
 * bytes. BuildPng turns the band widths into a cumulative offset table. It takes the frame and
 * centre from the mask's bounding box, found by TryMaskBounds. For each pixel it then computes
 * rotated "along" and "across" coordinates, picks a band for the chosen style through locateBand,
 * cumulativeBand or Wobble, and writes either a flat or an interpolated colour. Pixels that no
 * branch paints keep zero bytes and stay fully transparent. The buffer is encoded as PNG and, when
 * a mask is given, passed with it to ClipMultiply.
 */
namespace RacePaintShop.Core;

using ImageMagick;

/// <summary>
/// Fills a square image with rotated, repeating parallel stripes (plus a few pattern
/// styles) built from a list of colour bands. Band widths form a cumulative table;
/// a gradient band interpolates towards the next band's colour. Writes the finished
/// RGBA pixel buffer to PNG bytes, optionally clipped to the paint-booth mask.
/// </summary>
public static class StripeFill
{
    public static byte[] BuildPng(
        IReadOnlyList<StripeBand> bands, double angleDeg, int size = 1024, byte[]? maskPng = null,
        StripeStyle style = StripeStyle.Straight, double amplitudeFactor = 1.0, double crossScale = 1.0,
        bool patternFade = false, double fadeFrom = 1.0, double fadeTo = 0.0,
        double fadeOpacityFrom = 1.0, double fadeOpacityTo = 1.0,
        string? text = null, string? fontFamily = null, bool textBold = false, bool textItalic = false,
        int repeatCount = 0, double skewDeg = 0)
    {
        // Shear of the along-travel coordinate (stacks on rotation).
        double tanSkew = Math.Tan(Math.Clamp(skewDeg, -80, 80) * Math.PI / 180.0);
        // Null or empty input becomes one black band of width 96, so n is at least 1 and the later
        // modulo and division by n and total are defined.
        if (bands == null || bands.Count == 0)
        {
            bands = [new StripeBand(new RgbColor(0, 0, 0), 96)];
        }

        int n = bands.Count;
        int[] widths = new int[n];
        double[] cum = new double[n + 1];
        double total = 0;
        // cum[i] is the start offset of band i, and widths below 1 are raised to 1; widths 10, 20,
        // 30 give cum 0, 10, 30, 60 and total 60.
        for (int i = 0; i < n; i++)
        {
            widths[i] = Math.Max(1, bands[i].Width);
            cum[i] = total;
            total += widths[i];
        }

        cum[n] = total;
        if (total < 1)
        {
            total = 1;
        }

        // period is the mean band width, 60 / 3 = 20 in that example, and sizes the wave
        // amplitude, the grid, dot and hexagon lattices and the herringbone zones.
        double period = total / n;

        // Bounds of the mask; the stripes are measured from its corner and centre.
        int maskMinX = 0;
        int maskMinY = 0;
        int maskMaxX = size - 1;
        int maskMaxY = size - 1;
        double cxc = size / 2.0;
        double cyc = size / 2.0;
        // With no mask, or a mask with no light pixel, the frame is the whole square and the
        // centre is size / 2.
        if (maskPng != null && TryMaskBounds(maskPng, size, out int mx0, out int my0, out int mx1, out int my1))
        {
            maskMinX = mx0;
            maskMinY = my0;
            maskMaxX = mx1;
            maskMaxY = my1;
            cxc = (mx0 + mx1) / 2.0;
            cyc = (my0 + my1) / 2.0;
        }

        // The along axis (cosA, sinA) is the across axis (cosG, sinG) turned 90 degrees; at angle
        // 0 along is y minus maskMinY, so bands change down the image as horizontal stripes.
        double angleRad = angleDeg * Math.PI / 180.0;
        double cosA = -Math.Sin(angleRad);
        double sinA = Math.Cos(angleRad);
        double cosG = Math.Cos(angleRad);
        double sinG = Math.Sin(angleRad);
        // Along coordinate of the mask centre, sheared by the skew like every pixel's; linear step
        // repeats are centred on it.
        double cu = ((cxc - maskMinX) * cosA) + ((cyc - maskMinY) * sinA)
            + (tanSkew * (((cxc - maskMinX) * cosG) + ((cyc - maskMinY) * sinG)));
        // Half the painted length of a linear step repeat; repeatCount 3 with total 60 gives 90,
        // so along within 90 of cu is kept.
        double repeatShift = repeatCount > 0 ? (repeatCount * total) / 2.0 : 0;

        // Diamonds and rings are measured outward from the centre, so their repeat is limited by
        // radius rather than by an along window.
        bool repeatAroundCenter = style is StripeStyle.Diamonds or StripeStyle.Rings;
        double fadeF0 = Math.Clamp(fadeFrom, 0, 1);
        double fadeF1 = Math.Clamp(fadeTo, 0, 1);

        // Range of the mask across the stripes, so the fade runs evenly over the
        // whole design rather than per band.
        double acrossMin = double.MaxValue;
        double acrossMax = double.MinValue;
        // across is linear in x and y, so its extremes over the mask box lie at the four corners.
        foreach ((int cxp, int cyp) in new[] { (maskMinX, maskMinY), (maskMaxX, maskMinY), (maskMinX, maskMaxY), (maskMaxX, maskMaxY) })
        {
            double a = ((cxp - maskMinX) * cosG) + ((cyp - maskMinY) * sinG);
            if (a < acrossMin)
            {
                acrossMin = a;
            }

            if (a > acrossMax)
            {
                acrossMax = a;
            }
        }

        // The floor keeps the fade division finite when the box has no extent across the stripes,
        // such as a one-pixel mask.
        double acrossRange = Math.Max(1e-6, acrossMax - acrossMin);
        double opF0 = Math.Clamp(fadeOpacityFrom, 0, 1);
        double opF1 = Math.Clamp(fadeOpacityTo, 0, 1);
        // fadeAlong maps across to 0..1 over the mask box; gradCoord and fadeOpacity blend
        // linearly between their from and to values, so fadeFrom 1 and fadeTo 0 give 0.5 halfway
        // across.
        double fadeAlong(double ax) => Math.Clamp((ax - acrossMin) / acrossRange, 0, 1);
        double gradCoord(double ax) => fadeF0 + ((fadeF1 - fadeF0) * fadeAlong(ax));
        double fadeOpacity(double ax) => opF0 + ((opF1 - opF0) * fadeAlong(ax));
        int cumulativeBand(double coord)
        {
            // C# % keeps the sign of coord, so negatives are lifted into [0, total); with total
            // 60, coord -5 becomes 55 and lands in band 2.
            double m = coord % total;
            if (m < 0)
            {
                m += total;
            }

            for (int i = 0; i < n; i++)
            {
                if (m < cum[i + 1])
                {
                    return i;
                }
            }

            // Reached only if m is not below cum[n].
            return n - 1;
        }

        (int Band, double T) locateBand(double coord)
        {
            double m = coord % total;
            if (m < 0)
            {
                m += total;
            }

            for (int i = 0; i < n; i++)
            {
                if (m < cum[i + 1])
                {
                    // T is the fractional position inside the band; m = 25 in band 1 (10 to 30)
                    // gives (1, 0.75), which drives gradient bands.
                    return (i, (m - cum[i]) / widths[i]);
                }
            }

            // Same fallback as cumulativeBand, reporting the end of the last band.
            return (n - 1, 1);
        }

        // Wave amplitude is 60% of the period times the factor, with a negative factor treated as
        // 0; the wavelength is at least four periods or 32 px, and crossScale is held to 0.1..8.
        double ampW = period * 0.6 * Math.Max(0, amplitudeFactor);
        double wavelength = Math.Max(period * 4, 32);
        double crossS = Math.Clamp(crossScale, 0.1, 8);
        double crossPeriod = period * crossS;

        // Text style: the word is rasterised once and tiled as rows across the bands.
        byte[]? rowAlpha = null;
        int rowW = 0;
        int rowH = 0;
        double spacing = 1;
        double pitch = 1;
        if (style == StripeStyle.Text)
        {
            string words = string.IsNullOrWhiteSpace(text) ? "TEXT" : text.Trim();
            // Font size comes from band 1's width, or band 0's when there is only one band, with a
            // minimum of 8 pt.
            int fontPt = Math.Max(8, widths[Math.Min(1, n - 1)]);
            try
            {
                string fam = string.IsNullOrWhiteSpace(fontFamily) ? "Arial" : fontFamily;
                string? resolved = FontResolver.Resolve(fam, textBold, textItalic);
                var settings = new MagickReadSettings
                {
                    Font = resolved ?? fam,
                    FontPointsize = fontPt,
                    FontWeight = textBold ? FontWeight.Bold : FontWeight.Normal,
                    FontStyle = textItalic ? FontStyleType.Italic : FontStyleType.Normal,
                    FillColor = MagickColors.White,
                    BackgroundColor = MagickColors.None,
                };
                using MagickImage label = new("label:" + words, settings);
                rowW = (int)label.Width;
                rowH = (int)label.Height;
                // One alpha byte per pixel, row-major with rowW per row; it is indexed by the Text
                // case below.
                rowAlpha = label.GetPixels().ToByteArray("A")!;
            }
            catch
            {
                // no usable font: rowAlpha stays null and the cells stay empty.
            }

            // Words are spaced by their width plus one font size and rows by their height plus 0.4
            // of it; when rasterising failed, rowW is 0 and spacing falls back to fontPt.
            spacing = Math.Max(1, rowW + (fontPt * 1.0));
            pitch = Math.Max(1, rowH + (fontPt * 0.4));
        }

        // Zero-filled, so every pixel skipped with continue ends up fully transparent.
        byte[] dest = new byte[size * size * 4];
        for (int pyInt = 0; pyInt < size; pyInt++)
        {
            for (int pxInt = 0; pxInt < size; pxInt++)
            {
                double px = pxInt;
                double py = pyInt;
                double along = ((px - maskMinX) * cosA) + ((py - maskMinY) * sinA);
                double across = ((px - maskMinX) * cosG) + ((py - maskMinY) * sinG);
                // Shearing along by across turns the stripes without moving the across coordinate
                // used by fades and patterns.
                if (tanSkew != 0)
                {
                    along += tanSkew * across;
                }

                // Step repeat: only the given number of periods around the mask centre
                // are painted.
                if (repeatCount > 0)
                {
                    if (repeatAroundCenter)
                    {
                        double rax = (px - cxc) * cosA + (py - cyc) * sinA;
                        double ray = (px - cxc) * cosG + (py - cyc) * sinG;
                        double r = style == StripeStyle.Diamonds ? Math.Abs(rax) + Math.Abs(ray) : Math.Sqrt(rax * rax + ray * ray);
                        // Diamonds use the sum of absolute offsets and rings the straight-line
                        // distance; pixels beyond repeatCount periods stay transparent.
                        if (r > repeatCount * total)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Pixels farther than repeatShift from the centre's along value are left
                        // blank.
                        if (Math.Abs(along - cu) > repeatShift)
                        {
                            continue;
                        }

                        // The shift maps the kept window to 0 .. repeatCount times total, so the
                        // painted run starts at the start of band 0.
                        along = along - cu + repeatShift;
                    }
                }

                int band;
                double gradT = 0;
                switch (style)
                {
                    // Along is displaced by the profile of across over the wavelength, bending
                    // each stripe; gradT comes from the displaced position.
                    case StripeStyle.Zigzag:
                    case StripeStyle.Wave:
                        // Sharp teeth for zigzag, smooth sinusoid for wave.
                        (band, gradT) = locateBand(along + (ampW * Wobble(across / wavelength, style)));
                        break;
                    case StripeStyle.Checker:
                        // Checker adds the band index along to the band index across, the latter
                        // stretched by crossS, modulo n; gradT stays 0, so gradient bands show
                        // their own colour.
                        band = (cumulativeBand(along) + cumulativeBand(across / crossS)) % n;
                        break;
                    case StripeStyle.Diamonds:
                        // Diamonds: distance of the two rotated axes summed around the centre.
                        double drx = ((px - cxc) * cosA) + ((py - cyc) * sinA);
                        double dry = ((px - cxc) * cosG) + ((py - cyc) * sinG);
                        (band, gradT) = locateBand(Math.Abs(drx) + Math.Abs(dry));
                        break;
                    // Straight distance from the centre, so the angle has no effect on rings.
                    case StripeStyle.Rings:
                        (band, gradT) = locateBand(Math.Sqrt(((px - cxc) * (px - cxc)) + ((py - cyc) * (py - cyc))));
                        break;
                    case StripeStyle.Grid:
                        // Grid: lattice lines in the second band, the interior in band 0.
                        int bi2 = Math.Min(1, n - 1);
                        // With patternFade the line thickness is the period times gradCoord, so
                        // lines grow or thin across the design; otherwise it is the width of band
                        // bi2.
                        double tLine = patternFade ? Math.Max(0.0, period * gradCoord(across)) : Math.Max(1, widths[bi2]);
                        // Floor-based remainders stay in [0, period) and [0, crossPeriod) for
                        // negative coordinates too.
                        double gGx = along - (period * Math.Floor(along / period));
                        double gGy = across - (crossPeriod * Math.Floor(across / crossPeriod));
                        band = (gGx < tLine || gGy < tLine) ? bi2 : 0;
                        break;
                    case StripeStyle.Dots:
                        // Dots: a round dot centred on each lattice node, cycling the other bands.
                        double gFx = Math.Round(along / period) * period;
                        double gFy = Math.Round(across / crossPeriod) * crossPeriod;
                        double gr = Math.Sqrt(((along - gFx) * (along - gFx)) + ((across - gFy) * (across - gFy)));
                        int nodeS = (int)Math.Round(along / period) + (int)Math.Round(across / crossPeriod);
                        // Positive modulo over bands 1..n-1; with n 4, nodeS -1 gives ((-1 % 3) +
                        // 3) % 3 = 2, so band 3.
                        int dotBand = n > 1 ? 1 + (((nodeS % (n - 1)) + (n - 1)) % (n - 1)) : 0;
                        // With fade, the radius is half the cell diagonal scaled by gradCoord at
                        // the node's across; otherwise it is half the dot band's width, at least
                        // 0.5.
                        double dotR = patternFade ? 0.5 * Math.Sqrt((period * period) + (crossPeriod * crossPeriod)) * gradCoord(gFy) : Math.Max(0.5, widths[dotBand] * 0.5);
                        band = gr < dotR ? dotBand : 0;
                        break;
                    case StripeStyle.Hexagon:
                        // Hexagon tiling: axial coordinates with cube rounding; the outline
                        // is band 0, the cells cycle the other bands.
                        double hexS = Math.Max(2, period / 1.5);
                        // hexH is the inradius of a hexagon with circumradius hexS, the distance
                        // from a centre to an edge.
                        double hexH = Math.Sqrt(3.0) / 2 * hexS;
                        // Fractional axial coordinates; across is divided by crossS so hexagons
                        // stretch with the cross scale.
                        double au = (2.0 / 3 * along) / hexS;
                        double av = ((-1.0 / 3 * along) + (Math.Sqrt(3) / 3 * across / crossS)) / hexS;
                        double cq = au;
                        double cr = av;
                        double cs = -au - av;
                        double rq = Math.Round(cq);
                        double rr = Math.Round(cr);
                        double rs = Math.Round(cs);
                        double dq = Math.Abs(rq - cq);
                        double dr = Math.Abs(rr - cr);
                        double ds = Math.Abs(rs - cs);
                        // Cube rounding recomputes whichever component rounded worst from the
                        // other two, keeping q + r + s = 0 so the cell is the correct hexagon.
                        if (dq > dr && dq > ds)
                        {
                            rq = -rr - rs;
                        }
                        else if (ds > dr)
                        {
                            rs = -rq - rr;
                        }
                        else
                        {
                            rr = -rq - rs;
                        }

                        int aq = (int)rq;
                        int ar = (int)rr;
                        // Centre of the chosen cell in along and scaled-across space.
                        double cux = 1.5 * hexS * aq;
                        double cuy = hexS * Math.Sqrt(3) * (ar + (aq / 2.0));
                        double hx = along - cux;
                        double hy = across / crossS - cuy;
                        double hexD = 0;
                        // The largest projection onto the three edge normals over the inradius is
                        // 0 at the centre and 1 on the cell edge.
                        foreach (double ang in new[] { 30.0, 90.0, 150.0 })
                        {
                            double hr = ang * Math.PI / 180;
                            double proj = Math.Abs((hx * Math.Cos(hr)) + (hy * Math.Sin(hr))) / hexH;
                            if (proj > hexD)
                            {
                                hexD = proj;
                            }
                        }

                        double hexW = Math.Max(1, widths[0] * 0.5); // thickness: dark edge line width
                        // Cell fill runs up to this fraction of the inradius; period 20 gives hexS
                        // 13.33 and hexH 11.55, and widths[0] 20 gives hexW 10, so hexTh is about
                        // 0.13.
                        double hexTh = Math.Max(0, 1 - (hexW / hexH));
                        if (patternFade)
                        {
                            // cuy times crossS returns the cell centre to unscaled across, so a
                            // cell fades as a whole.
                            hexTh *= gradCoord(cuy * crossS);
                        }

                        if (hexD <= hexTh)
                        {
                            int hexBand = aq + ar; // colour independent of distance from centre
                            band = n > 1 ? 1 + (((hexBand % (n - 1)) + (n - 1)) % (n - 1)) : 0;
                        }
                        else
                        {
                            band = 0;
                        }

                        break;
                    case StripeStyle.Text:
                        // Text: rows of the rasterised word, alternate rows offset by half
                        // a spacing; each row takes the next band, the gradient runs along
                        // the word.
                        if (rowAlpha == null || rowW == 0)
                        {
                            band = -1;
                        }
                        else
                        {
                            // The row index runs along the stripes; sLoc is the offset within the
                            // row.
                            int bandPos = (int)Math.Floor(along / pitch);
                            double sLoc = along - (bandPos * pitch);
                            // Odd rows, negatives included through the positive modulo, shift by
                            // half a spacing for a brick layout.
                            double phase = ((bandPos % 2) + 2) % 2 == 1 ? spacing / 2 : 0.0;
                            double cLoc = ((across / crossS) + phase) % spacing;
                            if (cLoc < 0)
                            {
                                cLoc += spacing;
                            }

                            // Alpha above 96 counts as inside a glyph; gaps between words fail
                            // cLoc < rowW.
                            if (sLoc < rowH && cLoc < rowW && rowAlpha[((int)sLoc * rowW) + (int)cLoc] > 96)
                            {
                                band = (n > 1) ? 1 + (((bandPos % (n - 1)) + (n - 1)) % (n - 1)) : 0;
                                gradT = Math.Clamp(cLoc / Math.Max(1, rowW), 0, 1);
                            }
                            else
                            {
                                // With one band the background stays transparent; otherwise band 0
                                // fills it.
                                band = (n > 1) ? 0 : -1;
                            }
                        }

                        break;
                    case StripeStyle.Herringbone:
                        // Herringbone: zones across the stripes whose shift reverses
                        // direction from one zone to the next.
                        double zoneW = Math.Max(period * 4, 24);
                        double zone = Math.Floor(across / zoneW);
                        double zLoc = across - (zone * zoneW);
                        // The long bit test also works for negative zones, since -1 & 1 is 1.
                        double dir = ((long)zone & 1L) == 0 ? 1.0 : -1.0;
                        (band, gradT) = locateBand(along + (dir * zLoc));
                        break;
                    default:
                        (band, gradT) = locateBand(along);
                        break;
                }

                // Byte offset of the pixel's RGBA quadruple.
                int i = ((pyInt * size) + pxInt) * 4;
                // -1 marks pixels the Text style leaves unpainted.
                if (band < 0)
                {
                    continue;
                }

                StripeBand bd = bands[band];
                if (bd.Gradient)
                {
                    // Interpolate from this band's colour to the next band's; the last
                    // band wraps round to band 0.
                    StripeBand next = bands[(band + 1) % n];
                    // A transparent end takes the other band's colour, so a fade to transparent
                    // only drops alpha; an opaque red band before a transparent one stays red
                    // while alpha goes from 255 to 0.
                    double gT = Math.Clamp(gradT, 0, 1);
                    double alphaFrom = bd.Transparent ? 0 : (255.0 * Math.Clamp(bd.Opacity, 0, 1));
                    double alphaTo = next.Transparent ? 0 : (255.0 * Math.Clamp(next.Opacity, 0, 1));
                    RgbColor colorFrom = bd.Transparent ? next.Color : bd.Color;
                    RgbColor colorTo = next.Transparent ? bd.Color : next.Color;
                    dest[i] = (byte)Math.Round(colorFrom.R + ((colorTo.R - colorFrom.R) * gT));
                    dest[i + 1] = (byte)Math.Round(colorFrom.G + ((colorTo.G - colorFrom.G) * gT));
                    dest[i + 2] = (byte)Math.Round(colorFrom.B + ((colorTo.B - colorFrom.B) * gT));
                    dest[i + 3] = (byte)Math.Round(alphaFrom + ((alphaTo - alphaFrom) * gT));
                }
                else
                {
                    dest[i] = bd.Color.R;
                    dest[i + 1] = bd.Color.G;
                    dest[i + 2] = bd.Color.B;
                    // Flat bands take the clamped opacity, and a transparent band is alpha 0.
                    dest[i + 3] = bd.Transparent ? (byte)0 : (byte)Math.Round(255.0 * Math.Clamp(bd.Opacity, 0, 1));
                }

                if (!patternFade)
                {
                    continue;
                }

                // Alpha is multiplied only when an end is below 1; opF0 1 and opF1 0.5 give a
                // factor of 0.75 halfway across.
                if (opF0 < 1 || opF1 < 1)
                {
                    dest[i + 3] = (byte)Math.Round(dest[i + 3] * fadeOpacity(across));
                }
            }
        }

        using MagickImage im = new();
        // Raw 8-bit RGBA, size by size, matching the dest layout.
        im.ReadPixels(dest, new PixelReadSettings((uint)size, (uint)size, StorageType.Char, "RGBA"));
        byte[] png = im.ToByteArray(MagickFormat.Png)!;
        // With a mask, the result of ClipMultiply on the PNG and the mask is returned.
        return maskPng == null ? png : Ai.PanelMask.ClipMultiply(png, maskPng);
    }

    // Periodic profile in [-1, 1]: a sine for wave, a triangle for zigzag.
    private static double Wobble(double u, StripeStyle style)
        => style == StripeStyle.Wave
            ? Math.Sin(u * 2.0 * Math.PI)
            : (2.0 * Math.Abs(2.0 * (u - Math.Floor(u + 0.5))) - 1.0); // zigzag triangle

    // Bounding box of the mask's light pixels, after scaling the mask to the work size.
    private static bool TryMaskBounds(byte[] maskPng, int size, out int x0, out int y0, out int x1, out int y1)
    {
        // Full-frame defaults, so the out values are usable even when false is returned.
        x0 = y0 = 0;
        x1 = size - 1;
        y1 = size - 1;
        using MagickImage m = new(maskPng);
        // Resized ignoring the aspect ratio, so mask pixels line up with the output grid.
        if ((int)m.Width != size || (int)m.Height != size)
        {
            m.Resize(new MagickGeometry((uint)size, (uint)size) { IgnoreAspectRatio = true });
        }

        // The red channel only, one byte per pixel, read as row-major size by size.
        byte[]? px = m.GetPixels().ToByteArray("R");
        if (px == null)
        {
            return false;
        }

        // Minimums start at size and maximums at -1, so the first pixel above 128 sets all four
        // bounds.
        int minX = size;
        int minY = size;
        int maxX = -1;
        int maxY = -1;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                if (px[(y * size) + x] > 128)
                {
                    if (x < minX)
                    {
                        minX = x;
                    }

                    if (x > maxX)
                    {
                        maxX = x;
                    }

                    if (y < minY)
                    {
                        minY = y;
                    }

                    if (y > maxY)
                    {
                        maxY = y;
                    }
                }
            }
        }

        // No pixel above 128 was found; false is returned with the outs left at the full frame.
        if (maxX < 0)
        {
            return false;
        }

        x0 = minX;
        y0 = minY;
        x1 = maxX;
        y1 = maxY;
        return true;
    }
}
