/*
 * Finds installed modeling tools, runs external programs under a time limit, and provides
 * command-line checks that exercise them. Installation.Detect gathers candidate install folders
 * from vendor folders under Program Files and from uninstall registry entries, then resolves each
 * executable by environment override or by the highest-sorted candidate folder that holds it.
 * Processes.Run starts a tool, drains its output into a log, and turns a timeout or a nonzero exit
 * into an exception. Diagnostics.Run picks a flag, makes a fresh temporary folder, detects
 * installations and runs the matching check, which builds small scenes through the runners and
 * pipeline and then verifies the files they leave.
 */
using System.Diagnostics;
using System.IO;
namespace ElviTia;

/// <summary>
/// Each path is null when that tool was not found; the core console and batch entries are only
/// looked for next to a found AutoCAD or 3ds Max executable.
/// </summary>
public sealed record Installation(string? AutoCad, string? CoreConsole, string? Max, string? MaxBatch, string? SketchUp, string? Blender = null, string? Revit = null, string? Rhino = null, string? Archicad = null, string? Cinema4D = null)
{
    public static Installation Detect()
    {
        // Case-insensitive so a folder reached both by the directory scan and by the registry is
        // kept once.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            foreach (var vendor in new[] { "Autodesk", "SketchUp", "Blender Foundation", "McNeel", "GRAPHISOFT", "Maxon" })
            {
                var v = Path.Combine(root, vendor);
                // Every subfolder of a vendor folder becomes a candidate without inspection;
                // Candidate later tests each one for the executable it needs.
                if (Directory.Exists(v)) foreach (var p in Directory.GetDirectories(v)) candidates.Add(p);
            }
        }
        // Registry fallback covers perpetual/custom installations under non-standard roots.
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser })
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                // Only SecurityException is caught, so an unreadable hive or view is skipped while
                // other registry errors still propagate.
                try
                {
                    using var b = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                    using var u = b.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    // Inside the try this moves on to the next registry view when the uninstall
                    // key is absent.
                    if (u is null) continue;
                    foreach (var n in u.GetSubKeyNames())
                    {
                        // An entry without a DisplayName becomes an empty string, so the product
                        // checks below fail instead of throwing.
                        using var k = u.OpenSubKey(n); var name = k?.GetValue("DisplayName") as string ?? "";
                        // These are case-sensitive ordinal matches, and a matching entry only
                        // counts when its InstallLocation exists on disk.
                        if (name.Contains("AutoCAD") || name.Contains("3ds Max") || name.Contains("SketchUp") || name.Contains("Blender") || name.Contains("Revit") || name.Contains("Rhino") || name.Contains("Archicad") || name.Contains("Cinema 4D"))
                        {
                            var where = k?.GetValue("InstallLocation") as string; if (where is not null && Directory.Exists(where)) candidates.Add(where);
                        }
                    }
                }
                catch (System.Security.SecurityException) { }
            }
        // Each tool is resolved by Candidate: a valid environment override first, else the
        // candidate folders.
        var acad = Candidate("acad.exe", "ARCHAI_AUTOCAD");
        var max = Candidate("3dsmax.exe", "ARCHAI_3DSMAX");
        var skp = Candidate("SketchUp.exe", "ARCHAI_SKETCHUP");
        // When no folder holds Blender, the locally managed copy from BlenderDependency is used
        // instead.
        var blend = Candidate("blender.exe", "ARCHAI_BLENDER") ?? BlenderDependency.LocalPath();
        var revit = Candidate("Revit.exe", "ARCHAI_REVIT");
        // Rhino keeps its executable in a System subfolder, so the plain name search misses it and
        // each candidate's System folder is tried next.
        var rhino = Candidate("Rhino.exe", "ARCHAI_RHINO") ?? candidates.OrderByDescending(x=>x,StringComparer.OrdinalIgnoreCase).Select(x=>Path.Combine(x,"System","Rhino.exe")).FirstOrDefault(File.Exists);
        // Last resort: scan the top level of each Program Files root for folders named "Rhino *",
        // stopping at the first root that yields an executable.
        if (rhino is null) foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }) if (Directory.Exists(root)) { rhino = Directory.EnumerateDirectories(root, "Rhino *", SearchOption.TopDirectoryOnly).OrderByDescending(x=>x).Select(x=>Path.Combine(x,"System","Rhino.exe")).FirstOrDefault(File.Exists); if (rhino is not null) break; }
        var archicad = Candidate("ARCHICAD.exe", "ARCHAI_ARCHICAD");
        var c4d = Candidate("Cinema 4D.exe", "ARCHAI_CINEMA4D");
        return new(acad, acad is null ? null : Existing(Path.Combine(Path.GetDirectoryName(acad)!, "accoreconsole.exe")), max, max is null ? null : Existing(Path.Combine(Path.GetDirectoryName(max)!, "3dsmaxbatch.exe")), skp, blend, revit, rhino, archicad, c4d);
        static string? Existing(string path) => File.Exists(path) ? path : null;
        string? Candidate(string name, string env)
        {
            var overridden = Environment.GetEnvironmentVariable(env);
            // An override that is blank or names a missing file is ignored without warning, and
            // detection falls through to the folder search.
            if (!string.IsNullOrWhiteSpace(overridden) && File.Exists(overridden)) return Path.GetFullPath(overridden);
            // Descending string order prefers the later-sorting folder, so "Tool 9" beats "Tool
            // 10", because the comparison is by text, not number.
            return candidates.OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase).Select(x => Path.Combine(x, name)).FirstOrDefault(File.Exists);
        }
    }
}

