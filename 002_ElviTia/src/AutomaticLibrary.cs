/*
 * Before a run, optionally chooses extra library assets for the project and, for 3ds Max, records
 * what each selected .max model contains. The checks run in order: a simple wall shell,
 * auto-select being off or an unsupported modeler, and a follow-up revision that needs no library
 * each return early with no further work. Otherwise a saved catalog is filtered and shortlisted,
 * the AI picks candidates, and new picks are added up to a total of 30 assets. Then each .max
 * model that has not been inspected yet is inspected once per file content, using a cache folder
 * keyed by its SHA-256 hash. A summary of the inventory is stored on the asset. When that stage is
 * reached, the asset list is written into the run folder.
 */
using System.IO;

namespace ElviTia;

public static class AutomaticLibrary
{
    public static async Task Prepare(Project project, Installation installed, OpenAi api, string drawing,
        string revision, string run, Action<string> progress, CancellationToken token)
    {
        // A simple sloped shell is fully specified by the single wall. Do not
        // consult the large library catalog merely because seating is mentioned.
        if (ModelingPolicy.SimpleShell(project, revision))
        {
            api.Cached("Wall shell: no furniture library search needed");
            return;
        }
        var settings = LibrarySettings.Load();
        // Auto-selection only applies to these three modelers; any other one leaves the assets
        // unchanged.
        if (!settings.AutoSelect || project.Modeler is not ("3ds Max" or "SketchUp" or "Blender")) return;
        // A non-empty CurrentRun marks a follow-up revision, and only revisions that need the
        // library go on to the search.
        if (project.CurrentRun.Length > 0 && !CompactPlanning.NeedsLibrary(revision))
        {
            api.Cached("Library skipped for dimension/transform/color change");
            return;
        }
        if (!project.LocalLibrarySelection)
        {
            progress("Loading saved library catalog…");
            var catalog = await LibraryCache.Load(settings, project.Modeler, false, token);
            // The search text is the revision when there is one; otherwise it joins the
            // instructions, project type and drawing.
            var need = revision.Length > 0 ? revision : project.Instructions + " " + project.Type + " " + drawing;
            // Categories already covered by a preferred asset are left out of the catalog
            // entirely.
            var preferredCategories = project.Assets.Where(a => a.Preferred).Select(a => a.Category).ToHashSet();
            var relevant = LibraryCache.Shortlist(new LibraryCatalog
            {
                Entries = catalog.Entries.Where(e => !preferredCategories.Contains(e.Category)
                    && (e.Kind != "model" || Path.GetExtension(e.Path).Equals(Modelers.Extension(project.Modeler), StringComparison.OrdinalIgnoreCase))).ToList()
            }, need, 80);
            // The total is capped at 30 assets: for example, 26 existing assets leave 4 slots, and
            // 30 or more skip selection.
            int slots = 30 - project.Assets.Count;
            if (relevant.Count > 0 && slots > 0)
            {
                // If Select returns without invoking this callback, no AI call was made, and that
                // is logged through api.Cached.
                bool called = false;
                var chosen = await LibraryCache.Select(project, relevant, drawing, revision, candidates =>
                {
                    called = true;
                    return api.SelectLibrary(project, candidates, drawing, revision, 8, token);
                }, progress, token);
                if (!called) api.Cached("Library selection");
                // Candidates matching an existing asset by kind and name (ignoring case) are
                // dropped before the slot limit is applied.
                var selected = chosen.Where(c => !project.Assets.Any(a => a.Kind == c.Kind
                    && a.Name.Equals(c.Display, StringComparison.OrdinalIgnoreCase))).Take(slots).ToList();
                if (selected.Count > 0)
                {
                    AssetLibrary.Add(project, selected);
                    project.Save();
                }
            }
        }
        else api.Cached("Local library choice: no catalog sent to AI");
        // Every other modeler, or a missing 3ds Max batch runner, returns here, so
        // library-selection.json is written only for 3ds Max.
        if (project.Modeler != "3ds Max" || installed.MaxBatch is null) return;
        foreach (var asset in project.Assets.Where(a => a.Kind == "model" && Path.GetExtension(a.Path).Equals(".max", StringComparison.OrdinalIgnoreCase)))
        {
            token.ThrowIfCancellationRequested();
            // Assets that already have an inspection are skipped, so repeated runs only inspect
            // newly added models.
            if (asset.Inspection.Length > 0) continue;
            progress("Reading selected model objects and materials: " + asset.Name);
            var model = project.Resolve(asset.Path);
            await using var file = File.OpenRead(model);
            // The cache is keyed by file content, so copies of the same model at different paths
            // share one inspection.
            var key = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(file, token));
            var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElviTia", "LibraryCache", key);
            var inventory = Path.Combine(cache, "inventory.json");
            // The marker is written only after Inspect completes, so an interrupted inspection is
            // redone on the next call.
            if (!File.Exists(Path.Combine(cache, "complete.txt")))
            {
                await MaxRunner.Inspect(installed.MaxBatch, model, cache, Path.Combine(cache, "unused-views"), token, false);
                await File.WriteAllTextAsync(Path.Combine(cache, "complete.txt"), "Complete", token);
            }
            // GetProperty throws if unitSystem, geometryCount or objects is missing, while
            // systemScale defaults to 1.0.
            using var document = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(inventory, token));
            var root = document.RootElement;
            asset.Inspection = Json.Encode(new
            {
                unitSystem = root.GetProperty("unitSystem").GetString(),
                systemScale = root.TryGetProperty("systemScale", out var systemScale) ? systemScale.GetDouble() : 1.0,
                geometryCount = root.GetProperty("geometryCount").GetInt32(),
                objects = root.GetProperty("objects").EnumerateArray().Take(100).Select(x => x.Clone()).ToArray(),
                isolationRule = "Select whole file or explicit component names; object sample limited to 100. Verify fit and dependencies in native software."
            });
            // Saving after each model keeps finished inspections if a later model fails or is
            // cancelled.
            project.Save();
        }
        // Every project asset is recorded here, not only the ones added in this call.
        Json.Save(Path.Combine(run, "library-selection.json"), project.Assets.Select(a => new { id = a.Id, name = a.Name, selectedObjects = a.Inspection }));
    }
}
