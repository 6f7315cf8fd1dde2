/*
 * Converts model files into a `.blend` file by running Blender headless on a generated script. A
 * `.blend` source is returned unchanged. A `.max` source is first converted by `MaxAssetImport`,
 * and its output continues as the source. A JSON job file tells the script which file to read and
 * where to save, and the script's result file says whether it succeeded.
 */
using System.IO;
namespace ElviTia;
public static class BlenderModelImport {
 /// <summary>
 /// The first entry combines every extension, and the same extensions appear in the `Supports`
 /// array, so the two lists must change together.
 /// </summary>
 public const string Filter = "Blender-compatible models|*.max;*.blend;*.fbx;*.obj;*.stl;*.ply;*.glb;*.gltf;*.usd;*.usda;*.usdc;*.usdz;*.abc|3ds Max (conversion)|*.max|Blender|*.blend|FBX|*.fbx|OBJ|*.obj|glTF / GLB|*.gltf;*.glb|STL / PLY|*.stl;*.ply|USD|*.usd;*.usda;*.usdc;*.usdz|Alembic|*.abc";
 public static bool Supports(string path) => new[] { ".max", ".blend", ".fbx", ".obj", ".stl", ".ply", ".glb", ".gltf", ".usd", ".usda", ".usdc", ".usdz", ".abc" }.Contains(Path.GetExtension(path).ToLowerInvariant());
 public static async Task<string> Convert(string blender, string source, string folder, CancellationToken token, string? maxBatch = null) {
  if (Path.GetExtension(source).Equals(".blend", StringComparison.OrdinalIgnoreCase)) return source;
  if (Path.GetExtension(source).Equals(".max", StringComparison.OrdinalIgnoreCase)) source=await MaxAssetImport.Convert(maxBatch,source,Path.Combine(folder,"MaxExport"),token);
  // The output name comes from the source file's name, for example `chair.fbx` becomes
  // `chair.blend` in `folder`.
  Directory.CreateDirectory(folder); var output = Path.Combine(folder, Path.GetFileNameWithoutExtension(source) + ".blend"); var job = Path.Combine(folder, "import.json"); Json.Save(job, new { source=Path.GetFullPath(source), output });
  // Serializing the job path produces a quoted string with escaped backslashes, which is then
  // substituted for the placeholder in the script.
  var script = Path.Combine(folder, "import.py"); await File.WriteAllTextAsync(script, (await RuntimeTemplates.Read("import_blender_model.py",token)).Replace("__JOB_LITERAL__", System.Text.Json.JsonSerializer.Serialize(job)), token);
  // `--disable-autoexec` keeps scripts embedded in imported files from running.
  // `--python-exit-code 1` turns a script exception into a nonzero exit.
  await Processes.Run(blender, ["--background","--factory-startup","--disable-autoexec","--python-exit-code","1","--python",script], folder, Path.Combine(folder,"import.log"), TimeSpan.FromMinutes(10), token);
  // The script reports through `import.json.result.json`. When `ok` is false, its `error` text
  // goes into the exception message.
  using var result = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(job + ".result.json", token)); if (!result.RootElement.GetProperty("ok").GetBoolean()) throw new IOException("Model import failed: " + result.RootElement.GetProperty("error").GetString()); if (!File.Exists(output)) throw new IOException("Blender did not save the imported asset."); return output;
 }
}