public static class Processes
{
    /// <summary>
    /// The log file is overwritten on every call, whether the tool succeeds, fails or times out.
    /// </summary>
    public static async Task Run(string executable,IEnumerable<string> args,string work,string log,TimeSpan timeout,CancellationToken token)
    {
        // The linked source cancels when either the caller's token fires or the timeout elapses,
        // letting the catch tell the two apart.
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(token); linked.CancelAfter(timeout);
        // Both streams are decoded as UTF-16, so a tool writing another encoding yields garbled
        // log text.
        var p=new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=work,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=System.Text.Encoding.Unicode,StandardErrorEncoding=System.Text.Encoding.Unicode};
        foreach(var a in args)p.ArgumentList.Add(a);
        // Start returning null is turned into an IOException naming only the file, not the full
        // path.
        using var process=System.Diagnostics.Process.Start(p)??throw new IOException("Could not start "+Path.GetFileName(executable));
        // Drain both pipes concurrently; serial waits can deadlock a worker on a full pipe and then make cleanup unbounded.
        var stdout=process.StandardOutput.ReadToEndAsync(); var stderr=process.StandardError.ReadToEndAsync();
        // If the wait is cancelled, the process tree is killed before the output tasks are awaited
        // in finally, since those tasks only finish once the pipes close.
        try{await process.WaitForExitAsync(linked.Token);}
        catch(OperationCanceledException){
            // Escalate a stuck first-run dialog/worker to a tree kill, then wait for Windows to release pipes.
            try{ if(!process.HasExited) process.Kill(true); }
            catch(InvalidOperationException){}
            // The uncancelled wait lets the kill complete; a timeout surfaces as TimeoutException,
            // while caller cancellation rethrows the original OperationCanceledException.
            await process.WaitForExitAsync(CancellationToken.None); if(!token.IsCancellationRequested) throw new TimeoutException(Path.GetFileName(executable)+" timed out. Check its license and first-run dialogs."); throw;
        }
        finally{ var o=await stdout; var e=await stderr; await File.WriteAllTextAsync(log,o+"\n"+e); }
        // The exit code is checked only after finally has written the log, so the message can
        // point to a complete log.
        if(process.ExitCode!=0) throw new IOException(Path.GetFileName(executable)+" failed (exit "+process.ExitCode+"). See "+log);
    }
}

