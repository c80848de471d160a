using ImageMagick;

namespace RacePaintShop.Core.Regions;

/// <summary>Kantenschnitte einer Vorlage (cuts.png): helle Pixel trennen Inseln.</summary>
public sealed class RegionCuts
{
    public int Size { get; }
    public bool[] Cut { get; }
    /// <summary>
    /// True as soon as one pixel counts as a cut.
    /// </summary>
    public bool Any => Array.IndexOf(Cut, true) >= 0;

    private RegionCuts(int size, bool[] cut)
    {
        Size = size;
        Cut = cut;
    }

    /// <summary>Null, wenn die Datei fehlt oder nicht lesbar ist.</summary>
    public static RegionCuts? Load(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var bild = new MagickImage(path);
            // A non-square image is stretched to width × width, so Size is the width and Cut
            // always holds Size² entries.
            if (bild.Width != bild.Height)
                bild.Resize(new MagickGeometry(bild.Width, bild.Width) { IgnoreAspectRatio = true });
            if (bild.HasAlpha)
            {
                // Transparente Stellen zählen als dunkel.
                bild.BackgroundColor = MagickColors.Black;
                bild.Alpha(AlphaOption.Remove);
            }
            bild.ColorSpace = ColorSpace.Gray;
            // After the gray conversion the R channel is the brightness, one byte per pixel.
            var werte = bild.GetPixels().ToByteArray("R");
            if (werte is null) return null;
            int size = (int)bild.Width;
            var cut = new bool[size * size];
            // Only values above 128 are cuts; exactly 128 stays uncut.
            for (int i = 0; i < cut.Length; i++) cut[i] = werte[i] > 128;
            return new RegionCuts(size, cut);
        }
        catch
        {
            // Any read or conversion error is treated like a missing file.
            return null;
        }
    }
}
