/*
 * Builds a car livery as a BGRA raster from a project's zone colors, a template or custom zone
 * pattern, overlay images and template layers, plus two derived images: a single-zone grayscale
 * mask as PNG and a packed spec map. Render, RenderSpecMap and RenderZoneMaskPng all pull decoded
 * template layers, quantized custom patterns and transformed overlays through three caches guarded
 * by one lock. Cached layers are shared instances, so any step that changes pixels clones its
 * layer first. Zone lookups clamp to the last zone, so patterns with more channels than the
 * project has zones still resolve to a color or value.
 */
using ImageMagick;

namespace RacePaintShop.Core;

/// <summary>
/// Composites a livery into one image: zone colors recolor the pattern, then overlays,
/// stickers and template decals are layered on top.
/// </summary>
public sealed class LiveryRenderer
{
    /// <summary>
    /// Supplies the layer list, patterns, image width and sim type; every output here is sized from
    /// it or from the caller's size.
    /// </summary>
    private readonly TemplateManifest _template;
    #region Cache

    /// <summary>
    /// Decoded template layers keyed by file and target size; entries are never evicted.
    /// </summary>
    private readonly Dictionary<(string File, int Size), RasterImage> _layerCache = new();
    /// <summary>
    /// Scaled and rotated overlays; the key includes file modification time and a color key, so an
    /// edited file or changed zone colors miss the cache.
    /// </summary>
    private readonly Dictionary<(string Path, long Mtime, double Scale, double Rotation, string ColorKey), (RasterImage Image, int Width, int Height)> _overlayCache = new();
    /// <summary>
    /// Quantized custom patterns keyed by file, zone count and size, so changing the zone count
    /// quantizes the file again.
    /// </summary>
    private readonly Dictionary<(string File, int Zones, int Size), ZonePattern> _zonePatternCache = new();

    private const int MaxOverlayCache = 64;

    /// <summary>
    /// One lock guards all three dictionaries, so renders running on several threads wait on each
    /// other during cache misses.
    /// </summary>
    private readonly object _cacheLock = new();

    public LiveryRenderer(TemplateManifest template)
    {
        _template = template;
    }

    #endregion

    #region Rendern

    /// <summary>
    /// Blends every template layer of the given role in manifest order; nothing is drawn when show
    /// is false.
    /// </summary>
    private void BlendRole(RasterImage canvas, int size, LayerRole role, bool show)
    {
        if (!show)
        {
            return;
        }

        foreach (var layer in _template.Layers.Where(l => l.Role == role))
        {
            canvas.BlendOver(GetLayer(layer, size));
        }
    }

    #endregion

    #region Rendering

    /// <summary>Graustufenmaske eines Bereichs (weiß = Zone) – Vorlage für AI-Bildgenerierung.</summary>
    public byte[] RenderZoneMaskPng(LiveryProject project, int zoneIndex, int size)
    {
        // Painting the chosen zone white and all others black gives a mask whose red channel is
        // read out as gray below.
        var canvas = new RasterImage(size, size);
        var white = new RgbColor(255, 255, 255);
        var black = new RgbColor(0, 0, 0);

        RgbColor MaskColor(int i) => i == zoneIndex ? white : black;
        canvas.Fill(MaskColor(0));

        // A custom pattern takes precedence over template patterns, exactly as in Render.
        var custom = GetCustomPattern(project, size);
        if (custom != null)
        {
            // At least one color is passed even when the project has no zones, so the pattern
            // renderer always has a color to use.
            var zoneColors = Enumerable.Range(0, Math.Max(project.Zones.Count, 1))
                .Select(MaskColor).ToArray();
            canvas.BlendOver(PatternRecolorer.RenderZonePattern(custom, zoneColors));
        }
        else
        {
            var pattern = _template.Patterns.FirstOrDefault(p => p.PatternNumber == project.PatternNumber);
            if (pattern != null)
            {
                var layer = GetLayer(pattern, size).Clone();
                // Only the first three zones exist in template patterns. A higher zoneIndex leaves
                // the mask black. As in Render, channels past the last zone belong to the last zone.
                var letzte = project.Zones.Count - 1;
                PatternRecolorer.Recolor(layer, MaskColor(0), MaskColor(Math.Min(1, letzte)), MaskColor(Math.Min(2, letzte)));
                canvas.BlendOver(layer);
            }
        }

        // Pixels are BGRA, so offset 2 of each pixel is red; the mask is black or white, so any
        // channel would give the same gray.
        var pixels = canvas.Pixels;
        var gray = new byte[size * size];
        for (var i = 0; i < gray.Length; i++)
        {
            gray[i] = pixels[i * 4 + 2];
        }
        // ImageMagick reads the bytes as a single red channel and encodes an 8-bit-per-channel
        // PNG.
        using var mask = new MagickImage(MagickColors.Black, (uint)size, (uint)size);
        mask.ReadPixels(gray, new PixelReadSettings((uint)size, (uint)size, StorageType.Char, "R"));
        return mask.ToByteArray(MagickFormat.Png24);
    }