/// <summary>
/// Command-line checks: each flag drives the same classes the window uses on a small scene or file
/// it makes in a temporary folder, then checks that the expected output exists.
/// </summary>
public static class Diagnostics
{
    /// <summary>
    /// Maps each flag to a check that receives the detected installation, a fresh work folder and a
    /// token, returns a success message, and throws to report failure.
    /// </summary>
    static readonly Dictionary<string, Func<Installation, string, CancellationToken, Task<string>>> Checks = new()
    {
        ["--api-diagnostic"] = async (_, _, t) => { using var api = new OpenAi(""); return "AI connection OK · " + await api.CheckConnection("gpt-6-astra", t); },
        ["--cad-file-test"] = async (i, w, t) =>
        {
            string dxf = Path.Combine(w, "line.dxf");
            // A minimal DXF holding a single LINE entity, so the extracted text must mention LINE
            // for the check to pass.
            await File.WriteAllTextAsync(dxf, "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\n0\n10\n0\n20\n0\n30\n0\n11\n1000\n21\n0\n31\n0\n0\nENDSEC\n0\nEOF\n", t);
            var data = await Cad.Extract(Host(i.CoreConsole, "AutoCAD Core Console"), dxf, w, t);
            return data.Contains("LINE") ? "AutoCAD read the test drawing" : throw new IOException("The extracted drawing has no LINE entity.");
        },
        ["--acad3d-test"] = async (i, w, t) => { await Acad3DRunner.Build(Host(i.CoreConsole, "AutoCAD Core Console"), Sample(), Path.Combine(w, "plan.png"), Path.Combine(w, "run"), Path.Combine(w, "renders"), null, t); return Expect(w, "run/model.dwg"); },
        ["--sketchup-test"] = async (i, w, t) => { await SketchUpRunner.Build(Host(i.SketchUp, "SketchUp"), Sample(), Path.Combine(w, "run"), Path.Combine(w, "renders"), null, t); return Expect(w, "run/model.skp"); },
        ["--rhino-test"] = async (_, w, t) => { await RhinoRunner.Build(Sample(), Path.Combine(w, "run"), Path.Combine(w, "renders"), null, t); return Expect(w, "run/model.3dm"); },
        ["--blender-test"] = async (i, w, t) => { await BlenderRunner.Build(Host(i.Blender, "Blender"), Sample(), Path.Combine(w, "run"), Path.Combine(w, "renders"), null, t); return Expect(w, "run/model.blend"); },
        ["--import-max-test"] = async (i, w, t) =>
        {
            // Both steps need 3ds Max batch; the conversion reads the model.max the build
            // produced, so a failed build also stops the import.
            string batch = Host(i.MaxBatch, "3ds Max");
            await MaxRunner.Build(batch, Sample(), Path.Combine(w, "run"), Path.Combine(w, "renders"), null, t);
            await MaxAssetImport.Convert(batch, Expect(w, "run/model.max"), Path.Combine(w, "import"), t);
            return Expect(w, "import/asset.fbx");
        },
        ["--self-test"] = async (i, w, t) =>
        {
            // Generates from the sample draft, moves the table 500 mm along x, regenerates with
            // that id marked as moved, then expects two history entries, one undo record, and undo
            // restoring the first run.
            var p = NewProject(w, "Rhino", "Diagnostic room");
            var pipeline = new Pipeline(i, Console.WriteLine);
            await pipeline.Generate(p, "", t, draft: Sample());
            string first = p.CurrentRun;
            // Objects[1] is the table because Sample lists the floor first and the table second.
            var moved = Scene.Read(p); moved.Objects[1].Position[0] += 500;
            await pipeline.Generate(p, "Move the table 500 mm", t, draft: moved, movedIds: [moved.Objects[1].Id]);
            if (p.History.Count != 2 || RevisionUndo.Read(p).Count != 1) throw new IOException("The revision was not recorded for undo.");
            await RevisionUndo.Undo(p, t);
            return p.CurrentRun == first ? "Generation, revision and undo OK" : throw new IOException("Undo did not restore the first model.");
        },
        ["--integration-test"] = async (i, w, t) => { var p = await Generated(i, w, i.Blender != null ? "Blender" : "Rhino", t); return "AI model built: " + Expect(p.Root, p.CurrentRun + "/scene.json"); },
        ["--asset-test"] = async (i, w, t) => { var p = await Placed(i, w, null, t); return "Asset placed: " + p.Assets.Last().Name; },
        ["--asset-revision-test"] = async (i, w, t) =>
        {
            var p = await Placed(i, w, null, t);
            var scene = Scene.Read(p);
            // The last asset object is the one Placed just added.
            var placed = scene.Objects.Last(o => o.Kind == "asset");
            var asset = new ProjectAsset { Id = "a_" + Guid.NewGuid().ToString("N")[..12], Name = "Diagnostic replacement.blend", Kind = "model" };
            // The replacement targets a group that holds only the placed object.
            var ready = ModelReplacement.Prepare(scene, asset, [new ObjectGroup("preview", placed.Label, [placed.Id])]);
            ModelReplacement.Validate(scene, ready, [placed.Id]);
            await new Pipeline(i, Console.WriteLine).ApplyPlacement(p, Path.Combine(w, "asset", "model.blend"), asset, [placed.Id], "Replace selected objects :" + placed.Label, t, existing: ready);
            // Passes only when the replaced object's id is gone from the rewritten scene.
            return Scene.Read(p).Object(placed.Id) == null ? "Asset replaced" : throw new IOException("The replaced asset is still in the model.");
        },
        ["--placement-integration-test"] = async (i, w, t) => { var p = await Placed(i, w, await Generated(i, w, "Blender", t), t); return "AI model with placed asset: " + p.CurrentRun; },
    };

