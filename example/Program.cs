// Example caller: imports a template, makes a project with zone colours and a text-art overlay,
// renders a preview PNG and exports the iRacing TGA.
// Usage: dotnet run --project example -- <template.psd|template.zip> <output folder>
using RacePaintShop.Core;
using RacePaintShop.Core.Licensing;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: RacePaintShop.Example <template.psd|template.zip> <output folder>");
    return 2;
}

#pragma warning disable CA1416 // the licence manager is marked for Windows; its check runs here too
var access = new LicenseManager().EvaluateOffline();
#pragma warning restore CA1416
if (access.Level == AccessLevel.Locked)
{
    Console.Error.WriteLine("The trial has ended and no licence is installed.");
    return 1;
}
Console.WriteLine($"Access: {access.Status} ({access.TrialDaysLeft} trial days left)");

string output = Path.GetFullPath(args[1]);
Directory.CreateDirectory(output);

var template = TemplateImporter.Import(args[0], new Progress<string>(Console.WriteLine));
Console.WriteLine($"Imported template '{template.Name}' ({template.Sim}, {template.Width}x{template.Height}) into {template.Directory}");

var project = new LiveryProject
{
    Name = "Example",
    TemplateDir = Path.GetFileName(template.Directory),
    PatternNumber = template.Patterns.FirstOrDefault()?.PatternNumber ?? 1,
    Zones =
    [
        new ZoneSettings { Color = "#1E3C8C", Finish = PaintFinish.Hochglanz, Metallic = true },
        new ZoneSettings { Color = "#F0C814" },
        new ZoneSettings { Color = "#101014", Finish = PaintFinish.Matt },
    ],
};

// On Linux the family goes to ImageMagick by its own name (Debian: fonts-dejavu-core).
var text = new TextArtSpec { Text = "42", FontFamily = OperatingSystem.IsWindows() ? "Arial" : "DejaVu-Sans", HeightPx = 160, OutlineWidth = 6, Shape = TextShape.ArcUp };
AppPaths.EnsureCreated();
string textFile = Path.Combine(AppPaths.Generated, ElementNaming.NewFileName(ElementKind.WordArt));
File.WriteAllBytes(textFile, TextArt.RenderPng(text));
project.Overlays.Add(new OverlayElement
{
    ImagePath = textFile, TextSpec = text.ToJson(), X = template.Width / 2.0, Y = template.Height / 2.0,
});

var renderer = new LiveryRenderer(template);
string preview = Path.Combine(output, "preview.png");
using (var image = renderer.Render(project, 1024, forExport: false).ToMagick())
    image.Write(preview);
Console.WriteLine($"Wrote {preview}");

// The folder given stands for the car's folder under the iRacing paint folder.
var result = LiveryExporter.ExportIRacing(template, project, renderer, Path.GetDirectoryName(output)!,
    Path.GetFileName(output), "12345", isTeam: false);
Console.WriteLine($"Wrote {result.PaintFile}");
if (result.SecondFile is not null)
    Console.WriteLine($"Wrote {result.SecondFile}");
return 0;
