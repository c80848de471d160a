/*
 * Turns a finish preset and a metallic flag into three 0–255 values: the flag only switches
 * Metallic between 0 and 255, and the preset sets roughness and clearcoat. Any finish outside the
 * three named cases gets the Hochglanz values.
 */
namespace RacePaintShop.Core;

/// <summary>Metallic/Roughness/Clearcoat (0–255) für ein Oberflächen-Preset.</summary>
public readonly record struct PaintFinishSpec(byte Metallic, byte Roughness, byte Clearcoat)
{
    public static PaintFinishSpec For(PaintFinish finish, bool metallic) => finish switch
    {
        PaintFinish.Hochglanz => new(Metallic: metallic ? (byte)255 : (byte)0, Roughness: 25, Clearcoat: 255),
        PaintFinish.Seidenmatt => new(Metallic: metallic ? (byte)255 : (byte)0, Roughness: 120, Clearcoat: 100),
        PaintFinish.Matt => new(Metallic: metallic ? (byte)255 : (byte)0, Roughness: 230, Clearcoat: 0),
        _ => new(metallic ? (byte)255 : (byte)0, 25, 255),
    };
}
