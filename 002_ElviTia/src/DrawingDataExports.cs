/*
 * Exports one wall's working drawings in two ways: as a single spreadsheet package and as a DWG
 * file. Excel refreshes the document details, builds three tables and turns each into its own
 * one-sheet workbook through ReportWorkbook.Create. It then merges those workbooks into one
 * package, taking the shared parts from the first. Dwg writes an AutoCAD script of layers, lines
 * and texts and runs the console on it. It then checks the result's header before copying it over
 * the destination. The two helpers at the end format the script's numbers and strings.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ElviTia.Commercial;

namespace ElviTia;

/// <summary>Spreadsheet and DWG exports of a wall's working drawings.</summary>
public static class DrawingDataExports
{
    /// <summary>Builds one workbook with cabinet, shutter and material/appliance sheets.</summary>
    public static byte[] Excel(Project project, Scene scene, WallFace face, DrawingDocument document, string units, double depth, bool draft)
    {
        // Details must be refreshed first, because both row and the materials sheet read
        // document.Details.
        WorkingDrawings.RefreshDetails(scene, document, units);
        // ids limits the materials sheet to details whose object is one of this face's parts.
        var parts = WorkingDrawings.Parts(scene, face, depth); var ids = parts.Select(p => p.Item1.Id).ToHashSet();
        string tableDimension(double mm) => WorkingDrawings.TableDimension(mm, units, document.Settings.FractionDenominator);
        // The larger of Size[0] and Size[1] is the width, Size[2] the height and the smaller the
        // thickness. For example, 600, 18, 720 gives width 600, height 720 and thickness 18, each
        // formatted and rounded to 2 mm. A part with no detail gets empty strings.
        object?[] row(ValueTuple<SceneObject, double[]> p)
        {
            var detail = document.Details.FirstOrDefault(d => d.ObjectId == p.Item1.Id);
            return [p.Item1.Id, p.Item1.AssemblyName, p.Item1.Label, 1,
                tableDimension(Math.Max(p.Item1.Size[0], p.Item1.Size[1])), tableDimension(p.Item1.Size[2]),
                tableDimension(Math.Min(p.Item1.Size[0], p.Item1.Size[1])), Math.Round(Math.Max(p.Item1.Size[0], p.Item1.Size[1]), 2), Math.Round(p.Item1.Size[2], 2),
                Math.Round(Math.Min(p.Item1.Size[0], p.Item1.Size[1]), 2), detail?.Material ?? "", detail?.PlyThickness ?? "", detail?.Notes ?? ""];
        }
        // The same notes text goes to every sheet and is stamped with local time.
        string notes = $"{project.Name} | Wall {face.Id} | Revision {document.Revision} | Units: {units} | {(draft ? "UNAPPLIED 2D DRAFT" : "Current model")} | {DateTime.Now:yyyy-MM-dd HH:mm}. Model sizes only; verify site, clearances, edging and machining allowances before production. Blank specification = not supplied.";
        // Shutters keeps only exterior fronts and drops labels matching profile or glass
        // infill/pane, ignoring case. It also drops repeated ids.
        var sheets = new[] {
            ("Cabinets", new[] {"Item", "Cabinet / assembly", "Width", "Height", "Depth"}, WorkingDrawings.Assemblies(scene, face, units, depth, document.Settings.FractionDenominator).Select(r => new object?[] { r.Item, r.Name, r.Width, r.Height, r.Depth }).ToArray()),
            ("Shutters", new[] {"ID", "Cabinet / assembly", "Shutter / front", "Quantity", "Width", "Height", "Thickness", "Width (mm)", "Height (mm)", "Thickness (mm)", "Material", "Ply thickness note", "Notes"}, parts.Where(p => ElevationVisibility.IsExteriorFront(p.Item1) && !Regex.IsMatch(p.Item1.Label, "(?i)profile|glass infill|glass pane")).DistinctBy(p => p.Item1.Id).Select(row).ToArray()),
            ("Materials and appliances", new[] {"ID", "Part", "Dimensions X x Y x Z", "Material", "Ply thickness", "Appliance model", "Required opening", "Ventilation clearance", "Notes"}, document.Details.Where(d => ids.Contains(d.ObjectId)).Select(d => new object?[] { d.ObjectId, d.Name, d.Dimensions, d.Material, d.PlyThickness, d.ApplianceModel, d.RequiredOpening, d.VentilationClearance, d.Notes }).ToArray()) };
        using var file = new MemoryStream();
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create, true))
        {
            // Each call adds a new entry, so every path is written only once. [Content_Types].xml
            // is held back until all sheets are known.
            void Put(string path, string value) { using var writer = new StreamWriter(zip.CreateEntry(path).Open()); writer.Write(value); }
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", rels = "http://schemas.openxmlformats.org/officeDocument/2006/relationships", pack = "http://schemas.openxmlformats.org/package/2006/relationships", content = "http://schemas.openxmlformats.org/package/2006/content-types";
            var sheetElements = new XElement(ns + "sheets"); var relationships = new XElement(pack + "Relationships"); XDocument? contentTypes = null;
            for (int sheetIndex = 0; sheetIndex < sheets.Length; sheetIndex++)
            {
                var sheet = sheets[sheetIndex];
                // Each table becomes a standalone workbook, and only its sheet1.xml is copied,
                // renumbered to the sheet's position.
                using var generated = new MemoryStream(ReportWorkbook.Create(sheet.Item1, notes, sheet.Item2, sheet.Item3));
                using var source = new ZipArchive(generated, ZipArchiveMode.Read);
                string read(string path) { using var reader = new StreamReader(source.GetEntry(path)!.Open()); return reader.ReadToEnd(); }
                // The content types, root relationships and styles come from the first generated
                // workbook only. Later sheets need their own Override entry to be recognised as
                // worksheets.
                if (sheetIndex == 0) { contentTypes = XDocument.Parse(read("[Content_Types].xml")); Put("_rels/.rels", read("_rels/.rels")); Put("xl/styles.xml", read("xl/styles.xml")); }
                else contentTypes!.Root!.Add(new XElement(content + "Override", new XAttribute("PartName", $"/xl/worksheets/sheet{sheetIndex + 1}.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
                Put($"xl/worksheets/sheet{sheetIndex + 1}.xml", read("xl/worksheets/sheet1.xml"));
                // Relationship ids s0, s1, s2 tie each workbook sheet entry to its worksheet
                // target in the relationships part.
                sheetElements.Add(new XElement(ns + "sheet", new XAttribute("name", sheet.Item1), new XAttribute("sheetId", sheetIndex + 1), new XAttribute(rels + "id", "s" + sheetIndex)));
                relationships.Add(new XElement(pack + "Relationship", new XAttribute("Id", "s" + sheetIndex), new XAttribute("Type", rels.NamespaceName + "/worksheet"), new XAttribute("Target", $"worksheets/sheet{sheetIndex + 1}.xml")));
            }
            relationships.Add(new XElement(pack + "Relationship", new XAttribute("Id", "styles"), new XAttribute("Type", rels.NamespaceName + "/styles"), new XAttribute("Target", "styles.xml")));
            // The workbook part is written after the loop so that it lists every sheet.
            Put("xl/workbook.xml", new XElement(ns + "workbook", new XAttribute(XNamespace.Xmlns + "r", rels), sheetElements).ToString());
            Put("xl/_rels/workbook.xml.rels", relationships.ToString()); Put("[Content_Types].xml", contentTypes!.ToString());
        }
        // The archive was opened with leaveOpen and is disposed before this, so the stream holds
        // the finished zip.
        return file.ToArray();
    }

    /// <summary>Has AutoCAD write a DWG 2018 file from a script and checks its header before replacing the destination.</summary>
    public static async Task Dwg(DrawingSheet sheet, string destination, string console, CancellationToken token)
    {
        // A fresh folder per export keeps the script, output and log of concurrent runs apart.
        var folder = Path.Combine(Path.GetTempPath(), "Console3D-Dwg-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        var output = Path.Combine(folder, "drawing.dwg"); var script = Path.Combine(folder, "export.scr");
        // FILEDIA 0 stops SAVEAS from opening a file dialog, CMDECHO 0 silences echo and OSMODE 0
        // turns off object snaps so coordinates are used as given.
        var commands = new StringBuilder("(setvar \"FILEDIA\" 0)\n(setvar \"CMDECHO\" 0)\n(setvar \"OSMODE\" 0)\n");
        commands.AppendLine($"(setvar \"INSUNITS\" {OutputUnits.For(sheet.Units).CadCode})");
        // Each distinct layer is created once, before any entity names it, with colour 7 and a
        // Continuous linetype.
        foreach (var layer in sheet.Lines.Select(l => l.Layer).Concat(sheet.Texts.Select(t => t.Layer)).Distinct())
            commands.AppendLine($"(entmake '((0 . \"LAYER\") (100 . \"AcDbSymbolTableRecord\") (100 . \"AcDbLayerTableRecord\") (2 . {QuoteDxfString(layer)}) (70 . 0) (62 . 7) (6 . \"Continuous\")))");
        foreach (var line in sheet.Lines) commands.AppendLine($"(entmake '((0 . \"LINE\") (8 . {QuoteDxfString(line.Layer)}) (10 {FormatCoordinate(line.X1)} {FormatCoordinate(line.Y1)} 0) (11 {FormatCoordinate(line.X2)} {FormatCoordinate(line.Y2)} 0)))");
        // Alignment 72=1 and 73=2 centre the text on its point, so group 11 repeats group 10. The
        // angle goes from degrees to radians, for example 90 to about 1.5708.
        foreach (var text in sheet.Texts) commands.AppendLine($"(entmake '((0 . \"TEXT\") (8 . {QuoteDxfString(text.Layer)}) (10 {FormatCoordinate(text.X)} {FormatCoordinate(text.Y)} 0) (11 {FormatCoordinate(text.X)} {FormatCoordinate(text.Y)} 0) (40 . {FormatCoordinate(sheet.LabelHeight)}) (50 . {FormatCoordinate(text.Angle * Math.PI / 180.0)}) (72 . 1) (73 . 2) (1 . {QuoteDxfString(text.Value)})))");
        // SAVEAS writes the 2018 format, and QUIT answers N to the save prompt.
        commands.AppendLine("(command \"_.ZOOM\" \"_Extents\")"); commands.AppendLine($"(command \"_.SAVEAS\" \"2018\" {QuoteDxfString(output)})"); commands.AppendLine("_.QUIT\n_N\n");
        // The script is written as ASCII. QuoteDxfString has already escaped non-ASCII characters,
        // so they survive.
        await File.WriteAllTextAsync(script, commands.ToString(), Encoding.ASCII, token);
        // The /l en-US option keeps English command names; the run is limited to three minutes.
        await Processes.Run(console, ["/s", script, "/l", "en-US"], folder, Path.Combine(folder, "export.log"), TimeSpan.FromMinutes(3), token);
        if (!File.Exists(output)) throw new IOException("AutoCAD did not create the DWG. See " + Path.Combine(folder, "export.log"));
        // Only the first six bytes are checked against AC1032, the version string of the 2018
        // format.
        using (var stream = File.OpenRead(output)) { var bytes = new byte[6]; if (stream.Read(bytes) != 6 || Encoding.ASCII.GetString(bytes) != "AC1032") throw new IOException("AutoCAD output is not a valid DWG 2018 file."); }
        // The copy goes first to a temporary name beside the destination, then one overwriting
        // move replaces it, so a half-written file never takes the destination's name.
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.Copy(output, temp); File.Move(temp, destination, true);
    }
    /// <summary>
    /// Invariant culture gives a dot decimal separator and up to twelve decimals without trailing
    /// zeros. For example, 12.50 gives "12.5" and 3 gives "3".
    /// </summary>
    internal static string FormatCoordinate(double n) => n.ToString("0.############", CultureInfo.InvariantCulture);
    /// <summary>
    /// Backslashes become slashes, quotes are escaped and line breaks become spaces. Characters
    /// above 127 become \U+ and four hex digits, so é becomes \U+00E9.
    /// </summary>
    internal static string QuoteDxfString(string value) => "\"" + new string(value.Replace("\\", "/").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ").Select(c => c <= 127 ? c.ToString() : "\\U+" + ((int)c).ToString("X4")).SelectMany(s => s).ToArray()) + "\"";
}
