namespace RacePaintShop.Core;

/// <summary>
/// Eine Farbe (RGB, 0–255). Werte und Methoden der iRacing-Paintsoftware nutzen 0–255.
/// </summary>
public readonly record struct RgbColor(byte R, byte G, byte B) {
    public static RgbColor FromHex(string hex) {
        hex = hex.TrimStart('#');
        if (hex.Length != 6) {
            throw new FormatException($"'{hex}' ist kein Hex-Farbwert (RRGGBB).");
        }
        // Convert.ToByte throws FormatException on non-hex characters; unlike TryFromHex,
        // surrounding whitespace is not trimmed here.
        return new RgbColor(Convert.ToByte(hex[..2], 16), Convert.ToByte(hex[2..4], 16), Convert.ToByte(hex[4..6], 16));
    }

    /// <summary>Wie <see cref="FromHex"/>, aber ohne Ausnahme bei ungültigem Text.</summary>
    public static bool TryFromHex(string? hex, out RgbColor color) {
        color = default;
        string? text = hex?.Trim().TrimStart('#');
        // Every digit is checked first, so the FromHex call below cannot throw.
        if (text is null || text.Length != 6 || !text.All(Uri.IsHexDigit)) {
            return false;
        }
        color = FromHex(text);
        return true;
    }

    public string ToHex() => $"#{R:X2}{G:X2}{B:X2}";

    /// <summary>Farbe aus HSV: h in Grad (0–360), s und v jeweils 0–1.</summary>
    public static RgbColor FromHsv(double h, double s, double v) {
        // C# % keeps the sign of the dividend, so adding 360 folds any angle into 0–360: -30
        // becomes 330, and 725 becomes 5.
        h = ((h % 360) + 360) % 360;
        double c = v * s;
        double x = c * (1 - Math.Abs((h / 60) % 2 - 1));
        double m = v - c;
        double rr = 0, gg = 0, bb = 0;
        if (h < 60) { rr = c; gg = x; }
        else if (h < 120) { rr = x; gg = c; }
        else if (h < 180) { gg = c; bb = x; }
        else if (h < 240) { gg = x; bb = c; }
        else if (h < 300) { rr = x; bb = c; }
        else { rr = c; bb = x; }
        return new RgbColor(
            (byte)Math.Round((rr + m) * 255),
            (byte)Math.Round((gg + m) * 255),
            (byte)Math.Round((bb + m) * 255));
    }

    /// <summary>Gut unterscheidbare Farbe für Position <paramref name="i"/> (z. B. für Fensterflächen).</summary>
    public static RgbColor Distinct(int i) => FromHsv(i * 137.508, 0.6, 0.9);
}
