/*
 * Loads text resources embedded in the assembly under the Console3D.Automation. prefix;
 * Materialize writes one into a folder and returns its path.
 */
namespace ElviTia;
/// <summary>
/// A missing resource throws IOException, and Materialize blocks on Read and replaces any existing
/// file of that name.
/// </summary>
public static class RuntimeTemplates { public static async Task<string> Read(string name, CancellationToken token=default) { using var s=(typeof(RuntimeTemplates).Assembly.GetManifestResourceStream("Console3D.Automation."+name)??throw new IOException("Missing runtime template: "+name)); using var reader=new StreamReader(s); return await reader.ReadToEndAsync(token); } public static string Materialize(string name,string folder){ Directory.CreateDirectory(folder); string path=Path.Combine(folder,name); File.WriteAllText(path,Read(name).GetAwaiter().GetResult()); return path;}}
