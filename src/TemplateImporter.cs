/*
 * Turns a layered PSD, or the first PSD found inside a ZIP, into a template folder of full-canvas
 * PNG layers plus a saved manifest. Import unpacks ZIPs to a throwaway temp folder, and ImportPsd
 * reads all frames, picks a sim with DetectSim and hands off to one of two importers. The iRacing
 * path keeps layers one by one, labelled by ClassifyLayers, and adds pattern thumbnails. The Le
 * Mans Ultimate path merges layers by their PSD group into a few fixed combined layers. Frame 0
 * supplies the canvas size, layers start at frame 1, and the manifest is saved after all layer
 * files are written.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using ImageMagick;
using RacePaintShop.Core.Regions;
using RacePaintShop.Core.Sims;

namespace RacePaintShop.Core;

/// <summary>Importiert ein Template (PSD oder ZIP mit PSD) in einen eigenen Template-Ordner.</summary>
public static partial class TemplateImporter
{
    /// <summary>
    /// Matches labels that begin with car_pattern_ and digits, in any case; the digit run is
    /// captured, so "Car_Pattern_012 Stripes" yields pattern number 12.
    /// </summary>
    [GeneratedRegex("^car_pattern_(\\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex PatternRegex();

    /// <summary>
    /// The ZIP check goes by extension only, and any other path is read directly as a PSD;
    /// exceptions from extraction or import still propagate after the temp folder is removed.
    /// </summary>
    public static TemplateManifest Import(string sourcePath, IProgress<string>? progress = null)
    {
        var psdPath = sourcePath;
        string? tempDir = null;
        try
        {
            if (Path.GetExtension(sourcePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // A fresh GUID-named folder keeps repeated or parallel imports from extracting
                // into each other.
                tempDir = Path.Combine(Path.GetTempPath(), "RacePaintShop_" + Guid.NewGuid().ToString("N"));
                progress?.Report("Entpacke ZIP …");
                ZipFile.ExtractToDirectory(sourcePath, tempDir);
                // Searches subfolders too and takes the first PSD enumerated; a ZIP without one
                // fails before any template folder is touched.
                psdPath = Directory.EnumerateFiles(tempDir, "*.psd", SearchOption.AllDirectories).FirstOrDefault()
                    ?? throw new InvalidDataException("Die ZIP-Datei enthält keine PSD-Datei.");
            }
            // ImportPsd finishes reading the PSD before it returns, so the finally block can
            // delete the extracted copy afterwards.
            return ImportPsd(psdPath, progress);
        }
        finally
        {
            if (tempDir != null)
            {
                // Cleanup failures are swallowed so they never replace the import result or its
                // exception.
                try { Directory.Delete(tempDir, true); }
                catch { }
            }
        }
    }

    private static TemplateManifest ImportPsd(string psdPath, IProgress<string>? progress)
    {
        progress?.Report("Lese PSD …");
        using var collection = new MagickImageCollection(psdPath);
        // Fewer than two frames means there is only the canvas frame and no layers to import.
        if (collection.Count < 2)
            throw new InvalidDataException("Die PSD-Datei enthält keine Ebenen — ist das ein iRacing-Template?");

        var width = (int)collection[0].Width;
        var height = (int)collection[0].Height;
        var name = Path.GetFileNameWithoutExtension(psdPath);
        // Imports with the same name share one folder, and an existing folder is wiped first, so a
        // re-import replaces the old template instead of mixing files.
        var templateDir = Path.Combine(AppPaths.Templates, Sanitize(name));
        if (Directory.Exists(templateDir))
            Directory.Delete(templateDir, true);
        Directory.CreateDirectory(templateDir);

        var sim = DetectSim(collection);
        var manifest = new TemplateManifest
        {
            Name = name,
            Sim = sim,
            Width = width,
            Height = height,
            SourceFile = Path.GetFileName(psdPath),
            ImportedUtc = DateTime.UtcNow,
            Directory = templateDir,
        };

        if (sim == SimType.LeMansUltimate)
            ImportLmu(psdPath, collection, manifest, width, height, templateDir, progress);
        else
            ImportIRacing(collection, manifest, width, height, templateDir, progress);

        // This step is best effort: whatever it throws is ignored and the manifest is still saved.
        // It runs before Save, so anything it stores in the manifest is persisted.
        try
        {
            progress?.Report("Spiegelachsen ermitteln …");
            Aufwicklung.BaenderVon(manifest, 1024, false);
        }
        catch
        {
        }

        manifest.Save();
        return manifest;
    }

    /// <summary>
    /// iRacing wins as soon as any label looks like a car pattern. Otherwise a Disable label, a
    /// "Region &lt;digit&gt;" label or a canvas at least 4096 pixels wide selects Le Mans Ultimate,
    /// and everything else falls back to iRacing. For example, a 4096-wide PSD containing
    /// car_pattern_001 is still iRacing.
    /// </summary>
    private static SimType DetectSim(MagickImageCollection collection)
    {
        var labels = collection.Select(f => f.Label ?? "").ToList();
        if (labels.Any(l => PatternRegex().IsMatch(l)))
            return SimType.IRacing;

        var isLmu = labels.Any(l => l.Contains("Disable", StringComparison.OrdinalIgnoreCase))
            || labels.Any(l => Regex.IsMatch(l, "^Region\\s*\\d", RegexOptions.IgnoreCase))
            || collection[0].Width >= 4096;
        return isLmu ? SimType.LeMansUltimate : SimType.IRacing;
    }

    private static void ImportIRacing(MagickImageCollection collection, TemplateManifest manifest, int canvasWidth, int canvasHeight, string templateDir, IProgress<string>? progress)
    {
        // Labels are taken from frame 1 on, so roles[i - 1] belongs to frame i.
        var roles = ClassifyLayers(collection.Skip(1).Select(f => f.Label ?? "").ToList());
        for (var i = 1; i < collection.Count; i++)
        {
            var image = collection[i];
            var (role, patternNumber) = roles[i - 1];
            // Layers that ClassifyLayers cannot name are dropped and get no file or manifest
            // entry.
            if (role == LayerRole.Unknown)
                continue;

            var label = image.Label ?? $"layer_{i}";
            progress?.Report($"Ebene {i}/{collection.Count - 1}: {label}");
            // The three-digit frame index prefix keeps file names unique even when labels repeat,
            // and makes files sort in PSD order; frame 7 "Base" becomes 007_Base.png.
            var fileName = $"{i:D3}_{Sanitize(label)}.png";
            // Each layer is placed at its page offset on a transparent canvas of full template
            // size, so every PNG has the same dimensions and lines up with the others.
            using (var canvas = new MagickImage(MagickColors.Transparent, (uint)canvasWidth, (uint)canvasHeight))
            {
                canvas.Composite(image, image.Page.X, image.Page.Y, CompositeOperator.Over);
                canvas.Format = MagickFormat.Png;
                canvas.Write(Path.Combine(templateDir, fileName));
            }
            manifest.Layers.Add(new TemplateLayer { Index = i, Name = label, Role = role, PatternNumber = patternNumber, File = fileName });
        }

        progress?.Report("Erzeuge Muster-Vorschauen …");
        // Runs after all layers are written because the thumbnails are built from the PNG files on
        // disk.
        CreatePatternThumbnails(manifest);
    }

    private static void ImportLmu(string psdPath, MagickImageCollection collection, TemplateManifest manifest, int canvasWidth, int canvasHeight, string templateDir, IProgress<string>? progress)
    {
        progress?.Report("Analysiere Ebenen-Gruppen …");
        var structure = PsdStructure.ParseLayers(psdPath);
        var labels = collection.Skip(1).Select(f => f.Label ?? "").ToList();

        static bool IsMask(string label) => label.Contains("Disable", StringComparison.OrdinalIgnoreCase);
        static bool IsWireframe(string label) =>
            Regex.IsMatch(label.Trim(), "^(wireframe|wire|uvw?|body[_ ]?uv)$", RegexOptions.IgnoreCase);

        // Ebenen der Reihe nach ihrer obersten Gruppe und Sichtbarkeit in der PSD-Struktur zuordnen.
        var groups = new string?[labels.Count];
        var visible = new bool[labels.Count];
        var next = 0;
        // Matches labels to structure entries with a cursor that only moves forward, so repeated
        // names map to successive entries. With structure A, B, A and labels A, A, the labels get
        // entries 0 and 2. A label that is not found gets no group, counts as visible and leaves
        // the cursor where it was.
        for (var i = 0; i < labels.Count; i++)
        {
            var j = next;
            while (j < structure.Count && structure[j].Name != labels[i])
                j++;
            if (j < structure.Count)
            {
                groups[i] = structure[j].TopGroup;
                visible[i] = structure[j].Visible;
                next = j + 1;
            }
            else
            {
                groups[i] = null;
                visible[i] = true;
            }
        }

        progress?.Report("Erzeuge Carbon, Aufkleber, Deckungsmaske …");
        using var carbon = new MagickImage(MagickColors.Transparent, (uint)canvasWidth, (uint)canvasHeight);
        using var plates = new MagickImage(MagickColors.Transparent, (uint)canvasWidth, (uint)canvasHeight);
        using var carStickers = new MagickImage(MagickColors.Transparent, (uint)canvasWidth, (uint)canvasHeight);
        using var classStickers = new MagickImage(MagickColors.Transparent, (uint)canvasWidth, (uint)canvasHeight);

        MagickImage? coverage = null;
        MagickImage? wire = null;
        var lastUngrouped = -1;
        for (var i = 0; i < labels.Count; i++)
        {
            var image = collection[i + 1];
            var label = labels[i];
            // Wireframe layers are handled before anything else; if there are several, the last
            // one replaces the earlier ones.
            if (IsWireframe(label))
            {
                wire?.Dispose();
                wire = BuildWire(image, canvasWidth, canvasHeight);
                continue;
            }

            // Remembers the last ungrouped non-mask layer as the wireframe fallback used after the
            // loop.
            if (groups[i] == null && !IsMask(label))
                lastUngrouped = i;

            // Mask layers are used whatever their visibility, and the last Disable layer wins.
            if (IsMask(label))
            {
                coverage?.Dispose();
                coverage = new MagickImage(MagickColors.Transparent, (uint)canvasWidth, (uint)canvasHeight);
                coverage.Composite(image, image.Page.X, image.Page.Y, CompositeOperator.Over);
            }
            else if (visible[i])
            {
                // Only visible layers are merged, and the checks run in a fixed order. A group
                // named "Class Stickers" therefore lands in class stickers, not car stickers. A
                // layer with no group, or a group matching none of the checks, is left out.
                var group = groups[i];
                if (IsCarbonGroup(group))
                    carbon.Composite(image, image.Page.X, image.Page.Y, CompositeOperator.Over);
                else if (IsPlateGroup(group))
                    plates.Composite(image, image.Page.X, image.Page.Y, CompositeOperator.Over);
                else if (IsClassGroup(group))
                    classStickers.Composite(image, image.Page.X, image.Page.Y, CompositeOperator.Over);
                else if (IsStickerGroup(group))
                    carStickers.Composite(image, image.Page.X, image.Page.Y, CompositeOperator.Over);
            }
        }

        // The carbon layer is always written, even when nothing was merged into it; the three
        // marking layers below are written only if they contain something.
        carbon.Format = MagickFormat.Png;
        carbon.Write(Path.Combine(templateDir, "003_Carbon.png"));
        manifest.Layers.Add(new TemplateLayer { Index = 3, Name = "Carbon", Role = LayerRole.Carbon, File = "003_Carbon.png" });

        // Indices 21 to 23 and the 002a to 002c file prefixes are fixed for these combined layers.
        WriteMarkingLayer(plates, templateDir, "002a_NumberPlates.png", "Number Plates", LayerRole.NumberPlates, 21, manifest);
        WriteMarkingLayer(classStickers, templateDir, "002b_ClassStickers.png", "Class Stickers", LayerRole.ClassStickers, 22, manifest);
        WriteMarkingLayer(carStickers, templateDir, "002c_CarStickers.png", "Car Stickers", LayerRole.CarStickers, 23, manifest);

        // Coverage exists only if the PSD had at least one Disable layer.
        if (coverage != null)
        {
            coverage.Format = MagickFormat.Png;
            coverage.Write(Path.Combine(templateDir, "001_Coverage.png"));
            manifest.Layers.Add(new TemplateLayer { Index = 1, Name = "Coverage", Role = LayerRole.CoverageMask, File = "001_Coverage.png" });
            coverage.Dispose();
        }

        // Ohne eigene Wireframe-Ebene dient die letzte ungruppierte Ebene als Drahtgitter.
        if (wire == null && lastUngrouped >= 0)
            wire = BuildWire(collection[lastUngrouped + 1], canvasWidth, canvasHeight);

        // The fallback above reads collection[lastUngrouped + 1] because frames are offset by one
        // against labels.
        if (wire != null)
        {
            wire.Format = MagickFormat.Png;
            wire.Write(Path.Combine(templateDir, "004_Wire.png"));
            manifest.Layers.Add(new TemplateLayer { Index = 4, Name = "Wireframe", Role = LayerRole.WirePreview, File = "004_Wire.png" });
            wire.Dispose();
        }
    }

    /// <summary>Schreibt die Ebene nur, wenn sie mindestens einen nicht transparenten Pixel enthält.</summary>
    private static void WriteMarkingLayer(MagickImage canvas, string dir, string file, string name, LayerRole role, int index, TemplateManifest manifest)
    {
        // The alpha bytes of the merged canvas decide: a single pixel with alpha above zero is
        // enough to keep the layer.
        var alpha = canvas.GetPixels().ToByteArray("A");
        if (alpha == null || !alpha.Any(a => a > 0))
            return;

        canvas.Format = MagickFormat.Png;
        canvas.Write(Path.Combine(dir, file));
        manifest.Layers.Add(new TemplateLayer { Index = index, Name = name, Role = role, File = file });
    }

    /// <summary>Macht aus einer Drahtgitter-Ebene eine weisse Linienmaske auf transparentem Grund.</summary>
    private static MagickImage BuildWire(IMagickImage<byte> frame, int w, int h)
    {
        // Flattening onto black turns transparent areas into dark background before the brightness
        // analysis.
        using var flat = new MagickImage(MagickColors.Black, (uint)w, (uint)h);
        flat.Composite(frame, frame.Page.X, frame.Page.Y, CompositeOperator.Over);
        var rgb = flat.GetPixels().ToByteArray("RGB")!;

        var count = w * h;
        var gray = new byte[count];
        var histogram = new int[256];
        for (int i = 0, p = 0; i < count; i++, p += 3)
        {
            // The weights 77, 150 and 29 add up to 256, so the shifted sum stays within 0 to 255;
            // white 255, 255, 255 gives 65280 >> 8 = 255.
            var value = (byte)(rgb[p] * 77 + rgb[p + 1] * 150 + rgb[p + 2] * 29 >> 8);
            gray[i] = value;
            histogram[value]++;
        }

        // Median als Hintergrundhelligkeit, Schwelle zwischen Median und hellstem Wert.
        var median = 0;
        var cumulative = 0;
        var half = count / 2;
        // The median is the first gray level at which the running count reaches half the pixel
        // count.
        for (var v = 0; v < 256; v++)
        {
            cumulative += histogram[v];
            if (cumulative >= half)
            {
                median = v;
                break;
            }
        }

        // Finds the brightest gray level that actually occurs.
        var max = 255;
        while (max > 0 && histogram[max] == 0)
            max--;

        var range = Math.Max(1, max - median);
        // The step above the median is half the distance to the brightest value, kept between 8
        // and 40. Median 20 and max 220 give 100, clamped to 40, so the threshold is 60. Median
        // 250 and max 255 give 2, raised to 8, so the threshold is 258; no pixel passes and the
        // mask stays empty.
        var threshold = median + Math.Clamp(range / 2, 8, 40);

        var rgba = new byte[count * 4];
        for (int i = 0, p = 0; i < count; i++, p += 4)
        {
            // Pixels not above the threshold stay all zero in the fresh array, which means fully
            // transparent.
            if (gray[i] > threshold)
            {
                rgba[p] = rgba[p + 1] = rgba[p + 2] = 255;
                rgba[p + 3] = 255;
            }
        }

        var wire = new MagickImage(MagickColors.Transparent, (uint)w, (uint)h);
        wire.ReadPixels(rgba, new PixelReadSettings((uint)w, (uint)h, StorageType.Char, "RGBA"));
        return wire;
    }

    /// <summary>
    /// Returns one entry per label, in input order; the pattern number is -1 for every entry that
    /// is not a pattern.
    /// </summary>
    internal static List<(LayerRole Role, int PatternNumber)> ClassifyLayers(IReadOnlyList<string> labels)
    {
        var result = new List<(LayerRole Role, int PatternNumber)>(labels.Count);
        var specGroup = LayerRole.Unknown;
        var sawPattern = false;
        foreach (var label in labels)
        {
            var trimmed = label.Trim();
            var match = PatternRegex().Match(trimmed);
            // Pattern matching runs first, so patterns are still recognised after a spec group has
            // started.
            if (match.Success)
            {
                sawPattern = true;
                result.Add((LayerRole.Pattern, int.Parse(match.Groups[1].Value)));
                continue;
            }

            var lower = trimmed.ToLowerInvariant();
            LayerRole? specRole = lower switch
            {
                "clearcoat" => LayerRole.SpecClearcoat,
                "paint" => LayerRole.SpecRoughness,
                "base paint" => LayerRole.SpecMetallic,
                _ => null,
            };
            // Clearcoat, paint or base paint opens a spec group, and a later one of these switches
            // to its own group.
            if (specRole is { } startedGroup)
                specGroup = startedGroup;

            // Alles nach dem Beginn einer Spec-Gruppe gehört zu dieser Gruppe.
            if (specGroup != LayerRole.Unknown)
            {
                // Every later non-pattern label takes the open group's role. Base, Clearcoat,
                // Flakes, Paint gives Base, SpecClearcoat, SpecClearcoat, SpecRoughness.
                result.Add((specGroup, -1));
                continue;
            }

            // Carbon fiber only counts when a pattern label came earlier in the list; otherwise it
            // stays Unknown.
            var role = lower switch
            {
                "base" => LayerRole.Base,
                "carbon fiber" or "carbon fibre" => sawPattern ? LayerRole.Carbon : LayerRole.Unknown,
                "car_decal" or "car decal" => LayerRole.Decal,
                "imsa car_decal" or "imsa car decal" => LayerRole.DecalImsa,
                "pitboard" => LayerRole.Pitboard,
                "pitbox colours" or "pitbox colors" => LayerRole.Pitbox,
                "car mandatory" => LayerRole.MandatoryPreview,
                "wire" => LayerRole.WirePreview,
                "mask" or "sponsor blocks" or "number blocks" => LayerRole.GuidePreview,
                _ => LayerRole.Unknown,
            };
            result.Add((role, -1));
        }
        return result;
    }

    /// <summary>
    /// Each pattern PNG is passed to PatternRecolorer with three fixed colors, resized to 160 by
    /// 160 and saved as thumb_pattern_ plus its three-digit number. The file name is stored on the
    /// layer, which happens before ImportPsd saves the manifest.
    /// </summary>
    private static void CreatePatternThumbnails(TemplateManifest manifest)
    {
        var light = new RgbColor(235, 235, 235);
        var red = new RgbColor(200, 30, 40);
        var dark = new RgbColor(25, 25, 30);
        foreach (var layer in manifest.Layers.Where(l => l.Role == LayerRole.Pattern))
        {
            using var source = new MagickImage(manifest.LayerPath(layer));
            var raster = RasterImage.FromMagick(source);
            PatternRecolorer.Recolor(raster, light, red, dark);
            using var thumb = raster.ToMagick();
            thumb.Resize(160u, 160u);
            var fileName = $"thumb_pattern_{layer.PatternNumber:D3}.png";
            thumb.Write(Path.Combine(manifest.Directory, fileName));
            layer.Thumbnail = fileName;
        }
    }

    /// <summary>
    /// Replaces each character the current platform disallows in file names, and each space, with
    /// an underscore; "GT3 / LMP" becomes "GT3___LMP".
    /// </summary>
    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return cleaned.Replace(' ', '_');
    }

    /// <summary>
    /// Case-insensitive substring test; a null group never matches.
    /// </summary>
    internal static bool GroupContains(string? group, string text) =>
        group != null && group.Contains(text, StringComparison.OrdinalIgnoreCase);

    internal static bool IsPlateGroup(string? group) =>
        GroupContains(group, "plate") || GroupContains(group, "numplate") || GroupContains(group, "numberplate") || GroupContains(group, "number board");

    internal static bool IsClassGroup(string? group) => GroupContains(group, "class");

    internal static bool IsStickerGroup(string? group) =>
        GroupContains(group, "sticker") || GroupContains(group, "icon") || GroupContains(group, "decal") || GroupContains(group, "sponsor");

    internal static bool IsCarbonGroup(string? group) =>
        group != null && group.Contains("carbon", StringComparison.OrdinalIgnoreCase);
}
