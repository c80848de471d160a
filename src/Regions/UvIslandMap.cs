/*
 * Finds UV islands as 4-connected regions of a square label grid in which 0 is background and
 * islands are numbered 1 to IslandCount. Detect builds the grid from a wireframe image by flooding
 * background in from the border up to the lines; DetectFromCoverage reads a paintable mask
 * instead. Both apply an optional cut and then LabelComponents, which drops islands under 400
 * pixels. PanelLabels, PanelGroups and BuildSolidMask then group or fill islands, using
 * AddAdjacent, a breadth-first walk limited in depth that crosses only label-0 pixels.
 */
using ImageMagick;

namespace RacePaintShop.Core.Regions;

/// <summary>
/// Labels is row-major with Size*Size entries, pixel (x, y) at index y*Size+x.
/// </summary>
public sealed class UvIslandMap
{
    public int Size { get; }
    public int[] Labels { get; }
    public int IslandCount { get; }

    private UvIslandMap(int size, int[] labels, int count) 
    {
        Size = size; Labels = labels; IslandCount = count;
    }

    /// <summary>
    /// Stores the given array as is, without copying or checking it; it must hold size*size values
    /// from 0 to islandCount.
    /// </summary>
    public static UvIslandMap AusLabels(int size, int[] labels, int islandCount)
        => new(size, labels, islandCount);

    /// <summary>
    /// Nearest-neighbour downsampling from the centre of each source cell. Example: 1024 to 256
    /// gives f = 4, so target x 0 reads source x 2 and x 1 reads x 6. A target not smaller than
    /// Size returns this instance.
    /// </summary>
    public UvIslandMap Verkleinern(int zielGroesse)
    {
        if (zielGroesse >= Size) return this;
        var L = new int[zielGroesse * zielGroesse];
        double f = (double)Size / zielGroesse;
        for (int dy = 0; dy < zielGroesse; dy++)
        {
            int sy = Math.Min(Size - 1, (int)((dy + 0.5) * f));
            for (int dx = 0; dx < zielGroesse; dx++)
            {
                int sx = Math.Min(Size - 1, (int)((dx + 0.5) * f));
                L[dy * zielGroesse + dx] = Labels[sy * Size + sx];
            }
        }
        // IslandCount is kept even if small islands vanish in the coarser grid.
        return new UvIslandMap(zielGroesse, L, IslandCount);
    }

    /// <summary>
    /// Outside coordinates read as 0, the background value, so callers need no bounds check.
    /// </summary>
    public int LabelAt(int x, int y)
        => x < 0 || y < 0 || x >= Size || y >= Size ? 0 : Labels[y * Size + x];

    /// <summary>
    /// Inselgruppe, die beim Klick mitgewählt wird: die Insel selbst, ihre Nachbarn
    /// über schmale Linien hinweg und die horizontal gespiegelte Gegenseite samt
    /// deren Nachbarn.
    /// </summary>
    public IReadOnlyCollection<int> PanelLabels(int label, bool wholePanel)
    {
        // Labels of 0 or below yield an empty set; without wholePanel only the label itself is
        // returned.
        if (label <= 0) return Array.Empty<int>();
        if (!wholePanel) return new[] { label };

        var panel = new HashSet<int> { label };
        // Example: Size 1024 gives a bridge depth of 8, Size 256 gives 4, the minimum.
        int bruecke = Math.Max(4, Size / 128);

        // Every pixel of the island becomes a seed, found by one scan of the whole grid.
        var seeds = new List<int>();
        for (int i = 0; i < Labels.Length; i++)
            if (Labels[i] == label) seeds.Add(i);
        AddAdjacent(seeds, bruecke, panel);

        var gespiegelteInseln = new HashSet<int>();
        var gespiegelteSeeds = new List<int>();
        foreach (int p in seeds)
        {
            int x = p % Size;
            // The row stays and the column is reflected: in a 1024 grid x 10 maps to x 1013.
            int i = (p / Size) * Size + (Size - 1 - x);
            int n = Labels[i];
            // Mirrored pixels on background or on the clicked island itself are skipped, so a
            // self-symmetric island adds nothing here.
            if (n > 0 && n != label) { gespiegelteInseln.Add(n); gespiegelteSeeds.Add(i); }
        }
        foreach (int n in gespiegelteInseln) panel.Add(n);
        // Only mirrored pixels that landed on another island seed this second neighbour search.
        if (gespiegelteSeeds.Count > 0) AddAdjacent(gespiegelteSeeds, bruecke, panel);

        return panel;
    }