    /// <summary>
    /// With no zones a light gray is used; an index past the end uses the last zone, so with two
    /// zones index 2 returns zones[1].
    /// </summary>
    private static RgbColor ZoneColor(IReadOnlyList<ZoneSettings> zones, int index)
    {
        return zones.Count == 0
            ? new RgbColor(235, 235, 235)
            : zones[Math.Min(index, zones.Count - 1)].EffectiveColor();
    }

    /// <summary>
    /// Renders the livery. <paramref name="forExport"/> always shows number plates and markings
    /// and leaves out the preview-only mandatory/wire layers.
    /// <paramref name="aiReference"/> rendert nur Hintergrund + optional Basis-Design — für ein AI-Zielbild.
    /// </summary>
    public RasterImage Render(LiveryProject project, int size, bool forExport, bool previewWire = false,
        bool previewMandatory = true, bool aiReference = false, bool aiIncludeDesign = true)
    {
        // Layers are painted in a fixed order: base fill, base layer, pattern, base-design
        // overlays, carbon, other overlays, plates and stickers, decals, background and trim, then
        // preview layers; each later one covers the earlier ones.
        var canvas = new RasterImage(size, size);

        var zones = project.Zones;
        // The sim profile decides whether template patterns are grayscale masks to recolor or
        // whether the car brings its own colored base.
        var useRecolor = RacePaintShop.Core.Sims.SimProfile.For(_template.Sim).HasRecolorPatterns;
        var overlays = project.Overlays.ToList();

        if (useRecolor)
        {
            // Patterns are grayscale masks, recolored to the zone colors
            canvas.Fill(ZoneColor(zones, 0));
        }
        else
        {
            // Car already has Base/Carbon: start from colored base, don't overpaint it
            canvas.Fill(ZoneColor(zones, 0));
            // An AI reference skips the base layer so only the zone-0 fill and optional design
            // remain.
            if (!aiReference && _template.FindFirst(LayerRole.Base) is { } baseLayer)
            {
                canvas.BlendOver(GetLayer(baseLayer, size));
            }
        }

        if (!aiReference || aiIncludeDesign)
        {
        // Custom patterns apply in both sim modes; template patterns only in recolor mode.
        var custom = GetCustomPattern(project, size);
        if (custom != null)
        {
            var zoneColors = zones.Select(z => z.EffectiveColor()).ToArray();
            canvas.BlendOver(PatternRecolorer.RenderZonePattern(custom, zoneColors));
        }
        else if (useRecolor)
        {
            var pattern = _template.Patterns.FirstOrDefault(p => p.PatternNumber == project.PatternNumber);
            if (pattern != null)
            {
                // Cloned because Recolor writes into the pixels and the cached layer is shared by
                // later renders.
                var layer = GetLayer(pattern, size).Clone();
                PatternRecolorer.Recolor(layer, ZoneColor(zones, 0), ZoneColor(zones, 1), ZoneColor(zones, 2));
                canvas.BlendOver(layer);
            }
        }
        }

        var zoneColorArray = zones.Select(z => z.EffectiveColor()).ToArray();
        // Overlay positions are in template pixels; with a 2048 template rendered at 1024 the
        // factor is 0.5.
        var factor = (double)size / _template.Width;

        if (!aiReference || aiIncludeDesign)
        {
        // Base-design overlays go under the carbon layer; the rest follow after it.
        foreach (var overlay in overlays.Where(o => o.BaseDesign && o.Visible && File.Exists(o.ImagePath)))
        {
            BlendOverlay(canvas, overlay, factor, zoneColorArray);
        }
        }

        if (!aiReference && project.ShowCarbon && _template.FindFirst(LayerRole.Carbon) is { } carbon)
        {
            canvas.BlendOver(GetLayer(carbon, size));
        }

        if (!aiReference)
        {
        foreach (var overlay in overlays.Where(o => !o.BaseDesign && o.Visible && File.Exists(o.ImagePath)))
        {
            BlendOverlay(canvas, overlay, factor, zoneColorArray);
        }
        }

        if (!aiReference)
        {
        // Export forces number plates and markings on; markings share the number-plate toggle.
        BlendRole(canvas, size, LayerRole.NumberPlates, project.ShowNumberPlates || forExport);
        BlendRole(canvas, size, LayerRole.ClassStickers, project.ShowClassStickers);
        BlendRole(canvas, size, LayerRole.CarStickers, project.ShowCarStickers);
        BlendRole(canvas, size, LayerRole.Markings, project.ShowNumberPlates || forExport);
        }

        if (!aiReference)
        {
        if (project.ShowDecals)
        {
            foreach (var layer in _template.Layers.Where(l => l.Role == LayerRole.Decal))
            {
                canvas.BlendOver(GetLayer(layer, size));
            }
        }

        if (project.ShowImsaDecals)
        {
            foreach (var layer in _template.Layers.Where(l => l.Role == LayerRole.DecalImsa))
            {
                canvas.BlendOver(GetLayer(layer, size));
            }
        }

        foreach (var layer in _template.Layers.Where(l => l.Role is LayerRole.Background or LayerRole.Trim))
        {
            canvas.BlendOver(GetLayer(layer, size));
        }
        }

        // Mandatory and wire previews draw last so they stay visible on top of everything in the
        // editor.
        if (!forExport && !aiReference)
        {
            if (previewMandatory && _template.FindFirst(LayerRole.MandatoryPreview) is { } mandatory)
            {
                canvas.BlendOver(GetLayer(mandatory, size));
            }
            if (previewWire && _template.FindFirst(LayerRole.WirePreview) is { } wire)
            {
                canvas.BlendOver(GetLayer(wire, size));
            }
        }

        return canvas;
    }