    /// <summary>Runs the check named by the first known flag: 0 when it passes, 1 with the reason printed when it fails.</summary>
    public static async Task<int> Run(string[] args)
    {
        // Unknown arguments are ignored; the first argument that names a check wins.
        string flag = args.FirstOrDefault(Checks.ContainsKey) ?? "";
        // Exit code 2 separates a missing flag from a failed check, which returns 1.
        if (flag.Length == 0) { Console.Error.WriteLine("No diagnostic flag given."); return 2; }
        // A unique folder per run, for example "--self-test" becomes "self-test-" plus eight hex
        // digits under the temp folder; it is not deleted, so failures can be inspected.
        string work = Path.Combine(Path.GetTempPath(), "ElviTia-Diagnostics", flag.TrimStart('-') + "-" + Guid.NewGuid().ToString("N")[..8]);
        // One 30-minute budget covers the whole check, including every external tool it starts.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        try
        {
            Directory.CreateDirectory(work);
            // Detection runs inside the try, so any detection error is also reported as a failed
            // check.
            Console.WriteLine(flag + " passed: " + await Checks[flag](Installation.Detect(), work, timeout.Token));
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine(flag + " failed: " + ex.Message + " (files in " + work + ")"); return 1; }
    }

    /// <summary>
    /// Turns a null tool path into a readable failure naming the missing tool.
    /// </summary>
    static string Host(string? path, string name) => path ?? throw new IOException(name + " is not installed; this check needs it.");

    static string Expect(string root, string relative)
    {
        string path = Path.GetFullPath(Path.Combine(root, relative));
        // An empty file counts as missing, so a tool that only created its output file does not
        // pass.
        return File.Exists(path) && new FileInfo(path).Length > 0 ? path : throw new IOException("Expected output is missing: " + path);
    }

    /// <summary>
    /// Only the id "floor" gets the architecture category; all boxes sit at z = 0 with no rotation.
    /// </summary>
    static SceneObject Box(string id, string label, double x, double y, double w, double d, double h) =>
        new() { Id = id, Label = label, Kind = "box", Category = id == "floor" ? "architecture" : "furniture", Position = [x, y, 0], Size = [w, d, h], Rotation = [0, 0, 0] };

