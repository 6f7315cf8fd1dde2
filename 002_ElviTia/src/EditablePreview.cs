/*
 * Supplies a preview mesh and its per-object triangle ranges, so a picked triangle can be mapped
 * back to an object. Calls to Load run one at a time. The run's own preview.stl and index are
 * reused when a receipt stamp matches the index and its ranges cover the STL's triangle count
 * exactly. Otherwise a Blender background job exports a mesh and index into a folder keyed by a
 * hash of the model and scene object ids. A missing or failed display mesh is then restored from
 * that export.
 */
using System.IO;
using System.Windows.Media.Media3D;

namespace ElviTia;
// Bound one selectable triangle range to its owning object and colour.
public sealed class PreviewObjectRange { public string Id { get; set; } = ""; public int Start { get; set; } public int Count { get; set; } public int[] Color { get; set; } = { 180, 180, 180 };
    public string ObjectId => Id;
    /// <summary>Start and Count are in triangles, so the range is [Start, Start + Count).</summary>
    public bool ContainsTriangle(int triangle) => triangle >= Start && triangle < Start + Count; }

// Prepares Blender's indexed STL off the UI thread and validates it before trusting the list.
public static class EditablePreview
{
    /// <summary>
    /// Allows one Load at a time across callers. It is acquired before the try block, so a
    /// cancelled wait throws without releasing.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1);
    public static async Task<(string Path, List<PreviewObjectRange> Ranges)> Load(
        Project p, string blender, CancellationToken token)
    {
        await Gate.WaitAsync(token);
        try
        {
            string mesh = p.Resolve(p.CurrentRun + "/preview.stl"), index = mesh + ".objects.json";
            if (File.Exists(index) && File.Exists(p.Resolve(p.CurrentRun + "/preview-receipt.json")))
            {
                PreviewCache.Check(p);
                var objects = Json.Read<List<PreviewObjectRange>>(index);
                var receipt = Json.Read<PreviewReceipt>(p.Resolve(p.CurrentRun + "/preview-receipt.json"));
                // The receipt must record the index's current stamp, so an index rewritten after
                // the receipt falls through to regeneration, as does an empty list.
                if (receipt.ObjectIndexStamp == WorkingModel.Stamp(index) && objects.Count > 0)
                {
                // A binary STL has an 80-byte header followed by a 32-bit triangle count, which is
                // read here.
                using var r = new BinaryReader(File.OpenRead(mesh)); r.BaseStream.Position = 80;
                uint faces = r.ReadUInt32(); long expected = 0;
                // Ranges must start at triangle 0 and follow each other with no gap or overlap,
                // each must be non-empty, and colours must be RGB values from 0 to 255. For
                // example, counts 12 and 30 need starts 0 and 12 and a mesh of 42 triangles.
                foreach (var o in objects) { if (o.Start != expected || o.Count <= 0 || o.Color.Length != 3
                    || o.Color.Any(c => c is < 0 or > 255)) throw new IOException("Invalid selectable preview index."); expected += o.Count; }
                if (expected != faces) throw new IOException("Selectable preview index does not match its mesh.");
                return (mesh, objects);
                }
            }
            string model = WorkingModel.Current(p);
            var scene = Json.Read<Scene>(p.Resolve(p.CurrentRun + "/scene.json"));
            // The folder key changes whenever the model path, its stamp or the ordered scene
            // object ids change, so each combination gets its own export.
            string stamp = LibraryCache.Hash("preview-lod-v1" + model + WorkingModel.Stamp(model)
                + Json.Encode(scene.Objects.Select(o => o.Id)));
            string folder = p.Resolve(p.CurrentRun + "/EditablePreview/" + stamp), generatedMesh = Path.Combine(folder, "preview.stl");
            string generatedIndex = Path.Combine(folder, "objects.json"), done = Path.Combine(folder, "complete.txt");
            // complete.txt is written only after a successful export of an unchanged model, so a
            // folder missing it or either output is rebuilt.
            if (!File.Exists(done) || !File.Exists(generatedMesh) || !File.Exists(generatedIndex))
            {
                Directory.CreateDirectory(folder);
                string job = Path.Combine(folder, "job.json");
                Json.Save(job, new { modelPath = model, outputPath = generatedMesh, indexPath = generatedIndex, objectIds = scene.Objects.Select(o => o.Id).ToArray() });
                string script = Path.Combine(folder, "export.py");
                await File.WriteAllTextAsync(script, (await RuntimeTemplates.Read("editable_preview.py", token)).Replace(
                    "__PREVIEW_LOD__", await RuntimeTemplates.Read("preview_lod.py", token))
                    .Replace("__JOB_LITERAL__", System.Text.Json.JsonSerializer.Serialize(job)), token);
                // Runs the script headless, without user settings or auto-run scripts, with a
                // Python error turned into exit code 1 and a five-minute limit.
                await Processes.Run(blender, ["--background", "--factory-startup", "--disable-autoexec",
                    "--python-exit-code", "1", "--python", script], folder, Path.Combine(folder, "export.log"),
                    TimeSpan.FromMinutes(5), token);
                using var result = System.Text.Json.JsonDocument.Parse(
                    await File.ReadAllTextAsync(job + ".result.json", token));
                if (!result.RootElement.GetProperty("ok").GetBoolean())
                    throw new IOException(result.RootElement.GetProperty("error").GetString());
                // Hashing again detects a model saved during the export, which would leave the
                // mesh out of date.
                string after = LibraryCache.Hash("preview-lod-v1" + model + WorkingModel.Stamp(model)
                    + Json.Encode(scene.Objects.Select(o => o.Id)));
                if (after != stamp) throw new IOException("Model changed while preparing preview. Reopen preview.");
                await File.WriteAllTextAsync(done, "complete", token);
            }
            var selectable = Json.Read<List<PreviewObjectRange>>(generatedIndex);
            string displayMesh = p.Resolve(p.CurrentRun + "/preview.stl");
            // Restores the display mesh when it is absent or flagged by an error file. The mesh is
            // copied to a temporary file and then moved over the target.
            if (!File.Exists(displayMesh) || File.Exists(displayMesh + ".error.txt"))
            {
                string after = LibraryCache.Hash("preview-lod-v1" + model + WorkingModel.Stamp(model)
                    + Json.Encode(scene.Objects.Select(o => o.Id)));
                if (after != stamp) throw new IOException("Model changed while preparing preview. Reopen preview.");
                string temporary = displayMesh + ".recover.tmp";
                File.Copy(generatedMesh, temporary, true); File.Move(temporary, displayMesh, true);
                PreviewCache.Record(p, "Native geometry (preview detail)");
                if (File.Exists(displayMesh + ".error.txt")) File.Delete(displayMesh + ".error.txt");
            }
            return (generatedMesh, selectable);
        }
        finally { Gate.Release(); }
    }
}