    /// <summary>
    /// Builds the spec map at template width: per-zone finish values are painted through the same
    /// pattern as the paint, then packed into one image.
    /// </summary>
    public RasterImage RenderSpecMap(LiveryProject project)
    {
        var size = _template.Width;
        var custom = GetCustomPattern(project, size);
        var pattern = custom == null
            ? _template.Patterns.FirstOrDefault(p => p.PatternNumber == project.PatternNumber)
            : null;
        var patternLayer = pattern != null ? GetLayer(pattern, size) : null;
        // A project with no zones falls back to one high-gloss non-metallic spec so the value
        // arrays are never empty.
        var specs = project.Zones.Select(z => PaintFinishSpec.For(z.Finish, z.Metallic)).DefaultIfEmpty(
            PaintFinishSpec.For(PaintFinish.Hochglanz, false)).ToArray();

        var metallic = CompositeSpecChannel(LayerRole.SpecMetallic, size, patternLayer, custom, specs.Select(z => z.Metallic).ToArray());
        var roughness = CompositeSpecChannel(LayerRole.SpecRoughness, size, patternLayer, custom, specs.Select(z => z.Roughness).ToArray());
        var clearcoat = CompositeSpecChannel(LayerRole.SpecClearcoat, size, patternLayer, custom, specs.Select(z => z.Clearcoat).ToArray());

        var map = new RasterImage(size, size);
        var p = map.Pixels;
        // Each composite's channels hold one gray value, so green is read; packed as B =
        // clearcoat, G = roughness, R = metallic, opaque alpha. A missing role leaves its channel
        // at 0.
        for (var i = 0; i < p.Length; i += 4)
        {
            p[i] = clearcoat != null ? clearcoat.Pixels[i + 1] : (byte)0;
            p[i + 1] = roughness != null ? roughness.Pixels[i + 1] : (byte)0;
            p[i + 2] = metallic != null ? metallic.Pixels[i + 1] : (byte)0;
            p[i + 3] = 255;
        }
        return map;
    }

