namespace RacePaintShop.Core;

/// <summary>Liest die Ebenen- und Gruppenstruktur einer PSD.</summary>
public static class PsdStructure
{
    public static List<PsdContentLayer> ParseLayers(string psdPath) => throw new NotImplementedException();
}
