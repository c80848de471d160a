/*
 * Exercises the project-file scanners against real files in the app data folders. FehlendeBilder
 * finds, repairs and removes overlay images that no longer exist, and GeneratedImages lists and
 * deletes generated images that no project refers to. ImageLibrary groups used images by car. The
 * helpers write three-byte dummy files, template manifests and LiveryProject JSON. Tests that
 * write into the shared AppPaths folders use GUID-based names and delete their files in finally
 * blocks. The AppData collection keeps these tests from running in parallel with other tests in
 * that collection.
 */
using RacePaintShop.Core.Sims;

namespace RacePaintShop.Core.Tests;

[Collection("AppData")]
public class ProjectFilesTests
{
    private static readonly string G = AppPaths.Generated;
    private static string Touch(string dir, string name)
    { Directory.CreateDirectory(dir); var p = Path.Combine(dir, name); File.WriteAllBytes(p, [1, 2, 3]); return p; }
    /// <summary>
    /// A relative path lands under AppPaths.Projects, while an absolute path passes through
    /// Path.Combine unchanged. The first test relies on this to keep its project in a temp
    /// directory.
    /// </summary>
    private static string Save(string path, string tpl, params OverlayElement[] o)
    {
        AppPaths.EnsureCreated(); path = Path.Combine(AppPaths.Projects, path);
        new LiveryProject { TemplateDir = tpl, Overlays = [.. o] }.Save(path); return path;
    }
    private static void Tpl(string dir, string name, SimType sim = default)
    { Directory.CreateDirectory(dir); new TemplateManifest { Name = name, Sim = sim, Directory = dir }.Save(); }

    [Fact]
    public void FehlendeBilder_FindRepairRemove()
    {
        var d = TestData.NewDir();
        var (proj, tpl, search) = (Path.Combine(d, "p"), Path.Combine(d, "t"), Path.Combine(d, "s"));
        Tpl(Path.Combine(tpl, "car"), "Car One");
        var (have, repl, variant) = (Touch(d, "have.png"), Touch(search, "logo.png"), Touch(d, "v.png"));
        File.WriteAllText(Touch(proj, "bad.json"), "{");
        // Overlay 0 exists. Overlay 1 is missing, but a file with its name sits in the search
        // folder. Overlay 2 is missing with no match, and overlay 3 is missing but has an existing
        // variant. bad.json holds broken JSON and must not stop the scan.
        var file = Save(Path.Combine(proj, "a.json"), "car", new() { ImagePath = have },
            new() { ImagePath = Path.Combine(d, "gone", "logo.png"), LabelIndex = 2 },
            new() { ImagePath = Path.Combine(d, "x.png") }, new() { ImagePath = Path.Combine(d, "y.png"), Variants = [variant] });
        var found = FehlendeBilder.Suchen(proj, tpl, [search]);
        // Only missing overlays are listed, by index. The replacement comes from the search folder
        // or the variant, and the vehicle name comes from the manifest of TemplateDir car.
        Assert.Equal([1, 2, 3], found.Select(f => f.Index));
        Assert.Equal([repl, null, variant], found.Select(f => f.Ersatz));
        Assert.Equal(("Car One", "Logo 2"), (found[0].Fahrzeug, found[0].Element));
        // The two entries that have a replacement are repaired, and the one without is then
        // removed. The saved project keeps three overlays, and a second scan finds nothing.
        Assert.Equal(2, FehlendeBilder.Reparieren(found));
        Assert.Equal(1, FehlendeBilder.Entfernen(found));
        Assert.Equal([have, repl, variant], LiveryProject.Load(file).Overlays.Select(o => o.ImagePath));
        Assert.Empty(FehlendeBilder.Suchen(proj, tpl, [search]));
    }

    [Fact]
    public void GeneratedImages_FindUnusedAndDelete()
    {
        var id = Guid.NewGuid().ToString("N");
        // Of the five generated files, 0, 1 and 4 are referenced as image, variant and master.
        // File 2 is passed to FindUnused as an exception, so only file 3 should be reported.
        var f = "uvwxy".Select(c => Touch(G, id + c + ".png")).ToArray();
        // The master of an AI element counts as used, so a later design transfer can clip it again.
        var proj = Save(id + ".json", "", new OverlayElement { ImagePath = f[0], Variants = [f[1]], MasterVariants = [f[4]] });
        try
        {
            var (files, bytes) = GeneratedImages.FindUnused([f[2]]);
            Assert.Equal([f[3]], files.Where(p => p.Contains(id)));
            Assert.True(bytes >= 3);
            // The same path is given twice, yet the result is 3, the size of that single
            // three-byte file.
            Assert.Equal(3, GeneratedImages.Delete([f[3], f[3]]));
            // A project that cannot be read may use any image, so the scan fails instead of listing them.
            Touch(AppPaths.Projects, id + "b.json");
            Assert.Throws<IOException>(() => GeneratedImages.FindUnused());
        }
        finally { File.Delete(proj); File.Delete(Path.Combine(AppPaths.Projects, id + "b.json")); foreach (var p in f) File.Delete(p); }
    }

    [Fact]
    public void ImageLibrary_Scan()
    {
        var id = Guid.NewGuid().ToString("N");
        // The files are a used image, a ki_master_ file that belongs to the design-reference
        // group, and loose, used only by a project whose file name lacks the auto_ prefix.
        var (img, ki, loose) = (Touch(G, id + ".png"), Touch(G, "ki_master_" + id + ".png"), Touch(G, id + "l.png"));
        var made = new List<string> { img, ki, loose, Save(id + ".json", id + "A", new OverlayElement { ImagePath = loose }) };
        // Car A shows img in a visible overlay and car B only in hidden ones; both also point at a
        // missing gone.png.
        foreach (var (car, vis) in new[] { ("A", true), ("B", false) })
        {
            made.Add(Path.Combine(AppPaths.Templates, id + car));
            Tpl(made[^1], id + car, SimType.LeMansUltimate);
            made.Add(Save($"auto_{id}{car}.json", id + car, new() { ImagePath = img, Visible = vis },
                new() { ImagePath = img, Visible = false }, new() { ImagePath = Path.Combine(G, id + "gone.png") }));
        }
        try
        {
            var lib = ImageLibrary.Scan();
            var a = lib.Single(c => c.Car == id + "A");
            // Car A lists img once even though two of its overlays use it, and the missing
            // gone.png is left out.
            Assert.Equal(new LibraryImage(img, SimType.LeMansUltimate, id + "A", 1, 1), Assert.Single(a.Images));
            Assert.Contains(lib.Single(c => c.IsDesignReference).Images, i => i.Path == ki);
            // loose, referenced only from the project without the auto_ prefix, ends up in the
            // last group.
            Assert.Equal([loose], lib[^1].Images.Select(i => i.Path).Where(p => p.Contains(id)));
        }
        finally { foreach (var p in made) if (Directory.Exists(p)) Directory.Delete(p, true); else File.Delete(p); }
    }
}
