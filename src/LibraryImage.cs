using RacePaintShop.Core.Sims;

namespace RacePaintShop.Core;

/// <summary>
/// Ein PNG aus dem gemeinsamen Bildbestand unter <see cref="AppPaths.Generated"/> mit seiner
/// Sim-/Fahrzeug-Zuordnung und der Zahl seiner aktiven und verborgenen Verwendungen.
/// </summary>
public sealed record LibraryImage(string Path, SimType? Sim, string Car, int ActiveUses, int HiddenUses);
