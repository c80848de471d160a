namespace RacePaintShop.Core;

/// <summary>
/// Ein Element, dessen Bild nicht mehr auf der Platte liegt.
/// </summary>
public sealed record FehlendesBild
{
    /// <summary>Projektdatei (.json), in der das Element steckt.</summary>
    public required string Projektdatei { get; init; }
    /// <summary>
    /// This is the vehicle name resolved by FahrzeugName.
    /// </summary>
    public required string Fahrzeug { get; init; }
    /// <summary>Bezeichnung des Elements (Typ und Nummer).</summary>
    public required string Element { get; init; }
    /// <summary>Erwarteter Pfad (<see cref="OverlayElement.ImagePath"/>).</summary>
    public required string ErwarteterPfad { get; init; }
    /// <summary>Position in der Overlay-Liste des Projekts.</summary>
    public required int Index { get; init; }
    /// <summary>Gefundene Ersatzdatei (vorhandene Variante oder gleichnamige Datei in einem Suchordner).</summary>
    public string? Ersatz { get; init; }
    /// <summary>
    /// Only entries with a replacement are picked up by Reparieren.
    /// </summary>
    public bool HatErsatz => !string.IsNullOrWhiteSpace(Ersatz);
    /// <summary>Dateiname aus <see cref="ErwarteterPfad"/>.</summary>
    public string Dateiname => Path.GetFileName(ErwarteterPfad);
}

