/*
 * Turns a text spec into a transparent PNG with a styled text effect. ImageMagick first renders
 * the text as a white-on-transparent label, and only its alpha is kept as a coverage mask. That
 * mask is remapped column by column into a padded fill mask to make arcs, waves, rise or wedge
 * shapes, and Dilate grows it into an outline mask. Each pixel is then filled with a solid colour,
 * a gradient or a rich-fill image and blended over the outline colour into a BGRA buffer. Optional
 * shadow and 3D-depth layers go underneath, and then come shear, rotation and an arc distortion
 * for the circle shapes.
 */
using ImageMagick;

namespace RacePaintShop.Core;

/// <summary>
/// Texteffekt-Rendering — Schrift, Text und Gestaltung (3D-Text, Schattenwurf, Glow,
/// Kontur, Füllverläufe, Textform).
/// </summary>
public static class TextArt
{
    /// <summary>
    /// Rendert den Text als transparentes PNG in <see cref="TextArtSpec.HeightPx"/>
    /// Zeilenhöhe mit Füllung, Kontur, Schatten und 3D-Tiefe.
    /// Die Textform verbiegt die Zeilen, bevor Kontur, Schatten und Tiefe
    /// daraus entstehen.
    /// </summary>
    public static byte[] RenderPng(TextArtSpec spec)
    {
        // Empty or whitespace text falls back to "TEXT", so the label render always has glyphs to
        // measure.
        var text = string.IsNullOrWhiteSpace(spec.Text) ? "TEXT" : spec.Text;
        if (spec.Uppercase) text = text.ToUpperInvariant();
        var size = Math.Clamp(spec.HeightPx, 16, 1024);
        var font = string.IsNullOrWhiteSpace(spec.FontFamily) ? "Arial" : spec.FontFamily;

        // Mit Transparenz rendern (label:-Quelle).
        var read = new MagickReadSettings
        {
            Font = FontResolver.Resolve(font, spec.Bold, italic: false) ?? font,
            FontPointsize = size,
            FontWeight = spec.Bold ? FontWeight.Bold : FontWeight.Normal,
            TextKerning = Math.Clamp(spec.LetterSpacing, -40, 200),
            FillColor = MagickColors.White,
            BackgroundColor = MagickColors.None,
        };

        // The label: source sizes the image to the rendered text, so tw and th are the text's own
        // width and height before any padding.
        using var label = new MagickImage("label:" + text, read);
        var tw = (int)label.Width;
        var th = (int)label.Height;
        // The "A" mapping returns one byte per pixel, so src is a tw×th coverage mask indexed as
        // row*tw+column.
        var src = label.GetPixels().ToByteArray("A");

        var strength = Math.Clamp(spec.ShapeStrength, 0d, 1d);
        var circle = spec.Shape is TextShape.Circle or TextShape.SemiCircle;
        var flat = spec.Shape is TextShape.None or TextShape.Wedge;
        // Circle shapes are bent later by the Arc distortion, and None and Wedge have no vertical
        // offset, so their amplitude is zero here; for example, strength 0.5 with th 100 gives 30
        // px for the other shapes.
        var shapeAmp = circle || flat ? 0d : strength * th * 0.6;
        var arcBend = Math.Clamp(spec.ArcBend, -1d, 1d);
        var waveAmount = Math.Clamp(spec.WaveAmount, 0d, 1d);
        // The absolute value makes the padding cover an arc bent in either direction.
        var arcAmp = Math.Abs(arcBend) * th * 0.6;
        var waveAmp = waveAmount * th * 0.5;

        // Vertikaler Bogenanteil (Form + Bogen + Welle).
        double ShapeOffset(double u) => spec.Shape switch
        {
            TextShape.ArcUp => shapeAmp * Math.Sin(Math.PI * u),
            TextShape.ArcDown => -shapeAmp * Math.Sin(Math.PI * u),
            TextShape.Wave => shapeAmp * Math.Sin(Math.PI * 2 * u),
            TextShape.Rise => shapeAmp * (2 * u - 1d),
            _ => 0d,
        };
        // The total vertical shift at relative column u (0 at the left edge, 1 at the right) is
        // the shape term plus a signed arc term plus a full-period sine wave; ArcBend 1 with th
        // 100 adds 60 px at u=0.5.
        double Offset(double u) => ShapeOffset(u)
            + arcBend * th * 0.6 * Math.Sin(Math.PI * u)
            + waveAmp * Math.Sin(Math.PI * 2 * u);
        // This sum is an upper bound of the absolute value of Offset, so padding the canvas by it
        // keeps every shifted row on the canvas.
        var maxShift = shapeAmp + arcAmp + waveAmp;

        var outline = Math.Clamp(spec.OutlineWidth, 0, 40);
        var shadow = spec.Shadow ? Math.Clamp(spec.ShadowOffset, 0, 60) : 0;
        var blur = spec.Shadow ? Math.Clamp(spec.ShadowBlur, 0, 40) : 0;
        // The padding covers the shadow offset plus the blur spreading on both sides, plus a 2 px
        // margin.
        var shadowExtent = spec.Shadow ? shadow + 2 * blur + 2 : 0;

        // 3D-Tiefe: Versatz bis Depth3D Pixel, Glow3D weicht die Tiefe auf.
        var depth3D = Math.Clamp(spec.Depth3D, 0, 60);
        var glow3D = Math.Clamp(spec.Glow3D, 0, 30);
        var extent3D = depth3D > 0 ? depth3D + 2 * glow3D + 2 : 0;

        // Extent is the padding added on every side; for example, outline 4 with shadow offset 5
        // and blur 3 gives 4+2+(5+6+2)=19.
        var extent = outline + 2 + shadowExtent + extent3D;
        var width = tw + 2 * extent;
        // The height also gets the rounded-up maximum shift above and below the text.
        var height = th + 2 * ((int)Math.Ceiling(maxShift) + extent);

        // Bögen biegen, der Keil verschmälert zum linken (schmalen) Ende hin.
        var keilBase = (int)Math.Ceiling(maxShift) + extent;
        // The fill mask has the padded canvas size and stays zero wherever no source row maps,
        // which keeps those pixels transparent.
        var fillMask = new byte[width * height];
        for (var c = 0; c < tw; c++)
        {
            // A single-column label uses u=0, which avoids dividing by zero.
            var u = tw > 1 ? (double)c / (tw - 1) : 0d;
            var shift = Offset(u);
            // The wedge scale goes from 1-0.65·strength at the left edge (0.35 at full strength)
            // up to 1 at the right edge.
            var keilScale = spec.Shape == TextShape.Wedge ? 1d - strength * 0.65 * (1d - u) : 1d;
            for (var rr = 0; rr < height; rr++)
            {
                double srcRow;
                if (spec.Shape == TextShape.Wedge)
                {
                    // Rows are measured upward from the bottom text line (keilBase+th) and
                    // stretched by 1/scale, so narrower columns squeeze the glyphs toward the
                    // bottom; with keilBase 20, th 100 and scale 0.5, row 70 gives x=100 and
                    // samples source row 0.
                    var x = (keilBase + th - rr) / keilScale;
                    srcRow = th - x;
                }
                else
                {
                    // Source row s lands at destination row s+keilBase-shift, so a positive shift
                    // raises that column.
                    srcRow = rr - keilBase + shift;
                }

                // Fractional source rows are truncated to the row above, with no interpolation;
                // rows outside the label stay empty.
                if (srcRow < 0 || srcRow >= th) continue;

                fillMask[rr * width + c + extent] = src[(int)srcRow * tw + c];
            }
        }

        // Kontur als Dilatation der bereits gebogenen Füllmaske — sie folgt der Textform.
        var outlineMask = outline > 0 ? Dilate(fillMask, width, height, outline) : null;

        // Füllung: Vollton oder Verlauf über die Bounding-Box.
        var rgbA = RgbColor.TryFromHex(spec.FillA, out var pa) ? pa : new RgbColor(255, 255, 255);
        // FillB falls back to FillA, so an invalid second colour turns a gradient into a solid
        // fill.
        var rgbB = RgbColor.TryFromHex(spec.FillB, out var pb) ? pb : rgbA;
        var rgbO = RgbColor.TryFromHex(spec.OutlineColor, out var po) ? po : new RgbColor(0, 0, 0);
        // Rich-Fill: Designer-Füllung als Textfüllung quer durch den Text.
        byte[]? richPixels = null;
        var rf = spec.RichFill;
        if (rf is not null)
        {
            try
            {
                // The rich fill is rendered at the larger canvas side (at least 64) and then
                // stretched without keeping its aspect ratio to exactly width×height, so its
                // pixels line up with the canvas.
                using var rich = new MagickImage(rf.BuildPng(null, Math.Max(64, Math.Max(width, height))));
                if (rich.Width != (uint)width || rich.Height != (uint)height)
                    rich.Resize(new MagickGeometry((uint)width, (uint)height) { IgnoreAspectRatio = true });
                richPixels = rich.GetPixels().ToByteArray("RGBA");
            }
            catch
            {
                // If building or reading the rich fill fails, the solid or gradient fill is used
                // instead.
                richPixels = null;
            }
        }

        var angleRad = spec.FillAngle * Math.PI / 180d;
        var dirX = Math.Cos(angleRad);
        var dirY = Math.Sin(angleRad);
        // The four canvas corners are projected onto the gradient direction so that t spans 0..1
        // over the whole box; at angle 0 this reduces to t=c/(width-1).
        var corners = new[] { 0d, (width - 1) * dirX, (height - 1) * dirY, (width - 1) * dirX + (height - 1) * dirY };
        var minProj = corners.Min();
        var projRange = corners.Max() - minProj;
        // This guards the division in the gradient calculation.
        if (projRange <= 0) projRange = 1;

        var buffer = new RasterImage(width, height);
        var dst = buffer.Pixels;
        for (var r = 0; r < height; r++)
        {
            for (var c = 0; c < width; c++)
            {
                var idx = r * width + c;
                // The same byte offset serves the BGRA destination and the RGBA rich-fill array,
                // since both use 4 bytes per pixel.
                var p = idx * 4;

                // Kontur zuerst, dann Füllung drüber — Text bleibt lesbar.
                byte oa = outlineMask?[idx] ?? 0;
                var srcA = fillMask[idx];

                double red, green, blue;
                if (richPixels is not null)
                {
                    red = richPixels[p];
                    green = richPixels[p + 1];
                    blue = richPixels[p + 2];

                    // Alpha der Füllung mit der Textabdeckung multiplizieren.
                    srcA = (byte)(srcA * richPixels[p + 3] / 255);
                }
                else
                {
                    // Without a gradient, t stays 0 and the pixel gets pure FillA.
                    var t = spec.FillGradient
                        ? Math.Clamp((c * dirX + r * dirY - minProj) / projRange, 0, 1)
                        : 0d;
                    red = rgbA.R + (rgbB.R - rgbA.R) * t;
                    green = rgbA.G + (rgbB.G - rgbA.G) * t;
                    blue = rgbA.B + (rgbB.B - rgbA.B) * t;
                }

                // Füllung über der Kontur mischen.
                var a = oa / 255d;
                var s = srcA / 255d;
                // This is source-over compositing of the fill onto the outline; the colours are
                // divided by outA to get non-premultiplied values, so s=0.5 over a=1 gives alpha 1
                // and a 50/50 colour mix.
                var outA = s + a * (1 - s);
                // Pixels covered by neither mask keep their zero bytes and stay fully transparent.
                if (outA <= 0) continue;
                // The destination is written in B, G, R, A byte order.
                dst[p] = (byte)Math.Round((blue * s + rgbO.B * a * (1 - s)) / outA);
                dst[p + 1] = (byte)Math.Round((green * s + rgbO.G * a * (1 - s)) / outA);
                dst[p + 2] = (byte)Math.Round((red * s + rgbO.R * a * (1 - s)) / outA);
                dst[p + 3] = (byte)Math.Round(outA * 255);
            }
        }

        // 3D-Tiefe: versetzte Kopien der Kontur- bzw. Füllmaske in der 3D-Farbe,
        // nach hinten zunehmend abgedunkelt; die Tiefe liegt später unter dem Text.
        RasterImage? depthBuffer = null;
        if (depth3D > 0)
        {
            var rgb3D = RgbColor.TryFromHex(spec.Color3D, out var p3) ? p3 : new RgbColor(74, 0, 114);
            // The outline mask is preferred when present, so the depth follows the outer
            // silhouette.
            var depthMask = outlineMask ?? fillMask;
            depthBuffer = new RasterImage(width, height);
            var eDst = depthBuffer.Pixels;
            var angle3DRad = spec.Angle3D * Math.PI / 180d;
            var dir3X = Math.Cos(angle3DRad);
            var dir3Y = Math.Sin(angle3DRad);
            // Layers are painted from farthest to nearest, so the brighter near layers cover the
            // darker far ones.
            for (var dp = depth3D; dp >= 1; dp--)
            {
                // The offset grows with the layer number along Angle3D; 45° at layer 10 shifts by
                // (7,7).
                var sx = (int)Math.Round(dir3X * dp);
                var sy = (int)Math.Round(dir3Y * dp);
                // The darkening factor goes from 1-0.45/depth3D at layer 1 down to 0.55 at the
                // deepest layer.
                var dim = 1d - (double)dp / depth3D * 0.45;
                var lr = (byte)(rgb3D.R * dim);
                var lg = (byte)(rgb3D.G * dim);
                var lb = (byte)(rgb3D.B * dim);
                for (var rr = 0; rr < height; rr++)
                {
                    var sr = rr - sy;
                    if (sr < 0 || sr >= height) continue;
                    for (var cc = 0; cc < width; cc++)
                    {
                        var sc = cc - sx;
                        if (sc < 0 || sc >= width) continue;
                        var a = depthMask[sr * width + sc];
                        if (a == 0) continue;

                        var p = (rr * width + cc) * 4;
                        var m = a / 255d;
                        var o = 1 - m;
                        eDst[p] = (byte)(lb * m + eDst[p] * o);
                        eDst[p + 1] = (byte)(lg * m + eDst[p + 1] * o);
                        eDst[p + 2] = (byte)(lr * m + eDst[p + 2] * o);
                        // The colour is blended over the earlier layers by the mask coverage,
                        // while the alpha adds up and is capped at 255.
                        eDst[p + 3] = (byte)Math.Min(255, a + eDst[p + 3] * o);
                    }
                }
            }
        }

        using var output = buffer.ToMagick();

        // Schatten (umgefärbte, geglättete Kontur-/Füllmaske, um den Versatz
        // verschoben), darüber die 3D-Tiefe und zuoberst der Text.
        var result = output;
        MagickImage? shadowImage = null;
        MagickImage? depthImage = null;
        MagickImage? composed = null;
        // An extra transparent canvas is built only when a shadow or depth layer exists; otherwise
        // the text buffer is transformed directly.
        if (spec.Shadow || depthBuffer is not null)
        {
            composed = new MagickImage(MagickColors.None, (uint)width, (uint)height);

            if (spec.Shadow)
            {
                var shadowColor = RgbColor.TryFromHex(spec.ShadowColor, out var ps) ? ps : new RgbColor(0, 0, 0);
                var shadowOpacity = Math.Clamp(spec.ShadowOpacity, 0d, 1d);
                var shadowSrc = outlineMask ?? fillMask;
                var shadowBuf = new RasterImage(width, height);
                var shadowDst = shadowBuf.Pixels;
                for (var p = 0; p < shadowSrc.Length; p++)
                {
                    // The shadow opacity scales the mask alpha, and the shadow colour is uniform
                    // wherever the mask is non-zero.
                    var a = (byte)Math.Round(shadowSrc[p] * shadowOpacity);
                    if (a == 0) continue;
                    var q = p * 4;
                    shadowDst[q] = shadowColor.B;
                    shadowDst[q + 1] = shadowColor.G;
                    shadowDst[q + 2] = shadowColor.R;
                    shadowDst[q + 3] = a;
                }

                shadowImage = shadowBuf.ToMagick();
                if (blur > 0) shadowImage.Blur(0, blur);
                // The shadow is shifted right and down by the same offset, and the padding
                // reserved for it keeps it on the canvas.
                composed.Composite(shadowImage, shadow, shadow, CompositeOperator.Over);
            }

            if (depthBuffer is not null)
            {
                depthImage = depthBuffer.ToMagick();
                if (glow3D > 0) depthImage.Blur(0, glow3D);
                // The depth buffer already contains its offsets, so it is placed at the origin.
                composed.Composite(depthImage, 0, 0, CompositeOperator.Over);
            }

            composed.Composite(output, 0, 0, CompositeOperator.Over);
            result = composed;
        }

        // Schräge (Kursiv) und Drehung.
        var skew = Math.Clamp(spec.SkewX, -60d, 60d) + (spec.Italic ? -14 : 0);
        if (Math.Abs(skew) > 0.01)
        {
            result.BackgroundColor = MagickColors.None;
            // Transparent virtual pixels keep the corners exposed by the shear from being filled
            // with edge colours.
            result.VirtualPixelMethod = VirtualPixelMethod.Transparent;
            result.Shear(Math.Clamp(skew, -70, 70), 0);
        }

        if (Math.Abs(spec.Rotation) > 0.01)
        {
            result.BackgroundColor = MagickColors.None;
            result.Rotate(spec.Rotation);
        }

        // Kreisformen per Arc-Verzerrung biegen.
        if (circle)
        {
            // Circle sweeps from 60° to 360° and SemiCircle from 30° to 180°; strength 0.5 gives
            // 210° and 105°.
            var arcAngle = spec.Shape == TextShape.Circle ? 60d + strength * 300d : 30d + strength * 150d;
            result.BackgroundColor = MagickColors.None;
            result.VirtualPixelMethod = VirtualPixelMethod.Transparent;
            result.Distort(DistortMethod.Arc, arcAngle);
        }

        // The PNG is encoded before the extra images are disposed, because result may be the
        // composed canvas.
        var png = result.ToByteArray(MagickFormat.Png32);
        shadowImage?.Dispose();
        depthImage?.Dispose();
        composed?.Dispose();
        return png;
    }

