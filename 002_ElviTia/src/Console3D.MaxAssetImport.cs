/*
 * Converts a 3ds Max model to FBX by running an external batch executable on a generated Python
 * script. It writes a JSON job file naming the source and output, fills the script template with
 * the job path, and runs the process with a 15-minute limit. It then reads the result JSON written
 * next to the job file to decide whether the conversion succeeded.
 */
using System.IO;
using System.Text.Json;

namespace ElviTia
{
    public static class MaxAssetImport
    {
        public static async Task<string> Convert(string? batch, string source, string folder, CancellationToken token)
        {
            // A missing or nonexistent executable fails before any file is written.
            if (batch == null || !File.Exists(batch)) throw new IOException("3ds Max with its FBX exporter must be installed to convert a MAX model.");
            Directory.CreateDirectory(folder);
            var output = Path.Combine(folder, "asset.fbx");
            var job = Path.Combine(folder, "export.json");
            Json.Save(job, new { source = Path.GetFullPath(source), output });
            var script = Path.Combine(folder, "export.py");
            var template = await RuntimeTemplates.Read("export_max_asset.py", token);
            // Serialising the path gives a quoted, escaped string literal to put in place of the
            // placeholder.
            await File.WriteAllTextAsync(script, template.Replace("__JOB_LITERAL__", JsonSerializer.Serialize(job)), token);
            await Processes.Run(batch, [script], folder, Path.Combine(folder, "max-export.log"), TimeSpan.FromMinutes(15), token);
            var result = job + ".result.json";
            if (!File.Exists(result)) throw new IOException("MAX conversion did not finish. Check max-export.log.");
            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(result, token));
            if (!document.RootElement.GetProperty("ok").GetBoolean()) throw new IOException("MAX conversion failed: " + document.RootElement.GetProperty("error").GetString());
            // An ok result still fails if asset.fbx was not written.
            return File.Exists(output) ? output : throw new IOException("MAX conversion did not produce FBX.");
        }
    }
}
