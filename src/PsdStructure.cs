using System.Buffers.Binary;
using System.Text;

namespace RacePaintShop.Core;

/// <summary>Liest die Ebenen- und Gruppenstruktur einer PSD.</summary>
public static class PsdStructure
{
    /// <summary>
    /// Die Pixelebenen in Datensatz-Reihenfolge (unten zuerst, wie die Frames von Magick.NET nach dem
    /// Gesamtbild), mit Gruppen und Sichtbarkeit. Gruppen-Trenner und Ordner-Datensätze fehlen.
    /// </summary>
    public static List<PsdContentLayer> ParseLayers(string psdPath)
    {
        using var stream = File.OpenRead(psdPath);
        var header = Read(stream, 26);
        if (Encoding.ASCII.GetString(header, 0, 4) != "8BPS" || BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) != 1)
            throw new InvalidDataException("Keine PSD-Datei (Version 1).");

        Skip(stream, ReadU32(stream));           // Farbmodus-Daten
        Skip(stream, ReadU32(stream));           // Bildressourcen
        if (ReadU32(stream) == 0)                // Ebenen- und Maskenbereich
            return [];
        if (ReadU32(stream) == 0)                // Ebeneninfo
            return [];
        // Negative Anzahl: der erste Alphakanal gehört zum Gesamtbild, die Ebenen bleiben dieselben.
        var count = Math.Abs((short)ReadU16(stream));

        var records = new List<(string Name, bool Hidden, int Section, bool Empty)>(count);
        for (var i = 0; i < count; i++)
        {
            var fixedPart = Read(stream, 18);    // Rechteck (oben, links, unten, rechts), Kanalanzahl
            int Edge(int at) => BinaryPrimitives.ReadInt32BigEndian(fixedPart.AsSpan(at));
            var empty = Edge(8) <= Edge(0) || Edge(12) <= Edge(4);
            var channels = BinaryPrimitives.ReadUInt16BigEndian(fixedPart.AsSpan(16));
            Skip(stream, channels * 6 + 10);     // Kanalinfos, '8BIM', Mischmodus, Deckkraft, Clipping
            var flags = Read(stream, 2)[0];
            var extraLength = ReadU32(stream);
            var extraEnd = stream.Position + extraLength;

            Skip(stream, ReadU32(stream));       // Ebenenmaske
            Skip(stream, ReadU32(stream));       // Mischbereiche
            var nameLength = Read(stream, 1)[0];
            var name = Read(stream, nameLength).ToList();
            Skip(stream, (4 - (nameLength + 1) % 4) % 4);

            var section = 0;
            while (stream.Position + 12 <= extraEnd)
            {
                var info = Read(stream, 12);     // Signatur, Schlüssel, Länge
                var key = Encoding.ASCII.GetString(info, 4, 4);
                var length = BinaryPrimitives.ReadUInt32BigEndian(info.AsSpan(8));
                var dataStart = stream.Position;
                if ((key == "lsct" || key == "lsdk") && length >= 4)
                    section = (int)ReadU32(stream);
                // Wie ImageMagick das Label bildet: der Unicode-Name überschreibt die Bytes des
                // Pascal-Namens mit seinen unteren Bytes, bis zum ersten Zeichen über 0xFF.
                if (key == "luni" && length >= 4)
                {
                    var chars = Math.Min(Math.Min(ReadU32(stream), (length - 4) / 2), 255);
                    for (var j = 0; j < chars; j++)
                    {
                        var c = ReadU16(stream);
                        if (c > 0xFF)
                            break;
                        if (j < name.Count)
                            name[j] = (byte)c;
                        else
                            name.Add((byte)c);
                    }
                }
                stream.Position = dataStart + length;
            }
            stream.Position = extraEnd;
            // Bit 1 der Flags: Ebene ausgeblendet. Das Label liest Magick.NET als UTF-8.
            records.Add((Encoding.UTF8.GetString(name.ToArray()), (flags & 0x02) != 0, section, empty));
        }

        // Von oben nach unten gelesen öffnet der Ordner-Datensatz (1, 2) eine Gruppe mit Name und
        // Sichtbarkeit, der begrenzende Trenner (3) schließt sie wieder.
        var result = new List<PsdContentLayer>();
        var groups = new List<(string Name, bool Visible)>();
        for (var i = records.Count - 1; i >= 0; i--)
        {
            var (name, hidden, section, empty) = records[i];
            if (section is 1 or 2)
            {
                groups.Add((name, !hidden));
            }
            else if (section == 3)
            {
                if (groups.Count > 0)
                    groups.RemoveAt(groups.Count - 1);
            }
            else if (!empty)
            {
                // Ebenen ohne Fläche liest ImageMagick nicht als Frame.
                result.Add(new PsdContentLayer
                {
                    Name = name,
                    Visible = !hidden && groups.All(g => g.Visible),
                    TopGroup = groups.Count > 0 ? groups[0].Name : null,
                    ParentGroup = groups.Count > 0 ? groups[^1].Name : null,
                    GroupPath = groups.Select(g => g.Name).ToList(),
                });
            }
        }
        result.Reverse();
        return result;
    }

    private static byte[] Read(Stream stream, int count)
    {
        var buffer = new byte[count];
        stream.ReadExactly(buffer);
        return buffer;
    }

    private static uint ReadU32(Stream stream) => BinaryPrimitives.ReadUInt32BigEndian(Read(stream, 4));

    private static ushort ReadU16(Stream stream) => BinaryPrimitives.ReadUInt16BigEndian(Read(stream, 2));

    private static void Skip(Stream stream, long count) => stream.Position += count;
}
