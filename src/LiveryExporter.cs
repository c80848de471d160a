/*
 * Renders a project at the template width and writes it into each racing sim's file layout.
 * iRacing gets a 24-bit paint TGA and optionally a 24-bit spec map in the car folder. LMU gets a
 * 32-bit skin TGA with alpha and optionally a region map. ExportResult carries the written paths,
 * with SecondFile null when no second file was written.
 */
namespace RacePaintShop.Core;

/// <summary>Exportiert agnostisch aus dem Projekt in die Rennsim-Formate.</summary>
public static class LiveryExporter
{
    public sealed record ExportResult(string PaintFile, string? SecondFile);

    /// <summary>iRacing: &lt;ID&gt;.tga + &lt;ID&gt;_spec.tga im Car-&lt;paint&gt;-Ordner.</summary>
    public static ExportResult ExportIRacing(
        TemplateManifest template, LiveryProject project, LiveryRenderer renderer,
        string paintRoot, string carFolder, string id, bool isTeam, bool includeSpecMap = true)
    {
        // The ID must be non-empty and digits only, and this check runs before any folder or file
        // is created.
        if (string.IsNullOrWhiteSpace(id) || !id.All(char.IsDigit))
            throw new ArgumentException("Die iRacing-ID muss eine Zahl sein (Customer-ID bzw. Team-ID).");

        string dir = Path.Combine(paintRoot, carFolder);
        Directory.CreateDirectory(dir);

        var diffuse = renderer.Render(project, template.Width, forExport: true);
        // The file name comes from IRacingPaths and differs with isTeam.
        string paintFile = Path.Combine(dir, IRacingPaths.PaintFileName(id, isTeam));
        TgaWriter.Write24(diffuse, paintFile);

        string? specFile = null;
        // The spec map is written only when the template has a metallic, roughness or clearcoat
        // layer. Otherwise SecondFile stays null.
        if (includeSpecMap && template.Layers.Any(l =>
            l.Role is LayerRole.SpecMetallic or LayerRole.SpecRoughness or LayerRole.SpecClearcoat))
        {
            var spec = renderer.RenderSpecMap(project);
            specFile = Path.Combine(dir, IRacingPaths.SpecFileName(id, isTeam));
            TgaWriter.Write24(spec, specFile);
        }
        return new ExportResult(paintFile, specFile);
    }

    /// <summary>LMU: customskin.tga (32-Bit, Alpha) + customskin_region.tga.</summary>
    public static ExportResult ExportLmu(
        TemplateManifest template, LiveryProject project, LiveryRenderer renderer,
        string liveryRoot, bool includeRegion = true)
    {
        Directory.CreateDirectory(liveryRoot);

        var diffuse = renderer.Render(project, template.Width, forExport: true);
        string skinFile = Path.Combine(liveryRoot, "customskin.tga");
        // Write32 keeps the alpha channel, unlike the 24-bit iRacing files.
        TgaWriter.Write32(diffuse, skinFile);

        string? regionFile = null;
        if (includeRegion)
        {
            regionFile = Path.Combine(liveryRoot, "customskin_region.tga");
            string? imported = template.ImportedRegionPath;
            // An existing imported region map is copied as is and replaces any earlier file.
            // Without one, a region map is rendered.
            if (imported != null && File.Exists(imported))
                File.Copy(imported, regionFile, overwrite: true); // reale Part-Map
            else
                TgaWriter.Write32(renderer.RenderLmuRegionMap(), regionFile); // synthetisch
        }
        return new ExportResult(skinFile, regionFile);
    }
}
