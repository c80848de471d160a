using System;
using System.Collections.Generic;
using System.Linq;

namespace RacePaintShop.Core.Ai;

/// <summary>
/// Fertige Zutaten, die man einem Entwurf beilegen kann – „Assetto Corsa“,
/// „24H NÜRBURGRING“ und Co. Nur der <see cref="Baustein.Wert"/> landet im
/// fertigen Auftrag; die <see cref="Baustein.Anzeige"/> nennt das Kind beim Namen.
///
/// Die Liste ist freier Text:
/// <c>Assetto Corsa=AC, 24H Nürburgring=24H, Dein Sponsor=der echte Name</c>
/// Ohne ein <c>Name=</c>-Stück zählt das ganze Stück als beides mit.
/// </summary>
public static class Bausteine
{
    /// <param name="Anzeige">So heißt der Baustein in der Anzeige.</param>
    /// <param name="Wert">Das landet im Auftrag – Kurzname, Slogan, Ort.</param>
    public readonly record struct Baustein(string Anzeige, string Wert);

    /// <summary>
    /// Splits at the first '=', so a value may contain '=' but never ','. "=AC" is dropped,
    /// "Regler=" becomes (Regler, Regler), and "AC" alone becomes (AC, AC).
    /// </summary>
    public static IReadOnlyList<Baustein> Zerlegen(string? liste)
    {
        if (string.IsNullOrWhiteSpace(liste))
            return Array.Empty<Baustein>();

        var bausteine = new List<Baustein>();
        foreach (var stueck in liste.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var trenner = stueck.IndexOf('=');
            if (trenner < 0)
            {
                bausteine.Add(new Baustein(stueck, stueck));
                continue;
            }

            var anzeige = stueck[..trenner].Trim();
            var wert = stueck[(trenner + 1)..].Trim();
            if (anzeige.Length == 0)
                continue;

            // „Regler=" ohne Wert ist ein Eintrag, der nichts ergibt – dann gilt
            // die Anzeige auch als Wert, statt den Baustein stumm zu verschlucken.
            bausteine.Add(new Baustein(anzeige, wert.Length == 0 ? anzeige : wert));
        }

        return bausteine;
    }

    /// <summary>Hängt einen Wert an einen schon vorhandenen Ablageplatz an – ohne Doppler.</summary>
    public static string Anhaengen(string? vorhanden, string wert)
    {
        // Trailing commas and spaces are cut so that "AC, " does not leave an empty entry.
        var liste = (vorhanden ?? string.Empty).Trim().TrimEnd(',', ' ');
        if (liste.Length == 0)
            return wert;

        // The comparison ignores case, so "ac" counts as present for "AC". The trimmed list is
        // returned either way.
        var schonDa = liste.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(t => string.Equals(t, wert, StringComparison.OrdinalIgnoreCase));

        return schonDa ? liste : $"{liste}, {wert}";
    }
}