    /// <summary>
    /// Spec channels follow the paint: the first layer's opaque pixels take the zone values,
    /// weighted by the pattern's channel shares; further layers are blended over unchanged.
    /// </summary>
    private RasterImage? CompositeSpecChannel(LayerRole role, int size, RasterImage? pattern, ZonePattern? customPattern,
        byte[] zoneValues)
    {
        // Returns null when the template has no layer for this role, which RenderSpecMap writes as
        // 0.
        var layers = _template.Layers.Where(l => l.Role == role).ToList();
        if (layers.Count == 0)
        {
            return null;
        }

        var result = new RasterImage(size, size);
        // Black start means areas no layer covers read as value 0.
        result.Fill(new RgbColor(0, 0, 0));

        // Cloned because the zone values are written into its pixels; the cached layer must stay
        // unchanged.
        var anchor = GetLayer(layers[0], size).Clone();
        if (customPattern != null)
        {
            ApplyZoneValuesIndexed(anchor, customPattern, zoneValues);
        }
        else
        {
            // With neither a custom nor a template pattern, the null reaches ApplyZoneValues,
            // which then gives every opaque pixel the first zone's value.
            ApplyZoneValues(anchor, pattern!, zoneValues);
        }
        result.BlendOver(anchor);

        foreach (var layer in layers.Skip(1))
        {
            result.BlendOver(GetLayer(layer, size));
        }
        return result;
    }

    /// <summary>
    /// Mixes the first three zone values per pixel by the pattern's red, green and blue shares; the
    /// pattern must match the anchor's size and stride because both are read at the same index.
    /// </summary>
    private static void ApplyZoneValues(RasterImage anchor, RasterImage pattern, byte[] zoneValues)
    {
        // Clamps to the last value, so with one zone all three names hold that zone's value.
        byte Val(int i) => zoneValues[Math.Min(i, zoneValues.Length - 1)];
        var z1 = Val(0);
        var z2 = Val(1);
        var z3 = Val(2);

        var p = anchor.Pixels;
        // Rows are independent, so they run in parallel; each thread writes only its own row.
        Parallel.For(0, anchor.Height, y =>
        {
            var offset = y * anchor.Stride;
            for (var i = offset; i < offset + anchor.Stride; i += 4)
            {
                // Fully transparent anchor pixels are left alone so they don't gain a value.
                if (p[i + 3] == 0)
                {
                    continue;
                }

                // Anteil jeder Zone aus den Musterkanälen;
                // Alpha <16 = Anti-Aliasing-Kante — ausschließen
                double w1 = 1;
                double w2 = 0;
                double w3 = 0;
                if (pattern != null)
                {
                    if (pattern.Pixels[i + 3] < 16)
                    {
                        continue;
                    }

                    double b = pattern.Pixels[i];
                    double g = pattern.Pixels[i + 1];
                    double r = pattern.Pixels[i + 2];
                    var sum = r + g + b;
                    // A near-black pattern pixel has no clear zone; skipping it keeps the anchor's
                    // own gray.
                    if (sum < 16)
                    {
                        continue;
                    }

                    // Example: r=200, g=50, b=0 gives shares 0.8 and 0.2; zone values 255 and 0
                    // yield 204.
                    w1 = r / sum;
                    w2 = g / sum;
                    w3 = b / sum;
                }

                var value = (byte)Math.Clamp(w1 * z1 + w2 * z2 + w3 * z3, 0, 255);
                p[i] = value;
                p[i + 1] = value;
                p[i + 2] = value;
            }
        });
    }

    /// <summary>
    /// Same as ApplyZoneValues, but the custom pattern stores one zone index per pixel, so each
    /// pixel takes exactly one zone value with no mixing.
    /// </summary>
    private static void ApplyZoneValuesIndexed(RasterImage anchor, ZonePattern pattern, byte[] zoneValues)
    {
        var p = anchor.Pixels;
        Parallel.For(0, anchor.Height, y =>
        {
            var row = y * anchor.Width;
            for (var x = 0; x < anchor.Width; x++)
            {
                var i = (row + x) * 4;
                if (p[i + 3] == 0)
                {
                    continue;
                }

                var zone = pattern.ZoneIndex[row + x];
                // Pixels outside all zones keep the anchor layer's value.
                if (zone == ZonePattern.NoZone)
                {
                    continue;
                }

                // Zone indices beyond the value array use the last value.
                var value = zoneValues[Math.Min(zone, zoneValues.Length - 1)];
                p[i] = value;
                p[i + 1] = value;
                p[i + 2] = value;
            }
        });
    }

