using System.Diagnostics;
using System.IO;
namespace ElviTia;

public sealed record Installation(string? AutoCad, string? CoreConsole, string? Max, string? MaxBatch, string? SketchUp, string? Blender = null, string? Revit = null, string? Rhino = null, string? Archicad = null, string? Cinema4D = null)
{
    public static Installation Detect()
    {
        // Case-insensitive, so a folder reached by several roots, hives or views is tried once.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            foreach (var vendor in new[] { "Autodesk", "SketchUp", "Blender Foundation", "McNeel", "GRAPHISOFT", "Maxon" })
            {
                var v = Path.Combine(root, vendor);
                if (Directory.Exists(v)) foreach (var p in Directory.GetDirectories(v)) candidates.Add(p);
            }
        }
        // Registry fallback covers perpetual/custom installations under non-standard roots.
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser })
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                // Only a SecurityException is swallowed, per hive and view, so one unreadable view
                // doesn't stop the others; other errors propagate.
                try
                {
                    using var b = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                    using var u = b.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (u is null) continue;
                    foreach (var n in u.GetSubKeyNames())
                    {
                        using var k = u.OpenSubKey(n); var name = k?.GetValue("DisplayName") as string ?? "";
                        // DisplayName matching is case-sensitive, and a listed install location is
                        // kept only if the folder exists.
                        if (name.Contains("AutoCAD") || name.Contains("3ds Max") || name.Contains("SketchUp") || name.Contains("Blender") || name.Contains("Revit") || name.Contains("Rhino") || name.Contains("Archicad") || name.Contains("Cinema 4D"))
                        {
                            var where = k?.GetValue("InstallLocation") as string; if (where is not null && Directory.Exists(where)) candidates.Add(where);
                        }
                    }
                }
                catch (System.Security.SecurityException) { }
            }
        // Lookups run only after every candidate folder is gathered, since Candidate reads the
        // finished set.
        var acad = Candidate("acad.exe", "ARCHAI_AUTOCAD");
        var max = Candidate("3dsmax.exe", "ARCHAI_3DSMAX");
        var skp = Candidate("SketchUp.exe", "ARCHAI_SKETCHUP");
        var blend = Candidate("blender.exe", "ARCHAI_BLENDER") ?? BlenderDependency.LocalPath();
        var revit = Candidate("Revit.exe", "ARCHAI_REVIT");
        // After the direct lookup, Rhino.exe is sought in a System subfolder, then under top-level
        // "Rhino *" folders.
        var rhino = Candidate("Rhino.exe", "ARCHAI_RHINO") ?? candidates.OrderByDescending(x=>x,StringComparer.OrdinalIgnoreCase).Select(x=>Path.Combine(x,"System","Rhino.exe")).FirstOrDefault(File.Exists);
        if (rhino is null) foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }) if (Directory.Exists(root)) { rhino = Directory.EnumerateDirectories(root, "Rhino *", SearchOption.TopDirectoryOnly).OrderByDescending(x=>x).Select(x=>Path.Combine(x,"System","Rhino.exe")).FirstOrDefault(File.Exists); if (rhino is not null) break; }
        var archicad = Candidate("ARCHICAD.exe", "ARCHAI_ARCHICAD");
        var c4d = Candidate("Cinema 4D.exe", "ARCHAI_CINEMA4D");
        // The console and batch tools are searched only beside the main executable; without it
        // they stay null.
        return new(acad, acad is null ? null : Existing(Path.Combine(Path.GetDirectoryName(acad)!, "accoreconsole.exe")), max, max is null ? null : Existing(Path.Combine(Path.GetDirectoryName(max)!, "3dsmaxbatch.exe")), skp, blend, revit, rhino, archicad, c4d);
        static string? Existing(string path) => File.Exists(path) ? path : null;
        string? Candidate(string name, string env)
        {
            var overridden = Environment.GetEnvironmentVariable(env);
            // An override that names no existing file is ignored, and discovery falls through to
            // the scanned folders.
            if (!string.IsNullOrWhiteSpace(overridden) && File.Exists(overridden)) return Path.GetFullPath(overridden);
            // Folders are tried in descending name order; the first containing the executable
            // wins.
            return candidates.OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase).Select(x => Path.Combine(x, name)).FirstOrDefault(File.Exists);
        }
    }
}

public static class Processes
{
    public static async Task Run(string executable,IEnumerable<string> args,string work,string log,TimeSpan timeout,CancellationToken token)
    {
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(token); linked.CancelAfter(timeout);
        var p=new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=work,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=System.Text.Encoding.Unicode,StandardErrorEncoding=System.Text.Encoding.Unicode};
        foreach(var a in args)p.ArgumentList.Add(a);
        using var process=System.Diagnostics.Process.Start(p)??throw new IOException("Could not start "+Path.GetFileName(executable));
        // Drain both pipes concurrently; serial waits can deadlock a worker on a full pipe and then make cleanup unbounded.
        var stdout=process.StandardOutput.ReadToEndAsync(); var stderr=process.StandardError.ReadToEndAsync();
        // The log is written in finally, so a timed-out or cancelled run still leaves both streams
        // on disk.
        try{await process.WaitForExitAsync(linked.Token);}
        catch(OperationCanceledException){
            // Escalate a stuck first-run dialog/worker to a tree kill, then wait for Windows to release pipes.
            try{ if(!process.HasExited) process.Kill(true); }
            catch(InvalidOperationException){}
            // If the caller's token is set, the cancellation is rethrown; otherwise the timeout
            // fired.
            await process.WaitForExitAsync(CancellationToken.None); if(!token.IsCancellationRequested) throw new TimeoutException(Path.GetFileName(executable)+" timed out. Check its license and first-run dialogs."); throw;
        }
        finally{ var o=await stdout; var e=await stderr; await File.WriteAllTextAsync(log,o+"\n"+e); }
        if(process.ExitCode!=0) throw new IOException(Path.GetFileName(executable)+" failed (exit "+process.ExitCode+"). See "+log);
    }
}