/// <summary>
/// Findet Projektelemente mit fehlenden Bilddateien und repariert oder entfernt sie.
/// </summary>
public static class FehlendeBilder
{
    /// <summary>
    /// Durchsucht alle Projektdateien im Projektordner nach Elementen, deren Bild fehlt, und schlägt
    /// wo möglich einen Ersatz vor: eine vorhandene Variante oder eine gleichnamige Datei in den
    /// Suchordnern (<paramref name="suchOrdner"/>) bzw. in den Ordnern der vorhandenen Bilder des Projekts.
    /// Ändert nichts.
    /// </summary>
    public static IReadOnlyList<FehlendesBild> Suchen(string? projektOrdner = null,
        string? vorlagenOrdner = null, IEnumerable<string>? suchOrdner = null)
    {
        string projectsRoot = projektOrdner ?? AppPaths.Projects;
        string templatesRoot = vorlagenOrdner ?? AppPaths.Templates;
        // Blank folder entries are dropped. The explicit or default folders come before the
        // project's own folders, so they win when a name exists in both.
        var orte = (suchOrdner ?? new[] { AppPaths.Generated, AppPaths.Shared, AppPaths.Patterns })
            .Where(o => !string.IsNullOrWhiteSpace(o)).ToList();
        var result = new List<FehlendesBild>();
        if (!Directory.Exists(projectsRoot)) return result;

        // Files are sorted case-insensitively so the result order is stable between runs.
        foreach (string projektdatei in Directory.EnumerateFiles(projectsRoot, "*.json")
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            LiveryProject projekt;
            // Project files that cannot be loaded are skipped without being reported.
            try { projekt = LiveryProject.Load(projektdatei); }
            catch { continue; }
            string fahrzeug = FahrzeugName(projekt, templatesRoot);
            // Ordner der vorhandenen Bilder dieses Projekts als zusätzliche Suchorte.
            var projektOrte = projekt.Overlays.Select(o => o.ImagePath)
                    .Where(p => !string.IsNullOrWhiteSpace(p) && Vorhanden(p))
                    .Select(OrdnerVon).Where(o => o.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var möglich = orte.Concat(projektOrte).ToList();
            for (int i = 0; i < projekt.Overlays.Count; i++)
            {
                OverlayElement element = projekt.Overlays[i];
                // Elements without an image path are never counted as missing.
                if (string.IsNullOrWhiteSpace(element.ImagePath) || Vorhanden(element.ImagePath)) continue;
                result.Add(new FehlendesBild
                {
                    Projektdatei = projektdatei,
                    Fahrzeug = fahrzeug,
                    Element = Bezeichnung(element),
                    ErwarteterPfad = element.ImagePath,
                    Index = i,
                    Ersatz = ErsatzSuchen(element, möglich),
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Setzt für die gewählten Einträge mit Ersatz den Bildpfad auf den Ersatz, sofern das Element
    /// noch auf <see cref="FehlendesBild.ErwarteterPfad"/> zeigt, und speichert die Projekte.
    /// Gibt die Zahl der geänderten Elemente zurück.
    /// </summary>
    public static int Reparieren(IEnumerable<FehlendesBild> auswahl)
        => Projektweise(auswahl.Where(f => f.HatErsatz), (projekt, eintraege) =>
        {
            int erledigt = 0;
            foreach (FehlendesBild e in eintraege)
            {
                // The project is reloaded, so an entry is skipped when its index is out of range
                // or now points to a different path.
                if (!Passt(projekt, e)) continue;
                projekt.Overlays[e.Index].ImagePath = e.Ersatz;
                erledigt++;
            }
            return erledigt;
        });

    /// <summary>
    /// Entfernt die gewählten Elemente aus ihren Projekten und speichert diese.
    /// Gibt die Zahl der entfernten Elemente zurück.
    /// </summary>
    public static int Entfernen(IEnumerable<FehlendesBild> auswahl)
        => Projektweise(auswahl, (projekt, eintraege) =>
        {
            int geloest = 0;
            // Vom Ende her entfernen, damit die übrigen Indizes gültig bleiben.
            foreach (FehlendesBild e in eintraege.OrderByDescending(e => e.Index))
            {
                // Passt re-checks the path after each removal, so an entry whose index now names
                // another element is skipped.
                if (!Passt(projekt, e)) continue;
                projekt.Overlays.RemoveAt(e.Index);
                geloest++;
            }
            return geloest;
        });

    // ── Hilfsfunktionen ────────────────────────────────────────

    /// <summary>Lädt jedes betroffene Projekt einmal, wendet <paramref name="aendern"/> an und speichert es, wenn sich etwas geändert hat.</summary>
    private static int Projektweise(IEnumerable<FehlendesBild> auswahl,
        Func<LiveryProject, List<FehlendesBild>, int> aendern)
    {
        int erledigt = 0;
        // Grouping is case-insensitive, so a file listed with different casings is loaded and
        // saved only once.
        foreach (var projektGruppe in auswahl.GroupBy(f => f.Projektdatei, StringComparer.OrdinalIgnoreCase))
        {
            LiveryProject projekt;
            try { projekt = LiveryProject.Load(projektGruppe.Key); }
            catch { continue; }
            int n = aendern(projekt, projektGruppe.ToList());
            // Projects with no change are not rewritten.
            if (n == 0) continue;
            // If the save fails, that project's changes are not counted.
            try { projekt.Save(projektGruppe.Key); }
            catch { continue; }
            erledigt += n;
        }
        return erledigt;
    }

    /// <summary>Prüft, ob <paramref name="eintrag"/> noch zum Projekt passt: Index gültig und <see cref="OverlayElement.ImagePath"/> unverändert.</summary>
    private static bool Passt(LiveryProject projekt, FehlendesBild eintrag)
        => eintrag.Index >= 0 && eintrag.Index < projekt.Overlays.Count
            && string.Equals(projekt.Overlays[eintrag.Index].ImagePath,
                eintrag.ErwarteterPfad, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Erste vorhandene Datei aus <see cref="OverlayElement.Variants"/>, sonst eine gleichnamige
    /// Datei (Name aus <see cref="OverlayElement.ImagePath"/>) in einem der <paramref name="ordner"/>.
    /// </summary>
    private static string? ErsatzSuchen(OverlayElement element, IEnumerable<string> ordner)
    {
        // Existing variants take priority over same-named files, in list order.
        foreach (string? variante in element.Variants)
            if (Vorhanden(variante)) return variante;
        string dateiname = Path.GetFileName(element.ImagePath);
        if (string.IsNullOrWhiteSpace(dateiname)) return null;
        foreach (string o in ordner)
        {
            string kandidat;
            try { kandidat = Path.Combine(o, dateiname); } catch { continue; }
            if (Vorhanden(kandidat)) return kandidat;
        }
        return null;
    }

    /// <summary>Ob die Datei existiert; leere oder ungültige Pfade gelten als nicht vorhanden.</summary>
    private static bool Vorhanden(string? pfad)
    {
        if (string.IsNullOrWhiteSpace(pfad)) return false;
        try { return File.Exists(pfad); }
        catch { return false; }
    }

    private static string OrdnerVon(string pfad)
    {
        // A root or invalid path gives "", which Suchen filters out.
        try { return Path.GetDirectoryName(pfad) ?? ""; } catch { return ""; }
    }

    /// <summary>Bezeichnung des Elements: Anzeigetyp und Nummer, z. B. "Logo 2".</summary>
    private static string Bezeichnung(OverlayElement element)
    {
        string typ = ElementNaming.DisplayType(ElementNaming.Infer(element));
        // A LabelIndex of 0 or below shows the type alone.
        return element.LabelIndex > 0 ? $"{typ} {element.LabelIndex}" : typ;
    }

    /// <summary>Fahrzeugname aus dem Manifest der Vorlage <see cref="LiveryProject.TemplateDir"/>, sonst Vorlagen- oder Projektname.</summary>
    private static string FahrzeugName(LiveryProject projekt, string vorlagenOrdner)
    {
        try
        {
            // A rooted TemplateDir replaces the templates folder entirely.
            string pfad = Path.Combine(vorlagenOrdner, projekt.TemplateDir);
            if (File.Exists(Path.Combine(pfad, "manifest.json")))
            {
                TemplateManifest manifest = TemplateManifest.Load(pfad);
                if (!string.IsNullOrWhiteSpace(manifest.Name)) return manifest.Name;
            }
        }
        catch { }
        // If there is no manifest, no name, or a load error, the template folder name is used, or
        // the project name when that is blank.
        return string.IsNullOrWhiteSpace(projekt.TemplateDir) ? projekt.Name : projekt.TemplateDir;
    }
}
