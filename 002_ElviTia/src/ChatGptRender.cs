/*
 * Builds ChatGPT render handoffs from a project's images, to be uploaded by hand. Images gathers
 * the candidate pictures: saved previews, then per-camera views (named from the scene's cameras
 * and swapped for cached coloured previews when available), then reference files, deduplicated by
 * path. ValidateHandoff checks for one leading camera view, allowed reference roles, texture
 * targets, prompt length and file size limits. Prepare filters and validates a selection, copies
 * the deduplicated images into a timestamped folder with numbered names, extends the prompt with
 * per-image instructions, and writes the prompt text and handoff.json. PrepareBatch validates
 * every camera first, then prepares one handoff per camera and saves the queue position.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ElviTia;

public static class ChatGptRender
{
    /// <summary>
    /// This counts the camera view too, so each handoff allows at most 19 other unique images.
    /// </summary>
    public const int MaxAttachments = 20;
    public static bool IsImage(string path) => new[] { ".png", ".jpg", ".jpeg", ".webp" }.Contains(Path.GetExtension(path).ToLowerInvariant());
    public static List<RenderImage> Images(Project p)
    {
        var all = new List<RenderImage>();
        if (p.CurrentRun != "")
        {
            var current = p.Resolve("Renders/" + Path.GetFileName(p.CurrentRun));
            var previews = Path.Combine(current, "Preview");
            // Previews are listed in descending name order. The regex strips a leading 8-digit,
            // 6-digit and 6-hex prefix, so "12345678-123456-a1b2c3-Kitchen.png" is labelled
            // "Kitchen · Saved camera image".
            if (Directory.Exists(previews)) all.AddRange(Directory.EnumerateFiles(previews, "*.png").OrderDescending().Select(f => new RenderImage(f, "Model view", Regex.Replace(Path.GetFileNameWithoutExtension(f), @"^\d{8}-\d{6}-[a-fA-F0-9]{6}-", "") + " · Saved camera image")));
            var coloured = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var cameraNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Uses the last history entry for the current run. If there is none (null), coloured
            // previews are not looked up.
            var currentRevision = p.History.LastOrDefault(r => r.Run == p.CurrentRun);
            if (File.Exists(p.Resolve(p.CurrentRun + "/scene.json")))
            {
                try
                {
                    var scene = Json.Read<Scene>(p.Resolve(p.CurrentRun + "/scene.json"));
                    // Keys match the render file names. Camera index 0 maps to "view-01.png", and
                    // a blank camera name becomes "Camera 1".
                    for (var i = 0; i < scene.Cameras.Count; i++)
                        cameraNames[$"view-{i + 1:00}.png"] = string.IsNullOrWhiteSpace(scene.Cameras[i].Name) ? $"Camera {i + 1}" : scene.Cameras[i].Name;
                    // Coloured previews are looked up only for revisions that are not 2D layouts
                    // and whose mesh file exists. A camera without a cached file keeps its plain
                    // render.
                    if (currentRevision != null && currentRevision.Modeler != "AutoCAD 2D Layout" && File.Exists(ChatColourPreview.MeshPath(p, currentRevision)))
                        for (var i = 0; i < scene.Cameras.Count; i++)
                        {
                            var path = ChatColourPreview.CachePath(p, currentRevision, scene.Cameras[i]);
                            if (File.Exists(path)) coloured[$"view-{i + 1:00}.png"] = path;
                        }
                }
                catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { }
            }
            if (Directory.Exists(current)) foreach (var f in Directory.EnumerateFiles(current, "view-*.png").Order())
            {
                var name = Path.GetFileName(f);
                // The cached coloured image replaces the plain render when one exists. The changed
                // path is what adds the "Coloured preview" suffix.
                var path = coloured.GetValueOrDefault(name, f);
                // Without a camera name, "view-03.png" is labelled "Camera view 03".
                all.Add(new RenderImage(path, "Model view", (cameraNames.GetValueOrDefault(name, "Camera view " + Path.GetFileNameWithoutExtension(name).Replace("view-", ""))) + (path != f ? " · Coloured preview" : "")));
            }
        }
        // References and revision attachments are resolved from project paths. Non-image or
        // missing files are dropped.
        all.AddRange(p.References.Where(IsImage).Select(p.Resolve).Where(File.Exists).Select(f => new RenderImage(f, "Reference", Path.GetFileName(f))));
        all.AddRange(p.RevisionAttachments.Where(IsImage).Select(p.Resolve).Where(File.Exists).Select(f => new RenderImage(f, "Reference", Path.GetFileName(f))));
        var cp = p.Resolve("References/RenderClipboard");
        if (Directory.Exists(cp)) all.AddRange(Directory.EnumerateFiles(cp).Where(IsImage).Order().Select(f => new RenderImage(f, "Reference", Path.GetFileName(f))));
        // DistinctBy keeps the first occurrence, comparing paths without regard to case. A file
        // already listed as a model view therefore keeps that role and is not listed again as a
        // reference.
        return all.DistinctBy(i => i.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }
    public static string Prompt(Project p, IReadOnlyList<RenderImage> selected, string instruction, string? colourTheme = null)
    {
        // The first selected image must be a camera view because it defines the composition.
        if (selected.Count == 0 || selected[0].Role != "Model view") throw new InvalidDataException("Select one camera view first. It defines the composition; the other images are references.");
        var sb = new StringBuilder();
        sb.AppendLine("/realistic");
        if (!string.IsNullOrWhiteSpace(instruction)) sb.AppendLine(instruction.Trim());
        // An explicit colourTheme, even an empty one, replaces the project theme. A blank result
        // adds no theme line.
        if (!string.IsNullOrWhiteSpace(colourTheme ?? p.ColourTheme)) sb.AppendLine("Client colour theme: " + (colourTheme ?? p.ColourTheme));
        return sb.ToString();
    }
    /// <summary>
    /// Wraps each prepared path in quotes and separates them with spaces.
    /// </summary>
    public static string AttachmentPaths(RenderHandoff package) => string.Join(" ", package.Images.Select(path => "\"" + path + "\""));
    public static void ValidateHandoff(IReadOnlyList<RenderImage> selected, string prompt)
    {
        // Exactly one camera view is allowed, and it must come first. Multiple cameras go through
        // PrepareBatch as separate requests.
        if (selected.Count == 0 || selected.Count(i => i.Role == "Model view") != 1 || selected[0].Role != "Model view") throw new InvalidDataException("Each render needs one camera view. Select multiple cameras in the camera list to create separate requests.");
        if (selected.Skip(1).Any(i => i.Role is not ("Reference" or "Texture reference" or "Colour mood board" or "Object reference"))) throw new InvalidDataException("Invalid reference image role.");
        if (selected.Any(i => i.Role == "Texture reference" && string.IsNullOrWhiteSpace(i.Target))) throw new InvalidDataException("Fill in Use on for every selected texture (for example floor or sofa fabric).");
        if (string.IsNullOrWhiteSpace(prompt) || prompt.Length > 24_000) throw new InvalidDataException("Enter a render prompt up to 24,000 characters.");
        foreach (var image in selected)
        {
            if (!IsImage(image.Path) || !File.Exists(image.Path)) throw new InvalidDataException("Choose PNG, JPG or WebP images up to 20 MB each.");
            var size = new FileInfo(image.Path).Length;
            // 20_971_520 bytes is 20 × 1024 × 1024. Empty files are rejected as well.
            if (size < 1 || size > 20_971_520) throw new InvalidDataException("Choose PNG, JPG or WebP images up to 20 MB each.");
        }
        // Limits are checked on deduplicated files, so selecting the same image twice counts once.
        var unique = RenderAttachmentDedup.Create(selected).Unique;
        // The message subtracts one for the camera view: 21 unique files are reported as 20
        // references against a limit of 19.
        if (unique.Count > MaxAttachments) throw new InvalidDataException($"This camera has {unique.Count - 1} reference/mood-board/texture images selected. The app supports up to {MaxAttachments - 1} per camera. Reduce references, mood boards or textures; your selected camera count does not count toward this limit.");
        // The combined file size is capped at 64 MiB minus 4 MiB, which is 60 MiB.
        if (unique.Sum(i => new FileInfo(i.Path).Length) > 64 * 1024 * 1024 - 4 * 1024 * 1024) throw new InvalidDataException("Selected images exceed the app's 60 MB handoff limit.");
    }
    public static RenderBatch PrepareBatch(Project p, IReadOnlyList<RenderImage> cameras, IReadOnlyList<RenderImage> references, string prompt)
    {
        if (cameras.Count == 0) throw new InvalidDataException("Tick at least one camera view.");
        if (cameras.Any(c => c.Role != "Model view") || references.Any(r => r.Role is not ("Reference" or "Texture reference" or "Colour mood board" or "Object reference"))) throw new InvalidDataException("Choose camera views and reference images in their respective lists.");
        // Ticking the same camera image twice still yields only one request.
        var views = cameras.DistinctBy(c => c.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        // Each camera gets its own reference list from RenderObjectVisibility.Filter, keyed by the
        // view's path.
        var perView = views.ToDictionary(view => view.Path, view => RenderObjectVisibility.Filter(p, view, references));
        string PromptFor(RenderImage view) => prompt;
        // Validate every queued item before creating a batch.
        foreach (var view in views) ValidateHandoff(new[] { view }.Concat(perView[view.Path]).ToArray(), PromptFor(view));
        var folder = p.Resolve("Renders/ChatGPT/Batches/" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        var items = views.Select(view =>
        {
            // Each view becomes a separate handoff folder through Prepare.
            var package = Prepare(p, new[] { view }.Concat(perView[view.Path]).ToArray(), PromptFor(view));
            return new RenderQueueItem(view.Name, package);
        }).ToList();
        var batch = new RenderBatch(folder, items);
        // Writes batch.json with the queue starting at the first camera.
        SaveBatchPosition(batch, 0);
        return batch;
    }
    public static void SaveBatchPosition(RenderBatch batch, int index)
    {
        // The index must point to an existing queue item. batch.json records it as currentIndex
        // together with all items.
        if (index < 0 || index >= batch.Items.Count) throw new InvalidDataException("Invalid render queue position.");
        Json.Save(Path.Combine(batch.Folder, "batch.json"), new
        {
            status = "Prepared locally; manual upload and Send required for each camera. Generation is not tracked.",
            currentIndex = index,
            items = batch.Items
        });
    }
    public static RenderHandoff Prepare(Project p, IReadOnlyList<RenderImage> selected, string prompt)
    {
        // Keeps the first image as the camera and passes the rest through the visibility filter
        // for that camera before validation.
        if (selected.Count > 0) selected = new[] { selected[0] }.Concat(RenderObjectVisibility.Filter(p, selected[0], selected.Skip(1).ToArray())).ToArray();
        ValidateHandoff(selected, prompt);
        var folder = p.Resolve("Renders/ChatGPT/Handoffs/" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(folder);
        // Indices maps each selected entry to its position in Unique, so duplicates share one
        // copied file and one image number.
        var map = RenderAttachmentDedup.Create(selected);
        var unique = map.Unique;
        var files = new List<string>();
        for (var i = 0; i < unique.Count; i++)
        {
            // Index 0 is the camera view, so names run like "01-MODEL-VIEW.png", "02-TEXTURE.jpg",
            // "03-REFERENCE.webp". Object references are also named REFERENCE.
            var name = $"{i + 1:00}-{(i == 0 ? "MODEL-VIEW" : unique[i].Role == "Texture reference" ? "TEXTURE" : unique[i].Role == "Colour mood board" ? "COLOUR-MOOD-BOARD" : "REFERENCE")}{Path.GetExtension(unique[i].Path).ToLowerInvariant()}";
            var dest = Path.Combine(folder, name); File.Copy(unique[i].Path, dest); files.Add(dest);
        }
        // The layout note is added only when there are images besides the camera view.
        if (unique.Count > 1) prompt += "\nImage 1: camera view; keep its layout and angle. Other images: references only.";
        for (var i = 0; i < selected.Count; i++)
            if (selected[i].Role == "Texture reference") prompt += $"\nTexture image {map.Indices[i] + 1}: {selected[i].Target.Trim()} only; keep pattern and scale consistent.";
        for (var i = 0; i < selected.Count; i++)
            if (selected[i].Role == "Colour mood board") prompt += $"\nMood board image {map.Indices[i] + 1}: room colour/material palette only; keep it consistent across views.";
        // Object references that share one file are grouped. Targets "sofa" and "chair" on the
        // same image give a single line reading "sofa and chair only".
        foreach (var group in selected.Select((entry, i) => (entry, i: map.Indices[i])).Where(x => x.entry.Role == "Object reference").GroupBy(x => x.i))
            prompt += $"\nReference image {group.Key + 1}: {string.Join(" and ", group.Select(x => x.entry.Target).Distinct())} only. Match design/materials across views; keep image 1 placement, scale and orientation.";
        // Written after all instruction lines are appended, so the text file matches the returned
        // prompt.
        File.WriteAllText(Path.Combine(folder, "Render prompt.txt"), prompt, Encoding.UTF8);
        // handoff.json records each selected entry's role and target next to the name of the
        // copied file it was merged into.
        Json.Save(Path.Combine(folder, "handoff.json"), new
        {
            project = p.Name,
            currentRun = p.CurrentRun,
            preparedUtc = DateTime.UtcNow,
            attachments = files.Select(Path.GetFileName),
            attachmentRoles = selected.Select((entry, i) => new { attachment = Path.GetFileName(files[map.Indices[i]]), entry.Role, entry.Target }),
            status = "Prepared locally; not sent to ChatGPT"
        });
        return new RenderHandoff(folder, prompt, files.ToArray());
    }
    public static string DownloadPath(Project p, string suggested)
    {
        // Only the extension of the suggested name is kept. The saved file is named with a
        // timestamp plus 8 hex characters from a new GUID.
        var extension = Path.GetExtension(Path.GetFileName(suggested)).ToLowerInvariant();
        if (!new[] { ".png", ".jpg", ".jpeg", ".webp" }.Contains(extension)) throw new InvalidDataException("Only PNG, JPG and WebP image downloads are saved by this render browser.");
        return p.Resolve("Renders/ChatGPT/" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8] + extension);
    }
}
