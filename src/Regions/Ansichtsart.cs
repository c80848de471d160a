namespace RacePaintShop.Core.Regions;

/// <summary>Wie eine Ansicht auf die Bänder gelegt wird: als Flanke oder als Schätzwert (beide Seiten gefaltet).</summary>
public enum Ansichtsart
{
    Flanke,
    Schaetzwert,
}

/// <summary>Füllen schneidet die Ansicht auf das Seitenverhältnis zu, Strecken nimmt sie ganz.</summary>
public enum Fuellart
{
    Fuellen,
    Strecken,
}

/// <summary>Wie ein Bild längs der Mittellinie eines Bereichs liegt.</summary>
public enum Laengsart
{
    Ganz,
}