    /// <summary>
    /// Eine zusammenhängende Maske aus den Inseln. Lücken werden morphologisch
    /// geschlossen, dann wird von außen gefüllt: was die Füllung erreicht, ist
    /// Luft, der Rest gehört zum Panel.
    /// </summary>
    public bool[] BuildSolidMask(IReadOnlyCollection<int> labels, int closeRadius = 3)
    {
        int n = Size * Size;
        var mask = new bool[n];
        // An empty label set returns an all-false mask before any image work.
        if (labels.Count == 0) return mask;

        var set = new HashSet<int>(labels);
        var buf = new byte[n];
        for (int i = 0; i < n; i++)
            if (Labels[i] > 0 && set.Contains(Labels[i])) { mask[i] = true; buf[i] = 255; }

        // Lücken zwischen Inseln schließen: sonst quillt die Füllung durch.
        if (closeRadius > 0)
        {
            using var img = new MagickImage(MagickColors.Black, (uint)Size, (uint)Size);
            img.ReadPixels(buf, new PixelReadSettings((uint)Size, (uint)Size, StorageType.Char, "R"));
            // Close is a dilation followed by an erosion with a disk, which bridges gaps narrower
            // than the disk while keeping outer outlines in place.
            img.Morphology(new MorphologySettings
            {
                Method = MorphologyMethod.Close,
                Kernel = Kernel.Disk,
                KernelArguments = closeRadius.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
            var geschlossen = img.GetPixels().ToByteArray("R")!;
            // The closed result replaces mask entirely; values above 128 count as set. With
            // closeRadius 0 or less the mask stays the exact union of the labels.
            for (int i = 0; i < n; i++) mask[i] = geschlossen[i] > 128;
        }

        // Füllung von außen. Sie startet von jedem Randpixel, das KEINE Insel ist.
        var aussen = new bool[n];
        var stack = new Stack<int>();
        void SeedAussen(int idx) { if (!mask[idx] && !aussen[idx]) { aussen[idx] = true; stack.Push(idx); } }
        // Seeds are the four border rows and columns; border pixels already in the mask are
        // skipped, so an island touching the edge blocks the flood there.
        for (int x = 0; x < Size; x++) { SeedAussen(x); SeedAussen(((Size - 1) * Size) + x); }
        for (int y = 0; y < Size; y++) { SeedAussen(y * Size); SeedAussen((y * Size) + Size - 1); }
        FloodBackground(stack, aussen, mask, Size);

        // Anything the outside flood could not reach is enclosed, so holes inside a ring of
        // islands become solid.
        for (int i = 0; i < n; i++) if (!mask[i] && !aussen[i]) mask[i] = true;
        return mask;
    }

    /// <summary>
    /// Alle Inselnummern von 1 bis IslandCount.
    /// </summary>
    public IReadOnlyCollection<int> AllIslandLabels()
        => Enumerable.Range(1, IslandCount).ToArray();

    /// <summary>
    /// Fasst Inseln, die über schmale Linien benachbart sind, zu Panel-Gruppen
    /// zusammen und liefert je Pixel die Gruppennummer sowie die Anzahl der Gruppen.
    /// </summary>
    public (int[] Gruppe, int Anzahl) PanelGroups(int? bridgeOverride = null)
    {
        // An override of 0 makes AddAdjacent stop before its first step, so each island stays its
        // own group.
        int bruecke = bridgeOverride ?? Math.Max(4, Size / 128);

        // Union-Find über den Inseln.
        var parent = new int[IslandCount + 1];
        // Find halves the path on each lookup; Union hangs the first root under the second.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[a] = b; }
        for (int i = 0; i <= IslandCount; i++) parent[i] = i;

        var pixelJeInsel = new List<int>[IslandCount + 1];
        for (int i = 1; i <= IslandCount; i++) pixelJeInsel[i] = new List<int>();
        for (int i = 0; i < Labels.Length; i++)
        {
            int l = Labels[i];
            if (l > 0) pixelJeInsel[l].Add(i);
        }

        for (int a = 1; a <= IslandCount; a++)
        {
            // Islands without pixels, possible after Verkleinern or AusLabels, are skipped.
            if (pixelJeInsel[a].Count == 0) continue;
            var nahe = new HashSet<int>();
            // Each island walks out from all its pixels; every island it reaches is merged, so a
            // chain A–B–C becomes one group even when A and C are far apart.
            AddAdjacent(pixelJeInsel[a], bruecke, nahe);
            foreach (int b in nahe) if (b != a) Union(a, b);
        }

        var nummer = new Dictionary<int, int>();
        var ausgabe = new int[Size * Size];
        int n = 0;
        for (int i = 0; i < Labels.Length; i++)
        {
            int l = Labels[i];
            if (l == 0) continue;
            int r = Find(l);
            // Group numbers are handed out in row-major order of first appearance, so they run
            // densely from 1 to n.
            if (!nummer.TryGetValue(r, out int g)) { g = ++n; nummer[r] = g; }
            ausgabe[i] = g;
        }

        // Three passes give background pixels up to three steps from a group that group's number;
        // wider background stays 0.
        FillGridlines(ausgabe, 3);
        return (ausgabe, n);
    }

    /// <summary>
    /// Gitterlinien haben die Gruppe 0 und werden in mehreren Durchgängen der
    /// Nachbargruppe zugeschlagen.
    /// </summary>
    private void FillGridlines(int[] g, int passes)
    {
        for (int pass = 0; pass < passes; pass++)
        {
            // Reading from a copy limits each pass to one pixel of growth; reading g directly
            // would let one value sweep along a whole row in a single pass.
            var alt = (int[])g.Clone();
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    int i = y * Size + x;
                    if (alt[i] != 0) continue;
                    // Ties go to the left neighbour first, then right, above and below.
                    int neu = x > 0 && alt[i - 1] != 0 ? alt[i - 1]
                        : x < Size - 1 && alt[i + 1] != 0 ? alt[i + 1]
                        : y > 0 && alt[i - Size] != 0 ? alt[i - Size]
                        : y < Size - 1 && alt[i + Size] != 0 ? alt[i + Size] : 0;
                    if (neu != 0) g[i] = neu;
                }
        }
    }

    // ------------------------------------------------------------------ internals

    private void AddAdjacent(List<int> seeds, int maxDepth, HashSet<int> result)
    {
        // BFS von allen Seeds aus, begrenzt auf maxDepth Schritte.
        var depth = new Dictionary<int, int>(seeds.Count);
        var queue = new Queue<int>();
        // The depth map doubles as the visited set, so no pixel is queued twice.
        foreach (int s in seeds) { depth[s] = 0; queue.Enqueue(s); }
        while (queue.Count > 0)
        {
            int p = queue.Dequeue();
            int d = depth[p];
            void Step(int nx, int ny)
            {
                if (nx < 0 || ny < 0 || nx >= Size || ny >= Size) return;
                int n = ny * Size + nx;
                if (depth.ContainsKey(n)) return;
                depth[n] = d + 1;
                queue.Enqueue(n);
            }
            int l = Labels[p];
            // Eine Insel zählt nur, wenn man bis an sie *heranläuft* (d > 0); die
            // Startpunkte selbst zählen nicht.
            if (l > 0 && !result.Contains(l) && depth[p] > 0) { result.Add(l); continue; }
            // Pixels at maxDepth are still checked for a label but not expanded, so an island
            // exactly maxDepth steps away is found and one step further is not.
            if (d >= maxDepth) continue;
            int x = p % Size, y = p / Size;
            // Only seeds and background pixels expand, so the walk never passes through an island,
            // not even one already in result.
            if (l == 0 || d == 0)
            {
                Step(x - 1, y);
                Step(x + 1, y);
                Step(x, y - 1);
                Step(x, y + 1);
            }
        }
    }

    /// <summary>
    /// Inseln direkt aus dem Abdeckungsbild, ohne Linienanalyse.
    /// </summary>
    public static UvIslandMap DetectFromCoverage(string coveragePngPath, int size,
                                                  bool[]? cut = null)
    {
        // The cut is applied before labelling, so it can split one paintable region into several
        // islands.
        var mask = ReadPaintableMask(coveragePngPath, size);
        ApplyCut(mask, cut);
        return LabelComponents(mask, size);
    }

    /// <summary>
    /// Bemalbare Fläche aus dem Alpha-Kanal: transparente Pixel sind bemalbar.
    /// Enthält der Alpha-Kanal nicht beides, transparente und deckende Pixel,
    /// entscheidet der Rotkanal: helle Pixel sind bemalbar.
    /// </summary>
    public static bool[] ReadPaintableMask(string coveragePngPath, int size)
    {
        using var img = new MagickImage(coveragePngPath);
        if (img.Width != (uint)size || img.Height != (uint)size)
            img.Resize(new MagickGeometry((uint)size, (uint)size) { IgnoreAspectRatio = true });
        if (!img.HasAlpha)
            img.Alpha(AlphaOption.Opaque);

        var rot = img.GetPixels().ToByteArray("R") ?? throw new InvalidOperationException("Deckungsmaske nicht lesbar.");
        // If no alpha bytes are returned, the red bytes stand in for alpha.
        var alpha = img.GetPixels().ToByteArray("A") ?? rot;
        int n = size * size;
        bool frei = false, voll = false;
        // The scan stops as soon as both a transparent and an opaque pixel have been seen.
        for (int i = 0; i < n && !(frei && voll); i++)
        {
            if (alpha[i] < 128) frei = true; else voll = true;
        }
        var mask = new bool[n];
        if (frei && voll)
        {
            for (int i = 0; i < n; i++) mask[i] = alpha[i] < 128;
        }
        else
        {
            for (int i = 0; i < n; i++) mask[i] = rot[i] > 128;
        }
        return mask;
    }

    /// <summary>
    /// Linienmaske aus dem Alpha-Kanal der Drahtgitter-Datei.
    /// </summary>
    public static bool[] ReadWireLineMask(string wirePngPath, int size)
    {
        using var img = new MagickImage(wirePngPath);
        if (img.Width != (uint)size || img.Height != (uint)size)
            img.Resize(new MagickGeometry((uint)size, (uint)size) { IgnoreAspectRatio = true });
        // Without alpha, dark lines on a light ground become the alpha, instead of all pixels
        // turning opaque.
        if (!img.HasAlpha)
        {
            img.Negate();
            img.Alpha(AlphaOption.Copy);
        }

        var alpha = img.GetPixels().ToByteArray("A") ?? throw new InvalidOperationException("Drahtgitter-Alpha nicht lesbar.");
        int n = size * size;
        var linie = new bool[n];
        // Any alpha above 40 counts as line, so weak line pixels are included too.
        for (int i = 0; i < n; i++) linie[i] = alpha[i] > 40;
        return linie;
    }

    /// <summary>
    /// Inseln aus dem Drahtgitter: alles, was vom Rand aus ohne Überschreiten einer
    /// (optional verbreiterten) Linie erreichbar ist, ist Hintergrund; der Rest wird
    /// in Inseln zerlegt.
    /// </summary>
    public static UvIslandMap Detect(string wirePngPath, int size, bool[]? cut = null, int sealPx = 0)
    {
        var linie = ReadWireLineMask(wirePngPath, size);
        // With sealPx above 0 the lines grow by sealPx in every direction, closing small gaps
        // through which the flood would leak into an island.
        var barriere = sealPx > 0 ? DilateMask(linie, size, sealPx) : linie;

        int n = size * size;
        var background = new bool[n];
        var stack = new Stack<int>();
        // Only border pixels that are not barrier start the flood; each is marked before being
        // pushed, as FloodBackground requires.
        void SeedBg(int idx) { if (!barriere[idx] && !background[idx]) { background[idx] = true; stack.Push(idx); } }
        for (int x = 0; x < size; x++) { SeedBg(x); SeedBg((size - 1) * size + x); }
        for (int y = 0; y < size; y++) { SeedBg(y * size); SeedBg(y * size + size - 1); }
        FloodBackground(stack, background, barriere, size);

        var mask = new bool[n];
        // Barrier pixels are never background, so the lines themselves join the mask and connect
        // the regions they separate; islands stay apart only where border-reached background or
        // the cut divides them.
        for (int i = 0; i < n; i++) mask[i] = !background[i];
        ApplyCut(mask, cut);
        return LabelComponents(mask, size);
    }

    /// <summary>
    /// Rows first, then columns of the intermediate result, each inner loop stopping at the first
    /// hit; r 0 returns a copy of the mask.
    /// </summary>
    internal static bool[] DilateMask(bool[] src, int size, int r)
    {
        // Erst waagerecht, dann senkrecht: ergibt ein Quadrat mit Kantenlänge 2r+1.
        var zeilen = new bool[src.Length];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                bool treffer = false;
                for (int k = -r; k <= r && !treffer; k++)
                {
                    int nx = x + k;
                    if (nx >= 0 && nx < size && src[y * size + nx]) treffer = true;
                }
                zeilen[y * size + x] = treffer;
            }
        var ergebnis = new bool[src.Length];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                bool treffer = false;
                for (int k = -r; k <= r && !treffer; k++)
                {
                    int ny = y + k;
                    if (ny >= 0 && ny < size && zeilen[ny * size + x]) treffer = true;
                }
                ergebnis[y * size + x] = treffer;
            }
        return ergebnis;
    }

    /// <summary>
    /// Skaliert eine quadratische Maske per nächstem Nachbarn auf eine andere Kantenlänge.
    /// </summary>
    public static bool[] MaskeSkalieren(bool[] maske, int vonGroesse, int nachGroesse)
    {
        // Equal sizes return the input array itself, not a copy.
        if (vonGroesse == nachGroesse) return maske;
        var dest = new bool[nachGroesse * nachGroesse];
        // Example for upscaling 256 to 1024: f = 0.25, so target x 0 to 3 read source x 0 and
        // target x 4 reads x 1.
        double f = (double)vonGroesse / nachGroesse;
        for (int dy = 0; dy < nachGroesse; dy++)
        {
            int sy = Math.Min(vonGroesse - 1, (int)((dy + 0.5) * f));
            for (int dx = 0; dx < nachGroesse; dx++)
            {
                int sx = Math.Min(vonGroesse - 1, (int)((dx + 0.5) * f));
                dest[dy * nachGroesse + dx] = maske[sy * vonGroesse + sx];
            }
        }
        return dest;
    }

    private static void ApplyCut(bool[] mask, bool[]? cut)
    {
        if (cut == null) return;
        // Set cut entries clear the mask; only indices present in both arrays are used.
        int n = Math.Min(mask.Length, cut.Length);
        for (int i = 0; i < n; i++) if (cut[i]) mask[i] = false;
    }

    private static UvIslandMap LabelComponents(bool[] mask, int size)
    {
        int n = size * size;
        var labels = new int[n];
        var stack = new Stack<int>();
        int current = 0;

        // Pixels are labelled when pushed, not when popped, so each enters the stack at most once.
        void Visit(int nx, int ny)
        {
            if (nx < 0 || ny < 0 || nx >= size || ny >= size) return;
            int p = ny * size + nx;
            if (!mask[p] || labels[p] != 0) return;
            labels[p] = current;
            stack.Push(p);
        }

        // Numbering follows the order in which a row-major scan first meets each component.
        for (int i = 0; i < n; i++)
        {
            if (!mask[i] || labels[i] != 0) continue;
            current++;
            labels[i] = current;
            stack.Push(i);
            while (stack.Count > 0)
            {
                int p = stack.Pop();
                int x = p % size, y = p / size;
                Visit(x - 1, y);
                Visit(x + 1, y);
                Visit(x, y - 1);
                Visit(x, y + 1);
            }
        }

        // Bildsplitter weg: Inseln unter 400 Pixeln werden verworfen.
        const int minPixels = 400;
        var counts = new int[current + 1];
        // counts[0] counts background and is never kept; remap[0] stays 0, so background keeps
        // label 0.
        foreach (int l in labels) counts[l]++;
        var remap = new int[current + 1];
        int kept = 0;
        for (int i = 1; i <= current; i++)
            if (counts[i] >= minPixels) remap[i] = ++kept;
        for (int i = 0; i < n; i++) labels[i] = remap[labels[i]];

        return new UvIslandMap(size, labels, kept);
    }

    /// <summary>
    /// Expands from whatever the caller pushed, marking 4-connected pixels as background until
    /// isLine or the grid edge stops it; callers must mark their seeds in background before pushing
    /// them.
    /// </summary>
    private static void FloodBackground(Stack<int> stack, bool[] background, bool[] isLine, int size)
    {
        void Try(int nx, int ny)
        {
            if (nx < 0 || ny < 0 || nx >= size || ny >= size) return;
            int n = ny * size + nx;
            if (isLine[n] || background[n]) return;
            background[n] = true;
            stack.Push(n);
        }
        while (stack.Count > 0)
        {
            int p = stack.Pop();
            int x = p % size, y = p / size;
            Try(x - 1, y);
            Try(x + 1, y);
            Try(x, y - 1);
            Try(x, y + 1);
        }
    }
}
