/*
 * Converts a saved Blender model to DAE or FBX by running Blender headless on a one-off job in a
 * fresh temporary folder. The job file names the input, the output and the format. The script
 * template receives the job path as a JSON string literal, and success is read from
 * export.json.result.json. The output must then exist and be non-empty.
 */
using System.IO;
using System.Text.Json;
namespace ElviTia;
public static class ModelExport{
public static async Task Convert(string blender,string source,string output,CancellationToken token){
string format=Path.GetExtension(output).TrimStart('.').ToLowerInvariant();if(format!="dae"&&format!="fbx")throw new IOException("Choose DAE for SketchUp or FBX for 3ds Max.");
if(!Path.GetExtension(source).Equals(".blend",StringComparison.OrdinalIgnoreCase)||!File.Exists(source))throw new IOException("Export requires a saved Blender model.");
string folder=Path.Combine(Path.GetTempPath(),"Console3D-Export",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);
string job=Path.Combine(folder,"export.json");
Json.Save(job,new{input=Path.GetFullPath(source),output=Path.GetFullPath(output),format});
string script=Path.Combine(folder,"export.py");
string template=await RuntimeTemplates.Read("export_blender_model.py",token);
await File.WriteAllTextAsync(script,template.Replace("__JOB_LITERAL__",JsonSerializer.Serialize(job)),token);
// Factory startup and disabled autoexec stop user add-ons and scripts stored in the .blend from
// running, --python-exit-code 1 turns a script error into a non-zero exit, and the run is capped
// at 15 minutes.
await Processes.Run(blender,["--background","--factory-startup","--disable-autoexec","--python-exit-code","1","--python",script],folder,Path.Combine(folder,"export.log"),TimeSpan.FromMinutes(15),token);
using var result=JsonDocument.Parse(await File.ReadAllTextAsync(job+".result.json",token));
if(!result.RootElement.GetProperty("ok").GetBoolean())throw new IOException("Export failed: "+result.RootElement.GetProperty("error").GetString());
if(!File.Exists(output)||new FileInfo(output).Length==0)throw new IOException("No exported model was created.");
}
}
