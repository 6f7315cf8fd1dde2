/*
 * Turns a layout scene into a DWG by scripting AutoCAD Core Console. BuildDrawing writes an
 * AutoLISP script that captures the drawing's state and deletes the entities aai-editable accepts.
 * The script then draws each built object's footprint, detail strokes and caption tagged with its
 * id, verifies, and saves a copy. After running the console, BuildDrawing checks that both the
 * copy and a completion marker exist. LayoutOption and LayoutDraft hold the resulting numbered
 * options.
 */
namespace ElviTia;

/// <summary>
/// Extract and Build are plain delegates, so another backend can be supplied as a new record.
/// AutoCad wires in Cad.Extract and BuildDrawing.
/// </summary>
public sealed record LayoutBackend(
    Func<string, string, string, CancellationToken, Task<string>> Extract,
    Func<string, Scene, string, string, ObjectChanges, OutputUnits, CancellationToken, Task> Build)
{
    /// <summary>AutoCAD Core Console: reads the drawing, then redraws only the generated footprints in a copy of it.</summary>
    public static LayoutBackend AutoCad { get; } = new(Cad.Extract, BuildDrawing);

    static string Q(string v) => Cad.QuoteAutoCadPath(v);
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in the LISP text. Up to four decimals
    /// are written with trailing zeros dropped, e.g. 0.6 rather than 0.6000.
    /// </summary>
    static string N(double v) => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Footprints, symbol lines and captions go on the AAI_2D_* layers tagged with AAI_LAYOUT_ID;
    /// replaced ones are erased. Every other entity must stay exactly as it was, or nothing is saved.
    /// </summary>
    static async Task BuildDrawing(string console, Scene scene, string input, string run, ObjectChanges changes, OutputUnits units, CancellationToken token)
    {
        // The run folder's paths are written into the script, which is saved with ASCII encoding,
        // where other characters would not survive.
        if (run.Any(c => c > 127) || input.Any(c => c > 127)) throw new System.IO.IOException("AutoCAD Core Console needs ASCII-only paths for the layout drawing.");
        string output = System.IO.Path.Combine(run, "model.dwg"), marker = System.IO.Path.Combine(run, "layout-result.txt");
        string List(IEnumerable<string> ids) => "(list " + string.Join(" ", ids.Select(Q)) + ")";
        var scr = new System.Text.StringBuilder();
        scr.AppendLine("(setvar \"FILEDIA\" 0)(setvar \"CMDECHO\" 0)(setvar \"OSMODE\" 0)(regapp \"AAI_LAYOUT_ID\")");
        scr.AppendLine("(setq aai-previous " + List(changes.PreviousIds) + " aai-keep " + List(changes.KeepIds) + " aai-block-handles nil)");
        scr.AppendLine(CadPreservation.Capture);
        // The next entity is fetched before entdel, so the walk continues after a deletion.
        scr.AppendLine("(setq aai-e (entnext)) (while aai-e (setq aai-n (entnext aai-e)) (if (aai-editable aai-e) (entdel aai-e)) (setq aai-e aai-n))");
        // Scene values are millimetres, and k converts them to drawing units. For example, 1000 mm
        // per unit gives k = 0.001, so 600 mm becomes 0.6.
        double k = 1 / units.MillimetersPerUnit;
        foreach (var o in scene.Objects.Where(o => changes.BuildIds.Contains(o.Id)))
        {
            // Xdata under AAI_LAYOUT_ID carries the object id as a 1000 string and is attached to
            // every entity made for this object.
            string tag = "(list -3 (list \"AAI_LAYOUT_ID\" (cons 1000 " + Q(o.Id) + ")))";
            // Group 90 holds the vertex count, and flag 70 = 1 closes the polyline. Points are
            // written as 2D coordinates.
            string Poly(IEnumerable<System.Windows.Point> points, bool closed, string layer) =>
                "(entmake (append (list '(0 . \"LWPOLYLINE\") '(100 . \"AcDbEntity\") '(8 . \"" + layer + "\") '(100 . \"AcDbPolyline\") (cons 90 " + points.Count() + ") '(70 . " + (closed ? 1 : 0) + "))"
                + " (list " + string.Join(" ", points.Select(p => "(list 10 " + N(p.X * k) + " " + N(p.Y * k) + ")")) + ") (list " + tag + ")))";
            scr.AppendLine(Poly(LayoutDrawingPreview.Footprint(o), true, "AAI_2D_FURNITURE"));
            foreach (var stroke in FurniturePlanDetails.Create(o)) scr.AppendLine(Poly(stroke.Points, stroke.Closed, "AAI_2D_DETAILS"));
            // Text height is one eighth of the smaller footprint side, but at least 50 mm: 800×400
            // gives 50 and 1600×1200 gives 150.
            scr.AppendLine("(entmake (list '(0 . \"TEXT\") '(8 . \"AAI_2D_LABELS\") (list 10 " + N(o.Position[0] * k) + " " + N(o.Position[1] * k) + " 0) (cons 40 " + N(Math.Max(50, Math.Min(o.Size[0], o.Size[1]) / 8) * k) + ") (cons 1 " + Q(FurniturePlanDetails.Caption(o)) + ") " + tag + "))");
        }
        scr.AppendLine(CadPreservation.Verify);
        scr.AppendLine("(command \"_.SAVEAS\" \"2018\" " + Q(output) + ")");
        // The marker is written only when the script reaches this line after SAVEAS, so a missing
        // marker means the script stopped earlier.
        scr.AppendLine("(setq aai-f (open " + Q(marker) + " \"w\")) (princ \"AAI_COMPLETE\" aai-f) (close aai-f)");
        // _N answers the quit prompt, so the input drawing is not saved over.
        scr.AppendLine("_.QUIT\n_N");
        string script = System.IO.Path.Combine(run, "layout.scr");
        Json.Save(System.IO.Path.Combine(run, "changes.json"), changes);
        await System.IO.File.WriteAllTextAsync(script, scr.ToString(), System.Text.Encoding.ASCII, token);
        // The console runs with a 10-minute limit, and its output goes to autocad-layout.log in
        // the run folder.
        await Processes.Run(console, ["/i", input, "/s", script, "/l", "en-US"], run, System.IO.Path.Combine(run, "autocad-layout.log"), TimeSpan.FromMinutes(10), token);
        if (!System.IO.File.Exists(marker) || !System.IO.File.Exists(output)) throw new System.IO.IOException("AutoCAD did not save the layout drawing. Check autocad-layout.log.");
    }
}

/// <summary>
/// One numbered layout choice with paths for its folder, drawing and preview, where DrawingStamp
/// defaults to empty.
/// </summary>
public sealed record LayoutOption(int Number, string Folder, string Drawing, string Preview, string Summary,
    string DrawingStamp = "");

/// <summary>
/// Mutable holder with non-null defaults, so an instance with nothing set still has empty strings
/// and an empty option list.
/// </summary>
public sealed class LayoutDraft
{
    public string Signature { get; set; } = "";
    public string Source { get; set; } = "";
    public string SourceStamp { get; set; } = "";
    public string Units { get; set; } = "";
    public List<LayoutOption> Options { get; set; } = [];
}
