namespace RacePaintShop.Core.Licensing;

/// <summary>Zugriffsstufe nach Lizenz- und Testzeitprüfung.</summary>
public enum AccessLevel
{
    Licensed,
    Trial,
    Locked,
}