    #endregion

    #region Hilfsmethoden

    /// <summary>
    /// Returns null when no custom pattern is set or its file is gone, which sends callers to
    /// template patterns.
    /// </summary>
    private ZonePattern? GetCustomPattern(LiveryProject project, int size)
    {
        if (project.CustomPatternPath == null || !File.Exists(project.CustomPatternPath))
        {
            return null;
        }

        lock (_cacheLock)
        {
            var key = (project.CustomPatternPath, project.CustomZoneCount, size);
            if (!_zonePatternCache.TryGetValue(key, out var pattern))
            {
                // Quantizing runs inside the lock, so a second thread asking for the same key
                // waits and then gets the cached result.
                pattern = PatternQuantizer.Quantize(project.CustomPatternPath, project.CustomZoneCount, size);
                _zonePatternCache[key] = pattern;
            }

            return pattern;
        }
    }

    /// <summary>
    /// Returns the shared cached instance; callers that modify pixels must clone it first.
    /// </summary>
    private RasterImage GetLayer(TemplateLayer layer, int size)
    {
        lock (_cacheLock)
        {
            var key = (layer.File, size);
            if (!_layerCache.TryGetValue(key, out var image))
            {
                image = RasterImage.FromPngFile(_template.LayerPath(layer), size, true);
                _layerCache[key] = image;
            }
            return image;
        }
    }

    /// <summary>Bereich-Karte: Rot=Carbon, Weiß=Nummern/Sticker/Markierungen, sonst Schwarz.</summary>
    public RasterImage RenderLmuRegionMap()
    {
        // Carbon is painted first, so any sticker or plate pixel that overlaps it ends up white.
        var size = _template.Width;
        var map = new RasterImage(size, size);
        map.Fill(new RgbColor(0, 0, 0));

        if (_template.FindFirst(LayerRole.Carbon) is { } carbon)
        {
            FillMasked(map, GetLayer(carbon, size), new RgbColor(255, 0, 0));
        }

        LayerRole[] roles = [LayerRole.NumberPlates, LayerRole.ClassStickers, LayerRole.CarStickers, LayerRole.Markings];
        foreach (var role in roles)
        {
            foreach (var layer in _template.Layers.Where(l => l.Role == role))
            {
                FillMasked(map, GetLayer(layer, size), new RgbColor(255, 255, 255));
            }
        }

        return map;
    }

    /// <summary>
    /// Pixels with mask alpha of 128 or more are overwritten with the opaque color; the rest stay
    /// untouched. Both images must be the same size.
    /// </summary>
    private static void FillMasked(RasterImage canvas, RasterImage mask, RgbColor color)
    {
        var target = canvas.Pixels;
        var m = mask.Pixels;
        for (var i = 0; i < target.Length; i += 4)
        {
            if (m[i + 3] >= 128)
            {
                target[i] = color.B;
                target[i + 1] = color.G;
                target[i + 2] = color.R;
                target[i + 3] = 255;
            }
        }
    }

    /// <summary>
    /// Returns null when the spec can't be parsed or its zones can't be loaded, so GetOverlay falls
    /// back to the raw image file.
    /// </summary>
    private static MagickImage? AufFarbkarte(OverlayElement overlay, IReadOnlyList<RgbColor> zoneColors)
    {
        var spec = RacePaintShop.Core.Design.FarbkarteSpec.FromJson(overlay.FarbkarteSpec);
        if (spec == null)
        {
            return null;
        }

        var zonen = RacePaintShop.Core.Design.Farbkarte.Laden(spec.IndexPfad, spec.Zonen);
        if (zonen == null)
        {
            return null;
        }

        // An empty zone list gets the same light gray that ZoneColor uses.
        var farben = zoneColors.Count > 0 ? zoneColors : new[] { new RgbColor(235, 235, 235) };
        return PatternRecolorer.RenderZonePattern(zonen, farben).ToMagick();
    }

