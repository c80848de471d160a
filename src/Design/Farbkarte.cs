/*
 * Stores a per-pixel zone index as an 8-bit greyscale PNG and describes it with a small JSON spec.
 * Anlegen quantizes a source image through PatternQuantizer, writes the index with Speichern and
 * records the path and palette size. Laden reads the file back into a ZonePattern.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ImageMagick;

namespace RacePaintShop.Core.Design;

// Farbkarte: Zonenindex je Pixel, abgelegt als 8-Bit-Graustufenbild.

public sealed class FarbkarteSpec
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    public string IndexPfad { get; set; } = "";   // *.muster.png: Index je Pixel (R-Kanal)
    public int Zonen { get; set; }               // Anzahl Muster-Lackzonen

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// Both empty input and any deserialization failure give null, so callers must handle a missing
    /// spec.
    /// </summary>
    public static FarbkarteSpec? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            return JsonSerializer.Deserialize<FarbkarteSpec>(json, Options);
        }
        catch
        {
            return null;
        }
    }
}

public static class Farbkarte
{
    public const byte Frei = 255;

    public static FarbkarteSpec Anlegen(string bildPfad, int zonen, int groesse, string indexPfad)
    {
        using var original = new MagickImage(bildPfad);
        var muster = PatternQuantizer.Quantize(original, zonen, groesse);
        Speichern(muster, indexPfad);

        // Zonen is the palette length returned by the quantizer, not the requested count.
        return new FarbkarteSpec { IndexPfad = indexPfad, Zonen = muster.Palette.Length };
    }

    /// <summary>Speichert den Zoneindex robust als 8-Bit-Graustufenbild.</summary>
    public static void Speichern(ZonePattern muster, string pfad)
    {
        var ordner = Path.GetDirectoryName(pfad);
        if (!string.IsNullOrEmpty(ordner))
            Directory.CreateDirectory(ordner);

        // The index bytes go into the red channel of a black image of the pattern size, one byte
        // per pixel. The image is then converted to grey at depth 8 before writing.
        using var graustufen = new MagickImage(
            MagickColors.Black,
            (uint)muster.Width,
            (uint)muster.Height);
        graustufen.ReadPixels(
            muster.ZoneIndex,
            new PixelReadSettings(
                (uint)muster.Width,
                (uint)muster.Height,
                StorageType.Char,
                "R"));
        graustufen.ColorSpace = ColorSpace.Gray;
        graustufen.Depth = 8;
        graustufen.Write(pfad, MagickFormat.Png);
    }

    public static ZonePattern? Laden(string pfad, int zonen)
    {
        if (!File.Exists(pfad))
            return null;

        try
        {
            using var graustufen = new MagickImage(pfad);
            // Nachtraegliche PNG-Metadaten koennen Graustufen wieder als sRGB deklarieren.
            // Die Pixel bleiben inhaltlich unveraendert und werden danach als rohe Muster-IDs gelesen.
            graustufen.ColorSpace = ColorSpace.Gray;
            var breite = (int)graustufen.Width;
            var hoehe = (int)graustufen.Height;
            // One byte per pixel comes from the red channel. Fewer bytes than width times height
            // is treated as unreadable.
            var ids = graustufen.GetPixels().ToByteArray(0, 0, graustufen.Width, graustufen.Height, "R");
            if (ids is null || ids.Length < breite * hoehe)
                return null;

            // Only the indices come from the file. The palette holds zonen black entries (at least
            // one), and a missing file or any exception yields null.
            return new ZonePattern
            {
                Width = breite,
                Height = hoehe,
                ZoneIndex = ids,
                Palette = Enumerable.Repeat(new RgbColor(0, 0, 0), Math.Max(1, zonen)).ToArray()
            };
        }
        catch
        {
            return null;
        }
    }
}