    /// <summary>
    /// Returns a new scene on every call, so edits such as the table move do not leak between
    /// checks.
    /// </summary>
    static Scene Sample() => new()
    {
        Summary = "Diagnostic room",
        Objects = [Box("floor", "Floor", 0, 0, 4000, 3000, 20), Box("table", "Table", 0, 0, 1200, 800, 750)],
        Cameras = [new Camera { Name = "View 1", Position = [3000, -3000, 1600], Target = [0, 0, 700], Fov = 60 }]
    };

    static Project NewProject(string work, string modeler, string brief)
    {
        string input = Path.Combine(work, "plan.png");
        // A preview image of the sample scene serves as the project's input plan.
        ScenePreview.Save(Sample(), input, 0);
        var p = Project.Create(Path.Combine(work, "Projects"), "Diagnostic " + modeler, input, []);
        // These settings are written to disk by Save before any pipeline run reads the project.
        p.Modeler = modeler; p.Type = "Interior"; p.Units = "Millimeters"; p.PlanningModel = "gpt-6-astra"; p.PlanningEffort = "low"; p.Instructions = brief;
        p.Save();
        return p;
    }

    /// <summary>The first model planned by OpenAI from the test plan and brief, built by the given modeler.</summary>
    static async Task<Project> Generated(Installation i, string work, string modeler, CancellationToken t)
    {
        // Checks for Blender before creating the project so a missing Blender fails before any
        // planning request.
        if (modeler == "Blender") Host(i.Blender, "Blender");
        var p = NewProject(work, modeler, "One rectangular room 4000 x 3000 mm, 2700 mm high: walls and one 900 mm door only.");
        // The measurement callback answers every question with the same fixed room width in
        // millimeters.
        await new Pipeline(i, Console.WriteLine).Generate(p, "", t, measurements: (_, _) => Task.FromResult(new MeasurementInfo { Units = "Millimeters", Feature = "Room width", Size = "4000 mm" }));
        return p.CurrentRun.Length > 0 ? p : throw new IOException("The generation recorded no model.");
    }

    /// <summary>Places a Blender model made for the test into the project (a new Blender project when none is given).</summary>
    static async Task<Project> Placed(Installation i, string work, Project? p, CancellationToken t)
    {
        string blender = Host(i.Blender, "Blender");
        // Without a given project, a Blender project is built from the sample draft so there is a
        // scene to place into.
        if (p == null) { p = NewProject(work, "Blender", "Diagnostic room"); await new Pipeline(i, Console.WriteLine).Generate(p, "", t, draft: Sample()); }
        var chair = new Scene { Summary = "Diagnostic asset", Objects = [Box("seat", "Seat", 0, 0, 500, 500, 450)], Cameras = Sample().Cameras };
        // The chair model is written under work/asset without rendering views; Expect below then
        // requires asset/model.blend.
        await BlenderRunner.Build(blender, chair, Path.Combine(work, "asset"), Path.Combine(work, "asset-renders"), null, t, renderViews: false);
        var scene = Scene.Read(p);
        var asset = new ProjectAsset { Id = "a_" + Guid.NewGuid().ToString("N")[..12], Name = "Diagnostic chair.blend", Kind = "model" };
        var ready = ModelPlacement.Prepare(scene, asset);
        ModelPlacement.ValidateAddition(scene, ready);
        // The empty id list makes this an addition rather than a replacement of existing objects.
        await new Pipeline(i, Console.WriteLine).ApplyPlacement(p, Expect(work, "asset/model.blend"), asset, [], "Place imported model: Diagnostic chair", t, existing: ready);
        // Passes only when an asset object in the scene links to an asset recorded in the project.
        return Scene.Read(p).Objects.Any(o => o.Kind == "asset" && p.Assets.Any(a => a.Id == o.AssetId)) ? p : throw new IOException("The placed asset is not in the model.");
    }
}
