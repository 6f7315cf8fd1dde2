/*
 * Turns CAD drawings into text for an AI request, drives a batch modelling process to inspect or
 * build scenes, and turns a selected cabinet into a Loft group. Cad.Extract runs the CAD program
 * on a generated LISP script in a private temporary folder, checks the completion markers, then
 * passes the text to ForAi. ForAi keeps model space plus only the block definitions that INSERTs
 * reach. MaxRunner writes a JSON job and a Python script into the run folder, then runs the batch
 * process or sends a live preview. It trusts only the result file and the output files on disk.
 * ConvertLoftWindow checks a conversion with LoftConversion.Create before returning the request to
 * its caller.
 */
using System.Text.Json;

namespace ElviTia;

public static class Cad
{
    // AutoCAD ingestion boundary: run AutoCAD through Processes.Run with a
    // job-specific script, extract no more than 20,000 entities, and fail
    // if no drawing data appears within 5 minutes.
    public static async Task<string> Extract(
        string executable, string drawing, string work, CancellationToken token)
    {
        // The final copy goes into the work folder, while the CAD program only writes inside the
        // staging folder.
        string result = Path.Combine(work, "drawing.txt");
        // A GUID gives each extraction its own staging folder, so parallel jobs never share a
        // script or an output file.
        string stage = Path.Combine(Path.GetTempPath(),
            "ElviTia-Cad-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            // This check sits inside the try, so the finally block still removes the folder that
            // was just created when the path is rejected.
            if (stage.Any(c => c > 127))
                throw new IOException(
                    "AutoCAD requires an ASCII-only local temporary path for extraction.");
            string localResult = Path.Combine(stage, "drawing.txt");
            string scriptPath = Path.Combine(stage, "extract.scr");
            // Model-space entities plus block definitions. Each block definition
            // is sampled to at most 40 non-hatch entities and marked when sampled;
            // the 20,000 entity limit is reported, never applied in silence.
            string script = """
(setvar "FILEDIA" 0)
(defun aai-record (e f / d) (setq d (entget e)) (prin1 (vl-remove-if-not '(lambda (x) (member (car x) '(0 1 2 3 5 8 10 11 12 13 14 15 16 40 41 42 43 50 51 62 70 71 72 73 90 210))) d) f) (princ "\n" f))
(defun aai-export (/ f s i b e count blockCount sampled) (setq f (open OUTPUT "w") count 0 sampled 0) (princ (strcat "INSUNITS=" (itoa (getvar "INSUNITS")) "\nMODELSPACE\n") f) (setq s (ssget "_X" '((410 . "Model")))) (if s (progn (setq i 0) (repeat (sslength s) (if (< count 20000) (progn (aai-record (ssname s i) f) (setq count (1+ count)))) (setq i (1+ i))))) (princ "\nBLOCK DEFINITIONS (apply INSERT transforms and block origins)\n" f) (setq b (tblnext "BLOCK" T)) (while b (if (not (wcmatch (cdr (assoc 2 b)) "*Model_Space*,*Paper_Space*")) (progn (prin1 b f) (princ "\n" f) (setq e (cdr (assoc -2 b)) blockCount 0) (while (and e (< blockCount 40)) (if (and (< count 20000) (/= (cdr (assoc 0 (entget e))) "HATCH")) (progn (aai-record e f) (setq count (1+ count) blockCount (1+ blockCount)))) (setq e (entnext e))) (if e (progn (setq sampled (1+ sampled)) (princ (strcat "AAI_BLOCK_SAMPLED " (cdr (assoc 2 b)) "\n") f))))) (setq b (tblnext "BLOCK"))) (princ (strcat "\nAAI_BLOCKS_SAMPLED=" (itoa sampled) "\n") f) (if (>= count 20000) (princ "\nAAI_TRUNCATED\n" f)) (princ "\nAAI_COMPLETE\n" f) (close f))
(aai-export)
_.QUIT
_N
""".Replace("OUTPUT", QuoteAutoCadPath(localResult), StringComparison.Ordinal);
            // The script is written as ASCII. Any non-ASCII character becomes '?', which is why
            // the path placed into it must be ASCII.
            await File.WriteAllTextAsync(scriptPath, script + "\n",
                System.Text.Encoding.ASCII, token);
            string log = Path.Combine(work, "autocad.log");
            // The program runs with the staging folder as its working directory. The log goes to
            // the work folder so it survives cleanup. Processes.Run is given a five minute limit
            // and the token.
            await Processes.Run(executable,
                ["/i", drawing, "/s", scriptPath, "/l", "en-US"],
                stage, log, TimeSpan.FromMinutes(5), token);
            // A missing output file means the script never ran or stopped early. The log text
            // "File load canceled" selects the message that points at the script being refused.
            if (!File.Exists(localResult))
            {
                bool untrusted = File.Exists(log) &&
                    (await File.ReadAllTextAsync(log, token)).Contains("File load canceled",
                        StringComparison.OrdinalIgnoreCase);
                throw new IOException(untrusted
                    ? "AutoCAD blocked the extraction script. Check trusted paths and autocad.log."
                    : "AutoCAD produced no drawing data. Check autocad.log.");
            }
            File.Copy(localResult, result, true);
            string data = await File.ReadAllTextAsync(result, token);
            // Three cases reject the data: the script never reached its final marker, the 20,000
            // entity cap was hit, or the text exceeds 900,000 characters. The script prints the
            // truncation marker when count reaches 20000, so a drawing with exactly 20,000
            // entities is also rejected.
            if (!data.Contains("AAI_COMPLETE") || data.Contains("AAI_TRUNCATED") || data.Length > 900000)
                throw new IOException("Drawing is too complex for V1 or extraction was incomplete. Export the relevant floor/room to a separate DWG.");
            // INSUNITS=0 marks a drawing saved without units. The warning is placed first so it
            // comes before the model space text in the result.
            if (data.Contains("INSUNITS=0\n"))
                data = "UNIT WARNING: Drawing has no units. Use the user's explicit units; never silently guess.\n" + data;
            return ForAi(data);
        }
        finally
        {
            // Deletion only happens when the resolved staging path lies directly under the temp
            // root with the ElviTia-Cad- prefix. Directory.Delete is recursive, so this check
            // keeps it within folders this method creates.
            string root = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            if (Path.GetFullPath(stage).StartsWith(root + "ElviTia-Cad-",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Cleanup errors are swallowed so a locked file cannot hide the returned data or
                // the exception already in flight.
                try { Directory.Delete(stage, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Lines before the BLOCK DEFINITIONS header are model space. They pass through unchanged and
    /// are the only place where INSERT names are searched. Text without the header is returned as
    /// it is.
    /// </summary>
    internal static string ForAi(string data)
    {
        var lines = data.Split('\n');
        int start = Array.FindIndex(lines, x => x.StartsWith("BLOCK DEFINITIONS", StringComparison.Ordinal));
        if (start < 0) return data;
        var definitions = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        string? current = null;
        // Each line that starts a BLOCK table record opens a new definition keyed by its group-2
        // name. Later lines, including AAI_BLOCK_SAMPLED markers, are added to it. A duplicate
        // name replaces the earlier definition. A record without a name drops lines until the next
        // record.
        for (int i = start + 1; i < lines.Length; i++)
        {
            string line = lines[i].TrimEnd('\r');
            if (line.StartsWith("AAI_BLOCKS_SAMPLED=", StringComparison.Ordinal) ||
                line == "AAI_COMPLETE") break;
            if (line.StartsWith("((0 . \"BLOCK\")", StringComparison.Ordinal))
            {
                var match = System.Text.RegularExpressions.Regex.Match(line, @"\(2 \. ""([^""]+)""\)");
                current = match.Success ? match.Groups[1].Value : null;
                if (current != null) definitions[current] = [line];
            }
            else if (current != null) definitions[current].Add(line);
        }
        var include = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>();
        for (int i = 0; i < start; i++)
        {
            string? name = ReadInsertBlockName(lines[i]);
            if (name != null) queue.Enqueue(name);
        }
        // Breadth-first walk over INSERT references. For example, model space inserts A, and A's
        // definition inserts B twice, so the result is {A, B}. HashSet.Add returning false skips
        // repeats and ends reference cycles. Names with no definition are added to the set but
        // produce no output.
        while (queue.Count > 0)
        {
            string name = queue.Dequeue();
            if (!include.Add(name) || !definitions.TryGetValue(name, out var dxf)) continue;
            // A block definition can itself contain block insertions.
            foreach (string line in dxf)
            {
                string? nested = ReadInsertBlockName(line);
                if (nested != null) queue.Enqueue(nested);
            }
        }
        var output = new System.Text.StringBuilder();
        // The original header, the AAI_BLOCKS_SAMPLED count and anything after it are dropped. A
        // new header and a single AAI_COMPLETE line replace them.
        for (int i = 0; i < start; i++)
            output.AppendLine(lines[i].TrimEnd('\r'));
        output.AppendLine("BLOCK DEFINITIONS (only blocks referenced by INSERTs; apply transforms and origins)");
        foreach (var definition in definitions)
        {
            if (!include.Contains(definition.Key)) continue;
            foreach (string dxf in definition.Value) output.AppendLine(dxf);
        }
        output.AppendLine("AAI_COMPLETE");
        // The 150,000 character limit is checked on the filtered text. A drawing that passed
        // Extract's 900,000 limit can still fail here.
        if (output.Length > 150000)
            throw new IOException("This drawing has too much referenced geometry for a reliable V1 AI request. Export the relevant floor or room to a separate DWG.");
        return output.ToString();
    }
    /// <summary>
    /// Produces a LISP string literal for the OUTPUT placeholder. For example, C:\T\x\drawing.txt
    /// becomes "C:/T/x/drawing.txt", and any double quote is escaped with a backslash.
    /// </summary>
    internal static string QuoteAutoCadPath(string v) => "\"" + v.Replace("\\", "/").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// The script writes each entity record with its type as the first kept pair, so INSERT records
    /// start with exactly this prefix. The regex then reads the block name from the (2 . "name")
    /// pair.
    /// </summary>
    internal static string? ReadInsertBlockName(string line)
    {
        if (!line.StartsWith("((0 . \"INSERT\")", StringComparison.Ordinal)) return null;
        var match = System.Text.RegularExpressions.Regex.Match(line, @"\(2 \. ""([^""]+)""\)");
        if (!match.Success) return null;
        return match.Groups[1].Value;
    }
}

public static class MaxRunner
{
    // 3ds Max boundary: writes the job and its Python script, runs it through
    // Processes.Run, requires the result file to report success, and requires
    // the expected outputs (a non-empty model.max and every camera PNG) to exist.
    public static async Task Inspect(string batch, string model, string run, string renders,
        CancellationToken token, bool preview = true)
    {
        // Both folders must exist before the job is saved and before the script writes into them.
        Directory.CreateDirectory(run);
        Directory.CreateDirectory(renders);
        string job = Path.Combine(run, "inspect-job.json");
        Json.Save(job, new
        {
            model,
            inventory = Path.Combine(run, "inventory.json"),
            protectedNames = Path.Combine(run, "protected-names.json"),
            renders,
            preview
        });
        string template = await RuntimeTemplates.Read("inspect_scene.py", token);
        string script = Path.Combine(run, "inspect_scene.py");
        // The placeholder is replaced with the job path serialized as a JSON string literal,
        // quotes and escaped backslashes included. The script is written as UTF-8 without a byte
        // order mark.
        await File.WriteAllTextAsync(script, template.Replace("__JOB_LITERAL__",
            JsonSerializer.Serialize(job)), new System.Text.UTF8Encoding(false), token);
        await Processes.Run(batch, [script], run,
            Path.Combine(run, "inspect-3dsmax.log"), TimeSpan.FromMinutes(15), token);
        string result = Path.Combine(run, "inspect-result.json");
        if (!File.Exists(result)) throw new IOException("3ds Max inspection did not finish. See inspect-3dsmax.log.");
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(result, token));
        // GetProperty throws when "ok" or "error" is missing, so a result file with the wrong
        // shape also fails the call.
        if (!document.RootElement.GetProperty("ok").GetBoolean())
            throw new IOException("3ds Max inspection: " +
                document.RootElement.GetProperty("error").GetString());
        // Because && binds tighter than ||, view-01.png is only required when preview is true.
        // Both JSON files are always required.
        if (!File.Exists(Path.Combine(run, "inventory.json")) ||
            !File.Exists(Path.Combine(run, "protected-names.json")) ||
            preview && !File.Exists(Path.Combine(renders, "view-01.png")))
            throw new IOException("3ds Max did not save the model inventory or preview.");
    }

    public static async Task Build(string batch, Scene scene, string run, string renders,
        string? previous, CancellationToken token,
        IReadOnlyDictionary<string,string>? assets = null, IReadOnlyCollection<string>? protectedNames = null,
        Project? liveProject = null, string? fingerprint = null)
    {
        // Validation runs before any file is written, so an invalid scene leaves the run folder
        // untouched.
        scene.Validate();
        Directory.CreateDirectory(run);
        Directory.CreateDirectory(renders);
        Json.Save(Path.Combine(run, "scene.json"), scene);
        string job = Path.Combine(run, "job.json");
        // The protectedNames flag is the live project's ImportedMax value when a live project is
        // given. Otherwise it records whether a protected-name list was passed. The importRoot
        // entry resolves two levels up from run, so D:\P\Runs\07 gives D:\P\Input\Assets\Textures.
        Json.Save(job, new
        {
            changes = ObjectChanges.Read(run),
            outputUnits = OutputUnits.Read(run).Name,
            scene = Path.Combine(run, "scene.json"),
            model = Path.Combine(run, "model.max"),
            renders,
            previous = previous ?? "",
            assets = assets ?? new Dictionary<string,string>(),
            assetSourceDirectories = AssetLibrary.SourceDirectories(run),
            provenance = AssetLibrary.SourceMap(run),
            importRoot = Path.GetFullPath(Path.Combine(run, "..", "..", "Input", "Assets", "Textures")),
            protectedNames = liveProject?.ImportedMax ?? protectedNames != null,
            importedProtected = protectedNames ?? Array.Empty<string>()
        });
        string template = await RuntimeTemplates.Read("build_scene.py", token);
        string script = Path.Combine(run, "build_scene.py");
        string jobPathLiteral = JsonSerializerString(Path.Combine(run, "job.json"));
        // String.Replace matches this placeholder line as exact ordinal text. If the template's
        // line differs, JOB_PATH stays None.
        await File.WriteAllTextAsync(script,
            template.Replace("JOB_PATH = None # substituted for batch execution", "JOB_PATH = " + jobPathLiteral),
            new System.Text.UTF8Encoding(false), token);
        // In live mode the job and script are still written, but only a preview message is sent.
        // The run path is made relative to the project root, and the method returns without
        // waiting for or checking any output.
        if (liveProject != null)
        {
            await MaxLive.Send(liveProject, "preview", new Dictionary<string, object>
            {
                ["run"] = Path.GetRelativePath(liveProject.Root, run),
                ["fingerprint"] = fingerprint,
                ["revision"] = liveProject.LiveSceneRevision
            }, token);
            return;
        }
        await Processes.Run(batch, [script], run,
            Path.Combine(run, "3dsmax.log"), TimeSpan.FromMinutes(15), token);
        string result = Path.Combine(run, "result.json");
        if (!File.Exists(result))
            throw new IOException("3ds Max did not finish. See 3dsmax.log in " + run);
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(result, token));
        if (!document.RootElement.GetProperty("ok").GetBoolean())
            throw new IOException("3ds Max: " + document.RootElement.GetProperty("error").GetString());
        FileInfo info = new(Path.Combine(run, "model.max"));
        // The File.Exists test short-circuits, so Length is only read for a file that exists. An
        // empty model.max counts as a failure.
        if (!File.Exists(Path.Combine(run, "model.max")) || info.Length == 0)
            throw new IOException("3ds Max did not save the model.");
        // One image is expected per camera, with two-digit numbering: three cameras need view-01
        // to view-03, and the tenth camera is view-10.
        for (int i = 0; i < scene.Cameras.Count; i++)
        {
            string image = Path.Combine(renders, $"view-{i + 1:00}.png");
            if (!File.Exists(image)) throw new IOException("3ds Max did not save every camera view.");
        }
    }

    static string JsonSerializerString(string s) => JsonSerializer.Serialize(s);
}

public static class LoftConversion
{
    /// <summary>
    /// Works on a copy of source. The whole assembly of the selected front is relabelled as Loft,
    /// and the loft depth is changed optionally.
    /// </summary>
    public static Scene Create(Scene source, LocalKitchenRequest request)
    {
        // SingleOrDefault throws if two objects share the id. No match gives the "select again"
        // error.
        var part = source.Objects.SingleOrDefault(o => o.Id == request.FrontId) ??
            throw new IOException("Select the cabinet again.");
        if (part.AssemblyId.Length == 0) throw new IOException("Select a complete separate cabinet.");
        var group = source.Objects.Where(o => o.AssemblyId == part.AssemblyId).ToArray();
        // A whole-word, case-insensitive label match on any member rejects the group. For example,
        // "Sink base" matches but "Sinkhole" does not.
        if (group.Any(o => System.Text.RegularExpressions.Regex.IsMatch(o.Label,
                @"(?i)\b(oven|microwave|fridge|hob|sink|countertop|plinth)\b")))
            throw new IOException("This group includes appliances or a shared cabinet run. Separate the upper cabinet before converting it to Loft.");
        var levelParts = group.Where(ElevationVisibility.IsExteriorFront).ToArray();
        // The exterior fronts must share one level: their bottoms and their tops must each spread
        // by 30 or less. Bottoms at 1500 and 1520 pass, but tops at 2100 and 2140 spread by 40 and
        // are rejected.
        if (levelParts.Length == 0 ||
            levelParts.Max(o => o.Position[2]) - levelParts.Min(o => o.Position[2]) > 30 ||
            levelParts.Max(o => o.Position[2] + o.Size[2]) - levelParts.Min(o => o.Position[2] + o.Size[2]) > 30)
            throw new IOException("Select one separate cabinet level; stacked cabinet groups must be separated first.");
        var result = OpeningGeometry.Copy(source);
        foreach (var o in result.Objects.Where(o => o.AssemblyId == part.AssemblyId))
        {
            // Any existing loft prefix is stripped before "Loft - " is added, so "Loft: Upper 1"
            // and "Upper 1" both become "Loft - Upper 1". Converting twice never stacks prefixes.
            o.AssemblyName = "Loft - " + System.Text.RegularExpressions.Regex.Replace(o.AssemblyName,
                "(?i)^loft\\s*[-:]?\\s*", "");
            if (o.KitchenBayFront != null) o.KitchenBayFront.AssemblyName = o.AssemblyName;
        }
        LoftDepthEdit.Measure(result, part.Id);
        // When the depth change is requested, LoftDepthEdit.Create produces the returned scene and
        // only the depth is edited. Otherwise the relabelled copy is validated here.
        if (request.ChangeLoftDepthOnConvert)
            return LoftDepthEdit.Create(result, new LocalKitchenRequest
            {
                FrontId = part.Id, Depth = request.Depth, LoftDepthOnly = true
            });
        result.Validate();
        return result;
    }
}

public sealed class ConvertLoftWindow : System.Windows.Window
{
    public LocalKitchenRequest Request { get; private set; } = null!;

    /// <summary>
    /// The constructor first runs a plain conversion, so an ineligible cabinet throws before the
    /// dialog is shown. The measured depth comes from that converted copy.
    /// </summary>
    public ConvertLoftWindow(Scene scene, string id, string units)
    {
        var baseScene = LoftConversion.Create(scene, new LocalKitchenRequest { FrontId = id });
        var measured = LoftDepthEdit.Measure(baseScene, id);
        double factor = OutputUnits.For(units).MillimetersPerUnit;
        Title = "Convert to Loft";
        Width = 460;
        SizeToContent = System.Windows.SizeToContent.Height;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
        Content = panel;
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Convert cabinet to Loft", FontSize = 22 });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "The complete selected cabinet will count as Loft. Its existing shutter design stays the same. Undo restores the previous version.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 10, 0, 10)
        });
        var change = new System.Windows.Controls.CheckBox
        {
            Content = "Also change loft depth", Margin = new System.Windows.Thickness(0, 6, 0, 6)
        };
        panel.Children.Add(change);
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Body depth (" + units + ") - back edge stays fixed" });
        // The depth is shown in display units using invariant culture and up to six decimals. For
        // example, 600 mm with 25.4 mm per unit shows 23.622047.
        var depth = new System.Windows.Controls.TextBox
        {
            Text = (measured.Depth / factor).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture),
            IsEnabled = false
        };
        panel.Children.Add(depth);
        change.Checked += (_, _) => depth.IsEnabled = true;
        change.Unchecked += (_, _) => depth.IsEnabled = false;
        var error = new System.Windows.Controls.TextBlock
        {
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 10, 0, 10)
        };
        panel.Children.Add(error);
        var buttons = new System.Windows.Controls.WrapPanel();
        panel.Children.Add(buttons);
        var convert = new System.Windows.Controls.Button { Content = "Convert to Loft", IsDefault = true };
        buttons.Children.Add(convert);
        buttons.Children.Add(new System.Windows.Controls.Button { Content = "Cancel", IsCancel = true });
        convert.Click += (_, _) =>
        {
            try
            {
                // The value stays 0 when the box is unchecked. Depth is then 0, and Create ignores
                // it because ChangeLoftDepthOnConvert is false.
                double value = 0;
                if (change.IsChecked == true)
                {
                    if (!double.TryParse(depth.Text, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out value) ||
                        !double.IsFinite(value) || value <= 0) throw new IOException("Enter a positive depth.");
                }
                // The entered value is converted back to millimetres, so 24 units at 25.4 gives
                // 609.6.
                var request = new LocalKitchenRequest
                {
                    FrontId = id, Design = "Convert to Loft",
                    ConvertToLoft = true, ChangeLoftDepthOnConvert = change.IsChecked == true,
                    Depth = value * factor
                };
                // This call is a dry run on the full request and its scene is discarded. Request
                // is set only after it succeeds, so callers should read Request only when
                // DialogResult is true.
                LoftConversion.Create(scene, request);
                Request = request;
                DialogResult = true;
            }
            catch (Exception ex) { error.Text = ex.Message; }
        };
    }
}
