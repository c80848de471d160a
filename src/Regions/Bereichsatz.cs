using System.Text.Json;

namespace RacePaintShop.Core.Regions;

/// <summary>Ein Punkt in normierten UV-Koordinaten (0..1).</summary>
public readonly record struct Punkt(double X, double Y);

/// <summary>
/// Ein Bereich der Vorlage: die Inseln unter seinen <see cref="Punkte"/>n, mit einer Mittellinie
/// von <see cref="MitteVon"/> nach <see cref="MitteBis"/>, entlang der ein Bild aufgelegt wird.
/// </summary>
public sealed class Bereich
{
    public List<Punkt> Punkte { get; set; } = [];
    public Punkt MitteVon { get; set; }
    public Punkt MitteBis { get; set; }

    /// <summary>Nur mit zwei verschiedenen Enden gibt es eine Richtung.</summary>
    public bool HatMitte => MitteVon != MitteBis;
}

/// <summary>Die Bereiche einer Vorlage, gespeichert als <c>bereiche.json</c> im Vorlagenordner.</summary>
public sealed class Bereichsatz
{
    private const string DateiName = "bereiche.json";

    public List<Bereich> Bereiche { get; set; } = [];

    /// <summary>Fehlt die Datei oder ist sie nicht lesbar, ist der Satz leer.</summary>
    public static Bereichsatz Laden(string vorlagenOrdner)
    {
        try
        {
            string pfad = Path.Combine(vorlagenOrdner, DateiName);
            if (File.Exists(pfad))
                return JsonSerializer.Deserialize<Bereichsatz>(File.ReadAllText(pfad)) ?? new Bereichsatz();
        }
        catch
        {
            // defekt → leer
        }
        return new Bereichsatz();
    }
}
