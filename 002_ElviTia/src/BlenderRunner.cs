/*
 * Builds a validated scene into `model.blend` inside a run folder by running Blender headless. It
 * saves the scene and a job file describing object changes, units, asset paths and output
 * locations. It then fills a script template with helper templates and the job path, runs it, and
 * accepts the run only if `result.json` reports success and the expected files exist.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices; namespace ElviTia;
public static class BlenderRunner {
 public static async Task Build(string blender, Scene scene, string run, string renders, string? previous, CancellationToken token, IReadOnlyDictionary<string,string>? assets = null, bool renderViews = true) {
  scene.Validate(); Directory.CreateDirectory(run); Directory.CreateDirectory(renders); var work = Path.Combine(run, "scene.json");
  // `previous` and `assets` are written as an empty string and an empty map when null, so the
  // script always receives both fields.
  Json.Save(work, scene); var job = Path.Combine(run,"job.json"); Json.Save(job, new {renderViews,objectChanges=ObjectChanges.Read(run),units=OutputUnits.Read(run).Name,scene=work,blend=Path.Combine(run,"model.blend"),renders,previous=previous??"",assets=assets??new Dictionary<string,string>()});
  var input = await RuntimeTemplates.Read("build_blender.py", token);
  // The helper templates are inlined before the job path is substituted. The script is written as
  // UTF-8 without a byte order mark.
  var script = Path.Combine(run, "build_blender.py"); await File.WriteAllTextAsync(script, input.Replace("__IES_LIGHTING__", await RuntimeTemplates.Read("ies_lighting.py", token)).Replace("__PREVIEW_LOD__", await RuntimeTemplates.Read("preview_lod.py", token)).Replace("__JOB_LITERAL__", System.Text.Json.JsonSerializer.Serialize(job)), new System.Text.UTF8Encoding(false), token);
  await Processes.Run(blender, ["--background", "--factory-startup", "--python-exit-code", "1", "--python", script], run, Path.Combine(run, "blender.log"), TimeSpan.FromMinutes(15), token);
  // A missing `result.json` means the script stopped before writing its outcome. The log file in
  // the run folder holds the details.
  var result = Path.Combine(run, "result.json"); if (!File.Exists(result)) throw new IOException("Blender did not finish. See blender.log in " + run);
  using var json = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(result, token)); if (!json.RootElement.GetProperty("ok").GetBoolean()) throw new IOException("Blender: " + json.RootElement.GetProperty("error").GetString()); if (!File.Exists(Path.Combine(run,"model.blend")) || new FileInfo(Path.Combine(run,"model.blend")).Length==0) throw new IOException("Blender did not save the model.");
  // Camera i must produce a two-digit, 1-based file, so three cameras expect `view-01.png` to
  // `view-03.png`. When `renderViews` is false, no files are checked.
  for(int i=0;renderViews&&i<scene.Cameras.Count;i++)if(!File.Exists(Path.Combine(renders,$"view-{i+1:00}.png"))) throw new IOException("Blender did not save every camera view.");
 }}
