namespace RacePaintShop.Core.Design;

/// <summary>Ein Bauplan für ein flaches UV-Bild: Grundfarbe (optional als Verlauf) und Streifen darüber.</summary>
public sealed class Bauplan
{
    /// <summary>Grund als Verlauf von <see cref="Palette.Grund"/> nach <see cref="Palette.Grund2"/> entlang der Länge.</summary>
    public bool GrundVerlauf { get; set; }
    public List<Streifen> Streifen { get; set; } = [];
}

/// <summary>
/// Ein Streifen: längs von–bis und quer von–bis (0..1); die hinteren Querwerte lassen ihn
/// zum Ende hin wandern (Chevron). <see cref="Farbe"/> ist der Name einer Palettenfarbe.
/// </summary>
public sealed class Streifen
{
    public double LaengsVon { get; set; }
    public double LaengsBis { get; set; } = 1;
    public double Von { get; set; }
    public double Bis { get; set; }
    public double? VonHinten { get; set; }
    public double? BisHinten { get; set; }
    public string Farbe { get; set; } = "";
}

/// <summary>Die Farben eines Bauplans als Hex: Grund, Grund2 und benannte Farben.</summary>
public sealed class Palette
{
    public string Grund { get; set; } = "#FFFFFF";
    public string Grund2 { get; set; } = "#FFFFFF";
    public Dictionary<string, string> Farben { get; set; } = [];

    /// <summary>Hex-Wert der Farbe <paramref name="name"/>; Grund und Grund2 gehören dazu.</summary>
    public string this[string name] => name switch
    {
        nameof(Grund) => Grund,
        nameof(Grund2) => Grund2,
        _ => Farben[name],
    };
}
