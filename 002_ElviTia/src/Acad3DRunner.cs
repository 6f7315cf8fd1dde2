/*
 * Builds an AutoCAD DWG from a scene of axis-aligned box, cylinder and sphere solids by writing an
 * AutoLISP script and running it in the AutoCAD Core Console inside a temporary staging folder.
 * Build first rejects scenes this backend cannot draw, then copies either the previous or input
 * DWG, or a found blank template, into the stage. The script removes generated entities that are
 * not kept, rescales the previous drawing on revisions, draws each new solid tagged with an AAI_ID
 * id, saves, writes a completion marker and exports an STL preview. After the run, the marker and
 * output are checked, results are copied to the run folder, and the stage is deleted in finally.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace ElviTia;

public static class Acad3DRunner
{
    /// <summary>
    /// Formats with invariant culture and up to eight decimals with no trailing zeros, so LISP
    /// always gets dot decimals: 2.5 gives "2.5" and 3.0 gives "3".
    /// </summary>
    static string N(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);
    /// <summary>
    /// Turns backslashes into forward slashes and escapes quotes so paths and ids become valid LISP
    /// strings: C:\a\b becomes "C:/a/b".
    /// </summary>
    static string Q(string value) => "\"" + value.Replace("\\", "/").Replace("\"", "\\\"") + "\"";
    static string Point(double x, double y, double z) => "(vlax-3d-point (list " + N(x) + " " + N(y) + " " + N(z) + "))";
    public static async Task Build(string console, Scene scene, string input, string run, string renders, string? previous, CancellationToken token)
    {
        scene.Validate();
        var units = OutputUnits.Read(run);
        // The scene is checked before anything is written, so an unsupported scene leaves no run
        // or staging output.
        if (scene.Objects.Any(x => x.Kind == "asset" || x.TextureId != "")) throw new InvalidDataException("AutoCAD 3D currently supports generated solids only. Remove selected model and texture assets for this backend.");
        if (scene.Objects.Any(x => x.Rotation.Any(a => Math.Abs(a) > .001))) throw new InvalidDataException("AutoCAD 3D V1 supports axis-aligned solids only. Ask AI to use unrotated primitives.");
        // Diameters may differ by at most 1 scene unit: X 500 and Y 501 pass, but 500 and 502
        // throw.
        if (scene.Objects.Any(x => x.Kind == "cylinder" && Math.Abs(x.Size[0] - x.Size[1]) > 1)) throw new InvalidDataException("AutoCAD 3D cylinders must have equal X and Y diameters.");
        if (scene.Objects.Any(x => x.Kind == "sphere" && (Math.Abs(x.Size[0] - x.Size[1]) > 1 || Math.Abs(x.Size[0] - x.Size[2]) > 1))) throw new InvalidDataException("AutoCAD 3D spheres must have equal X, Y and Z diameters.");
        Directory.CreateDirectory(run); Directory.CreateDirectory(renders); Json.Save(Path.Combine(run, "scene.json"), scene);
        var stage = Path.Combine(Path.GetTempPath(), "ElviTia-Acad3D-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            // Checked after the folder is created, so the finally block still removes it.
            if (stage.Any(c => c > 127)) throw new IOException("AutoCAD Core Console needs an ASCII-only temporary path.");
            // A previous build's DWG takes precedence over the input, so revisions start from the
            // last generated model.
            var baseDwg = previous ?? input;
            string stagedInput;
            if (!Path.GetExtension(baseDwg).Equals(".dwg", StringComparison.OrdinalIgnoreCase))
            {
                // A non-DWG base starts from the first acadiso.dwt found anywhere under
                // LocalApplicationData\Autodesk.
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk");
                var template = Directory.Exists(root) ? Directory.EnumerateFiles(root, "acadiso.dwt", SearchOption.AllDirectories).FirstOrDefault() : null;
                if (template == null) throw new IOException("AutoCAD's blank metric template was not found for this image/document project.");
                stagedInput = Path.Combine(stage, "blank.dwt"); File.Copy(template, stagedInput);
            }
            else { stagedInput = Path.Combine(stage, "input.dwg"); File.Copy(baseDwg, stagedInput); }
            var output = Path.Combine(stage, "model.dwg");
            var marker = Path.Combine(stage, "result.txt");
            var scr = new StringBuilder();
            // Turning off file dialogs, echo and object snaps keeps command prompts on the command
            // line and stops typed points from snapping. A World UCS makes the coordinates
            // absolute.
            scr.AppendLine("(setvar \"FILEDIA\" 0)");
            scr.AppendLine("(setvar \"CMDECHO\" 0)");
            scr.AppendLine("(setvar \"OSMODE\" 0)");
            scr.AppendLine("(command \"_.UCS\" \"_World\")");
            scr.AppendLine("(if (not (tblsearch \"LAYER\" \"AAI_ElviTia_Generated\")) (entmake '((0 . \"LAYER\") (100 . \"AcDbSymbolTableRecord\") (100 . \"AcDbLayerTableRecord\") (2 . \"AAI_ElviTia_Generated\") (70 . 0) (62 . 7) (6 . \"Continuous\"))))");
            // This captures the old generated entities before any new solid is drawn on the same
            // layer.
            scr.AppendLine("(setq aai-old (ssget \"_X\" '((8 . \"AAI_ElviTia_Generated\"))))");
            var changes = ObjectChanges.Read(run);
            scr.AppendLine("(regapp \"AAI_ID\")");
            scr.AppendLine("(setq aai-keep (list " + string.Join(" ", changes.KeepIds.Select(Q)) + "))");
            // On a revision that expects ids, any generated entity without AAI_ID xdata quits the
            // script. The marker is then never written, so the check after the run throws.
            if (previous != null && changes.PreviousIds.Length != 0) scr.AppendLine("(if aai-old (progn (setq aai-i 0) (repeat (sslength aai-old) (if (not (assoc -3 (entget (ssname aai-old aai-i) '(\"AAI_ID\")))) (progn (princ \"Legacy DWG has no object IDs; selective revision cannot proceed safely.\") (quit))) (setq aai-i (1+ aai-i)))))");
            // Deletes each old generated entity whose AAI_ID is not in aai-keep. An entity with no
            // id yields nil, which is never a member, so it is deleted too.
            scr.AppendLine("(if aai-old (progn (setq aai-i 0) (repeat (sslength aai-old) (setq aai-e (ssname aai-old aai-i) aai-data (assoc -3 (entget aai-e '(\"AAI_ID\")))) (setq aai-id (if aai-data (cdr (assoc 1000 (cdr (cadr aai-data)))) nil)) (if (not (member aai-id aai-keep)) (entdel aai-e)) (setq aai-i (1+ aai-i)))))");
            if (previous != null)
            {
                scr.AppendLine("(setq aai-u (getvar \"INSUNITS\"))");
                // Maps the previous drawing's INSUNITS code to millimetres per unit (1 inches, 2
                // feet, 4 mm, 5 cm, 6 m). Any other code aborts the script.
                scr.AppendLine("(setq aai-mm (cond ((= aai-u 1) 25.4) ((= aai-u 2) 304.8) ((= aai-u 4) 1.0) ((= aai-u 5) 10.0) ((= aai-u 6) 1000.0) (T nil)))");
                scr.AppendLine("(if (not aai-mm) (progn (princ \"Unknown previous DWG units\") (quit)))");
                scr.AppendLine("(setq aai-rest (ssget \"_X\" '((410 . \"Model\"))))");
                // Scales all of model space about the origin into the new output units. A previous
                // drawing in metres (1000) going to millimetres (1) is scaled by 1000.
                scr.AppendLine("(if aai-rest (command \"_.SCALE\" aai-rest \"\" '(0 0 0) (/ aai-mm " + N(units.MillimetersPerUnit) + ")))");
            }
            // New solids land on the generated layer, so the next revision's aai-old selection
            // finds them.
            scr.AppendLine("(setvar \"CLAYER\" \"AAI_ElviTia_Generated\")");
            foreach (var o in scene.Objects)
            {
                // Kept objects are skipped because their entities survived the deletion step.
                if (changes.KeepIds.Contains(o.Id)) continue;
                // Scene values are in millimetres and are divided into output units.
                var p = o.Position.Select(v => v / units.MillimetersPerUnit).ToArray();
                var sz = o.Size.Select(v => v / units.MillimetersPerUnit).ToArray();
                scr.AppendLine("(setvar \"CECOLOR\" \"" + NearestColor(o.Color) + "\")");
                // Position is the bottom centre of each solid. For a box at (0,0,0) with size
                // (2,4,3), the corners are (-1,-2,0) and (1,2,0) with height 3. A sphere's centre
                // is raised by half its Z size.
                var line = o.Kind switch
                {
                    "box" => "(command \"_.BOX\" (list " + N(p[0] - sz[0] / 2) + " " + N(p[1] - sz[1] / 2) + " " + N(p[2]) + ") (list " + N(p[0] + sz[0] / 2) + " " + N(p[1] + sz[1] / 2) + " " + N(p[2]) + ") " + N(sz[2]) + ")",
                    "cylinder" => "(command \"_.CYLINDER\" (list " + N(p[0]) + " " + N(p[1]) + " " + N(p[2]) + ") " + N(sz[0] / 2) + " " + N(sz[2]) + ")",
                    "sphere" => "(command \"_.SPHERE\" (list " + N(p[0]) + " " + N(p[1]) + " " + N(p[2] + sz[2] / 2) + ") " + N(sz[0] / 2) + ")",
                    _ => throw new InvalidDataException("Unsupported AutoCAD solid kind.")
                };
                scr.AppendLine(line);
                // Attaches AAI_ID xdata carrying the scene id to the entity just drawn, which is
                // what keep and delete decisions match on later.
                scr.AppendLine("(entmod (append (entget (entlast)) (list (list -3 (list \"AAI_ID\" (cons 1000 " + Q(o.Id) + "))))))");
            }
            scr.AppendLine("(setvar \"INSUNITS\" " + units.CadCode + ")");
            scr.AppendLine("(setvar \"LUNITS\" " + (units.Name == "Feet / Inches" ? 4 : 2) + ")");
            scr.AppendLine("(command \"_.SAVEAS\" \"2018\" " + Q(output) + ")");
            // The marker is written only after SAVEAS, so its presence shows the script was not
            // quit earlier.
            scr.AppendLine("(setq aai-f (open " + Q(marker) + " \"w\"))");
            scr.AppendLine("(princ \"AAI_COMPLETE\" aai-f)");
            scr.AppendLine("(close aai-f)");
            var preview = Path.Combine(stage, "preview.stl");
            scr.AppendLine("(setvar \"FACETRES\" 2.0)");
            // The preview includes every 3D solid in model space, kept ones too. With no solids no
            // STL is written, so the copy of preview.stl is conditional.
            scr.AppendLine("(setq aai-preview (ssget \"_X\" '((0 . \"3DSOLID\") (410 . \"Model\"))))");
            scr.AppendLine("(if aai-preview (command \"_.STLOUT\" aai-preview \"\" \"_Yes\" " + Q(preview) + "))");
            // The drawing is already saved, so the exit prompt is answered No.
            scr.AppendLine("_.QUIT");
            scr.AppendLine("_N");
            var src = Path.Combine(stage, "build.scr");
            await File.WriteAllTextAsync(src, scr.ToString(), Encoding.ASCII, token);
            // The console log goes to the run folder, and the run is limited to ten minutes.
            await Processes.Run(console, new[] { "/i", stagedInput, "/s", src, "/l", "en-US" }, stage, Path.Combine(run, "autocad-3d.log"), TimeSpan.FromMinutes(10), token);
            // Both the marker and a non-empty DWG are required, because the console can exit
            // without saving.
            if (!File.Exists(marker) || !File.Exists(output) || new FileInfo(output).Length == 0) throw new IOException("AutoCAD did not save the 3D DWG. Check autocad-3d.log.");
            File.Copy(output, Path.Combine(run, "model.dwg"), overwrite: true);
            if (File.Exists(preview)) File.Copy(preview, Path.Combine(run, "preview.stl"), overwrite: true);
            // One PNG per camera, numbered from view-01.
            for (var i = 0; i < scene.Cameras.Count; i++) ScenePreview.Save(scene, Path.Combine(renders, $"view-{i + 1:00}.png"), i, "AUTOCAD 3D");
        }
        finally
        {
            var temp = Path.Combine(Path.GetTempPath(), "ElviTia-Acad3D-");
            // Only a path under the ElviTia-Acad3D- temp prefix is deleted. Delete errors are
            // swallowed so they cannot mask the build result.
            if (Path.GetFullPath(stage).StartsWith(Path.GetFullPath(temp), StringComparison.OrdinalIgnoreCase))
            { try { Directory.Delete(stage, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
    /// <summary>
    /// Returns the AutoCAD colour index closest by squared RGB distance on a 0–255 scale. For
    /// (200,30,30), red scores 55²+30²+30²=4825, lower than any other entry, so the result is 1.
    /// </summary>
    static int NearestColor(double[] rgb) => new[]{(1,255,0,0),(2,255,255,0),(3,0,255,0),(4,0,255,255),(5,0,0,255),(6,255,0,255),(7,255,255,255),(8,128,128,128),(30,255,128,0)}
        .MinBy(c=>Math.Pow(c.Item2-rgb[0],2)+Math.Pow(c.Item3-rgb[1],2)+Math.Pow(c.Item4-rgb[2],2)).Item1;
}