    private static MagickImage RohbildLaden(OverlayElement overlay)
    {
        return new MagickImage(SafeFile.ReadAllBytes(overlay.ImagePath));
    }

    /// <summary>
    /// Without a spec the key is empty, so raw image overlays stay cached across zone color
    /// changes.
    /// </summary>
    private static string FarbSchluessel(OverlayElement overlay, IReadOnlyList<RgbColor> zoneColors)
    {
        // Example: zones (255,0,0) and (0,0,255) give the spec followed by "FF00000000FF".
        return string.IsNullOrWhiteSpace(overlay.FarbkarteSpec)
            ? ""
            : overlay.FarbkarteSpec + string.Concat(zoneColors.Select(c => $"{c.R:X2}{c.G:X2}{c.B:X2}"));
    }

    /// <summary>Farbkarte → Zonenfarben, sonst Rohbild; zentriert auf die Overlay-Position.</summary>
    private void BlendOverlay(RasterImage canvas, OverlayElement overlay, double factor,
        IReadOnlyList<RgbColor> zoneColors)
    {
        // Width and height are measured after rotation, so centering uses the rotated bounds.
        var (image, width, height) = GetOverlay(overlay, factor, zoneColors);

        // Centers the overlay on its scaled position: X 1024, factor 0.5 and width 100 give a left
        // edge of 462.
        var sx = (int)Math.Round(overlay.X * factor - width / 2.0);
        var sy = (int)Math.Round(overlay.Y * factor - height / 2.0);

        // Erase overlays cut the canvas using the image's pixels instead of painting over it;
        // opacity is clamped to 0..1 in both paths.
        if (overlay.Erase)
        {
            canvas.EraseWith(image, sx, sy, Math.Clamp(overlay.Opacity, 0, 1));
        }
        else
        {
            canvas.BlendOver(image, sx, sy, Math.Clamp(overlay.Opacity, 0, 1));
        }
    }

    /// <summary>Cache lookup requires size-scale and file mtime, so edits invalidate.</summary>
    private (RasterImage Image, int Width, int Height) GetOverlay(OverlayElement overlay, double renderFactor,
        IReadOnlyList<RgbColor> zoneColors)
    {
        lock (_cacheLock)
        {
            // Render scale and overlay scale are combined, so the same overlay rendered at preview
            // and export sizes gets separate entries.
            var scale = overlay.Scale * renderFactor;
            var mtime = File.GetLastWriteTimeUtc(overlay.ImagePath).Ticks;
            var key = (overlay.ImagePath, mtime, scale, overlay.Rotation, FarbSchluessel(overlay, zoneColors));

            if (_overlayCache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            using var source = AufFarbkarte(overlay, zoneColors) ?? RohbildLaden(overlay);
            // Transparent background keeps the corners added by rotation see-through.
            source.BackgroundColor = MagickColors.None;

            // Sizes are rounded and kept at least 1: 400x200 at scale 0.25 gives 100x50.
            var width = Math.Max(1u, (uint)Math.Round(source.Width * scale));
            var height = Math.Max(1u, (uint)Math.Round(source.Height * scale));
            if (width < source.Width)
            {
                // The triangle filter is chosen only when shrinking.
                source.FilterType = FilterType.Triangle;
            }

            source.Resize(width, height);
            if (Math.Abs(overlay.Rotation) > 0.01)
            {
                source.Rotate(overlay.Rotation);
            }

            var raster = RasterImage.FromMagick(source);
            var value = (raster, (int)source.Width, (int)source.Height);

            // Dropping every other entry for this path leaves one entry per file, so a moved
            // slider or edited file doesn't pile up variants.
            foreach (var stale in _overlayCache.Keys.Where(k => k.Path == overlay.ImagePath).ToList())
            {
                _overlayCache.Remove(stale);
            }

            _overlayCache[key] = value;

            // Above 64 entries the surplus is removed in the dictionary's enumeration order, which
            // is not tied to last use.
            if (_overlayCache.Count > MaxOverlayCache)
            {
                foreach (var old in _overlayCache.Keys.Take(_overlayCache.Count - MaxOverlayCache).ToList())
                {
                    _overlayCache.Remove(old);
                }
            }

            return value;
        }
    }

    #endregion
}