    /// <summary>
    /// Morphologisches Maximum mit einem Quadrat vom Radius <paramref name="radius"/> — die Kontur
    /// als Dilatation der Füllmaske (zwei getrennte 1-D-Durchläufe).
    /// </summary>
    private static byte[] Dilate(byte[] mask, int w, int h, int radius)
    {
        // The first pass takes the horizontal maximum within ±radius, clamped at the image edges.
        var tmp = new byte[w * h];
        for (var r = 0; r < h; r++)
            for (var c = 0; c < w; c++)
            {
                byte max = 0;
                var from = Math.Max(0, c - radius);
                var to = Math.Min(w - 1, c + radius);
                for (var k = from; k <= to; k++)
                    if (mask[r * w + k] > max) max = mask[r * w + k];
                tmp[r * w + c] = max;
            }

        // The vertical pass over the horizontal maxima gives the maximum over a (2·radius+1)²
        // square.
        var result = new byte[w * h];
        for (var r = 0; r < h; r++)
            for (var c = 0; c < w; c++)
            {
                byte max = 0;
                var from = Math.Max(0, r - radius);
                var to = Math.Min(h - 1, r + radius);
                for (var k = from; k <= to; k++)
                    if (tmp[k * w + c] > max) max = tmp[k * w + c];
                result[r * w + c] = max;
            }

        return result;
    }
}
