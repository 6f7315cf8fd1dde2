/*
 * Proposes, checks and documents wall switchboards for a room scene. Preset builds a starting
 * board for a named use, and Kind maps object labels onto those same use names. Suggest scans one
 * wall face for appliances, counters and floor-level openings, and uses Warnings to reject counter
 * positions. ValidateDevices and PlateHtml share one left-to-right row-packing rule for
 * accessories. Links draws board-to-load lines on a sheet, and ScheduleHtml renders every board,
 * its plate and the reference list as escaped HTML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;

namespace ElviTia;

public static class ElectricalPlanner
{
    /// <summary>
    /// Shown once at the top of the schedule produced by ScheduleHtml.
    /// </summary>
    public const string Guidance =
        "Design proposal, not an installation approval. Heights are editable design starting points measured from finished floor. Confirm appliance rating, plug, access, wet zones, earthing, RCD, circuit and cable sizing with the electrical designer. Generic plate dimensions are schematic; verify the selected manufacturer's box/plate and module widths.";

    /// <summary>
    /// Plate sizes in modules; the largest, 18, matches the per-accessory width limit in
    /// ValidateDevices.
    /// </summary>
    public static readonly int[] Plates = [1, 2, 3, 4, 6, 8, 12, 16, 18];
    /// <summary>
    /// Use names that Preset branches on and Kind returns, so the three must stay spelled alike.
    /// </summary>
    public static readonly string[] Uses =
    [
        "Entry / lighting", "Counter sockets", "Chimney", "RO purifier", "Washing machine", "Dishwasher",
        "Refrigerator", "Microwave / oven", "Hob ignition", "Wash basin light", "Custom"
    ];
    /// <summary>
    /// Title and address pairs listed as links at the end of ScheduleHtml; both parts are
    /// HTML-encoded there.
    /// </summary>
    public static readonly (string Title, string Url)[] Sources =
    [
        ("CPWD electrical internal specification 2023 (project guidance)", "https://www.cpwd.gov.in/Publication/CPWD_General_Specification_for_Electrical_Works_Part-I_Internal_2023.pdf"),
        ("CEA safety regulations 2023 (domestic RCD / earthing)", "https://cea.nic.in/cei-regulations/?lang=en"),
        ("Legrand Lyncus 1-module switch", "https://www.legrand.co.in/products/677209-16a-switch-1w1m-white-1"),
        ("Legrand Lyncus 2-module 6/16 A socket", "https://www.legrand.co.in/switches-accessories/lyncus/677230-616a-socket-2m-white"),
        ("Bosch dishwasher electrical connection", "https://www.bosch-home.in/service/get-support/connecting-dishwasher"),
        ("Bosch washing machine electrical instructions (model-specific)", "https://media3.bosch-home.com/Documents/9000734419_B.pdf"),
        ("Elica SPACE hood instructions (model-specific)", "https://www.elicaindia.com/img/UploadedImages/Kitchen%20Chimneys/Chimneys/EDS/%C3%9878/SPACE/SPACE.pdf"),
        ("KENT Grand installation instructions (model-specific)", "https://www.kent.co.in/cdn/shop/files/kent-grand.pdf")
    ];

    /// <summary>
    /// Unknown use strings fall into the final branch and get the generic switch-plus-socket board,
    /// with the use text as the load.
    /// </summary>
    public static ElectricalBoard Preset(string use)
    {
        var board = new ElectricalBoard { Use = use, Modules = 4, Height = 1100 };
        // Local helper that appends to this board; every device gets the nameplate-confirmation
        // rating unless one is passed.
        void add(string code, string type, int m, string load, string rating = "Confirm appliance nameplate")
            => board.Devices.Add(new ElectricalDevice { Code = code, Type = type, Modules = m, Load = load, Rating = rating });
        if (use == "Entry / lighting")
        {
            // Four 1M switches plus the 2M regulator fill exactly 6 modules.
            board.Modules = 6;
            add("S1", "Switch", 1, "Ceiling lights - assign fixtures");
            add("S2", "Switch", 1, "Counter task lights - assign fixtures");
            add("S3", "Switch", 1, "Decorative lights - assign fixtures");
            add("S4", "Switch", 1, "Fan - assign fixture");
            add("R1", "Fan regulator", 2, "Same fan as S4", "Confirm fan/regulator compatibility");
            board.Notes = "Beside entrance on latch side, outside door swing. Remove unused controls. Groups are proposals until linked to actual fixtures. Use two-way controls where operation is needed from another entrance; confirm compatible wiring design.";
        }
        else if (use == "Wash basin light")
        {
            board.Modules = 2;
            add("S1", "Switch", 1, "Mirror / basin light - assign fixture");
            board.Notes = "Basin itself needs no socket. Locate control on dry side; no outlet directly behind basin. Confirm wet-zone classification on site.";
        }
        else if (use == "Custom")
        {
            board.Modules = 2;
            // Replaces the list so a custom board starts with no accessories.
            board.Devices = [];
        }
        else
        {
            add("S1", "Switch", 1, use);
            add("P1", "Earthed socket", 2, use);
            // The generic layout uses 3 of 4 modules, leaving one spare for the notes below to
            // refer to.
            board.Notes = "1M switch + 2M socket + 1M spare = proposed 4M plate. Verify actual product widths and electrical ratings. Keep connection accessible after fitting.";
            if (use == "Chimney") { board.Height = 2100; board.Notes += " Height is a design placeholder, not a hood standard. Use hood installation drawing; clear duct, heat and cabinet access."; }
            if (use == "RO purifier") board.Notes += " Match adapter and cable reach; dry accessible position separated from pipes and leaks. Under-sink and wall-mount models differ.";
            // These three uses share one extra note; other uses reaching this branch, such as
            // refrigerator or counter sockets, get only the base text.
            if (use is "Washing machine" or "Dishwasher" or "Microwave / oven")
                board.Notes += " Provide appliance-specific supply / isolation. Prefer accessible adjacent service area; never assume a general socket suits every oven or induction load.";
            if (use == "Hob ignition") board.Notes += " For gas hob ignition only. Induction requires its own rated supply design.";
            if (use == "Counter sockets") board.Notes += " Above counter in dry preparation area, not behind sink or above hob.";
        }
        return board;
    }

    /// <summary>
    /// Signals every failure as an IOException carrying a user-facing message, so callers such as
    /// Warnings can show it directly.
    /// </summary>
    public static void ValidateDevices(ElectricalBoard b)
    {
        // A null or blank code trips the first test before Trim runs; codes count as duplicates
        // after trimming and ignoring case, so "S1" and " s1" clash.
        if (b.Devices.Any(d => string.IsNullOrWhiteSpace(d.Code) || d.Modules is < 1 or > 18) ||
            b.Devices.Select(d => d.Code.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != b.Devices.Count)
            throw new IOException("Use unique control codes and positive module widths.");
        // Checked before packing because a plate that does not split evenly into rows has no
        // consistent row width.
        if (b.Rows < 1 || b.Modules % b.Rows != 0) throw new IOException("Choose a plate evenly divided into rows.");
        // Rows are counted from 1; devices fill a row left to right and wrap when the next one
        // would overflow it, the same rule PlateHtml uses to draw them.
        int used = 0, row = 1;
        foreach (var d in b.Devices)
        {
            if (d.Modules > b.Columns) throw new IOException("An accessory is wider than a plate row.");
            if (used + d.Modules > b.Columns) { row++; used = 0; }
            used += d.Modules;
        }
        // Example with 3 columns and widths 1, 2, 2: the first row takes 3 modules, the third
        // device wraps to row 2, so 2 rows are needed and 5 modules are used.
        if (row > b.Rows || b.Devices.Sum(d => d.Modules) > b.Modules)
            throw new IOException("Accessories do not fit this plate. Increase modules/rows or remove a control.");
    }

    /// <summary>
    /// Returns a use name from Uses, or null when the label is not an appliance or fixture this
    /// planner places.
    /// </summary>
    public static string? Kind(string text)
    {
        string t = text.ToLowerInvariant();
        // Furniture words win over appliance words, so "dishwasher base cabinet" yields null
        // rather than Dishwasher.
        if (Regex.IsMatch(t, @"\b(base|plinth|counter|strip|cabinet|shelf|trolley|basket|side|back|shutter)\b")) return null;
        // Tested before "washer" so a dishwasher is not read as a washing machine.
        if (t.Contains("dishwasher")) return "Dishwasher";
        if (t.Contains("washing machine") || t.Contains("washer")) return "Washing machine";
        if (t.Contains("chimney") || t.Contains("hood")) return "Chimney";
        if (t.Contains("purifier") || Regex.IsMatch(t, @"\bro\b")) return "RO purifier";
        if (t.Contains("fridge") || t.Contains("refrigerator")) return "Refrigerator";
        if (Regex.IsMatch(t, @"\b(microwave|oven)\b")) return "Microwave / oven";
        if (Regex.IsMatch(t, @"\bhob\b")) return "Hob ignition";
        if (t.Contains("wash basin") || t.Contains("washbasin")) return "Wash basin light";
        return null;
    }

    /// <summary>
    /// All positions use the wall's along-wall millimetre axis; a face with no wall area gives an
    /// empty list.
    /// </summary>
    public static List<ElectricalSuggestion> Suggest(Scene scene, WallFace face)
    {
        if (face.Area is not { } wall) return [];
        var result = new List<ElectricalSuggestion>();
        var normal = face.Normal;
        // Projects the object onto the wall's tangent and measures back from the wall's end.
        double Along(SceneObject o) => wall.EndMm - (o.Position[0] * normal[1] - o.Position[1] * normal[0]);
        // Keeps objects with full 3D data that sit between 20 mm behind and 1200 mm in front of
        // the wall surface, and within its width.
        bool Face(SceneObject o) => o.Position.Length >= 3 && o.Size.Length >= 3 &&
                                    ((o.Position[0] * normal[0] + o.Position[1] * normal[1]) - wall.SurfaceMm) is >= -20 and < 1200 &&
                                    Along(o) >= 0 && Along(o) <= wall.WidthMm;
        // Groups by use and assembly, falling back to the object's own id, so a multi-part
        // appliance gives one suggestion.
        foreach (var group in scene.Objects.Where(Face).Where(o => Kind(o.Label) is not null)
                     .GroupBy(o => (Kind(o.Label)!, o.AssemblyId.Length > 0 ? o.AssemblyId : o.Id)))
        {
            // The largest-volume part stands for the group and supplies the id and label.
            var o = group.OrderByDescending(v => v.Size[0] * v.Size[1] * v.Size[2]).First();
            string use = group.Key.Item1;
            double x = Along(o);
            double h = Preset(use).Height;
            var corners = group.SelectMany(WallFaceSections.Corners).Select(c => wall.EndMm - (c.X * normal[1] - c.Y * normal[0])).ToArray();
            // The point goes 200 mm beyond the group's far edge, or 200 mm before its near edge if
            // within 100 mm of the wall end; with corners spanning 1500 to 2100 on a 2350 wall,
            // 2300 exceeds 2250, so x becomes 1300.
            x = corners.Max() + 200;
            if (x > wall.WidthMm - 100) x = corners.Min() - 200;
            // A hood at 2000 mm that is 600 mm tall gives 2000 + 450 = 2450; nothing is placed
            // below 1800.
            if (use == "Chimney") h = Math.Max(1800, o.Position[2] + Math.Min(o.Size[2], 450));
            result.Add(new ElectricalSuggestion(use, o.Id, x, h, $"Detected {o.Label}. Adjacent proposed point; verify access, actual model and installation drawing."));
        }
        // Only thin parts, at most 150 mm thick, count as counter surfaces.
        foreach (var group in scene.Objects.Where(Face).Where(o => Regex.IsMatch(o.Label, @"(?i)\b(counter|countertop|platform)\b") && o.Size[2] <= 150)
                     .GroupBy(o => o.AssemblyId.Length > 0 ? o.AssemblyId : o.Id))
        {
            var surface = group.OrderByDescending(v => v.Size[0] * v.Size[1]).First();
            var corners = group.SelectMany(WallFaceSections.Corners).ToArray();
            // The scan runs from the counter's near edge to its far edge, kept 100 mm inside each
            // end of the wall, at 250 mm above the highest corner.
            double start = Math.Max(100, corners.Min(p => wall.EndMm - (p.X * normal[1] - p.Y * normal[0]))), end = Math.Min(wall.WidthMm - 100, corners.Max(p => wall.EndMm - (p.X * normal[1] - p.Y * normal[0]))), heightSource = corners.Max(p => p.Z) + 250;
            // Steps 200 mm along the counter and keeps the first position with no warnings; no
            // other boards are passed, so board overlap is not tested here.
            for (double x = start; x <= end; x += 200)
            {
                var candidate = Preset("Counter sockets"); candidate.X = x; candidate.Height = heightSource - wall.BottomMm;
                if (Warnings(scene, face, candidate, []).Count > 0) continue;
                result.Add(new ElectricalSuggestion("Counter sockets", surface.Id, x, heightSource, $"Dry counter candidate: {surface.Label}. Centre proposed 250 mm above countertop; confirm backsplash, reach and appliance cables."));
                break;
            }
        }
        // An opening starting within 50 mm of the wall base and rising more than 1800 mm above it
        // is treated as a possible door.
        foreach (var opening in wall.Openings.Where(o => o.BottomMm <= wall.BottomMm + 50 && o.TopMm - wall.BottomMm > 1800))
        {
            // Uses the same 200 mm offset and end-of-wall fallback as the appliance points.
            double x = wall.EndMm - opening.StartMm + 200;
            if (x > wall.WidthMm - 100) x = wall.EndMm - opening.EndMm - 200;
            result.Add(new ElectricalSuggestion("Entry / lighting", "", x, 1100, "Floor-level opening detected. Confirm this is the entrance and choose latch side; door swing is not inferred."));
        }
        // Suggestions of the same use in the same 150 mm bucket keep only the first: X 1000 and
        // 1050 both round to bucket 7.
        return result.DistinctBy(s => (s.Use, Math.Round(s.X / 150))).ToList();
    }

    /// <summary>
    /// Splits the comma-separated id list, trimming parts and dropping empty ones, so " a, ,b"
    /// gives a and b.
    /// </summary>
    public static string[] LoadIds(ElectricalDevice d)
        => d.ObjectId.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Draws a dashed line from each board to every load its devices name, with a label at the load
    /// end.
    /// </summary>
    public static void Links(DrawingSheet sheet, Scene scene, IEnumerable<ElectricalBoard> boards,
        Func<ElectricalBoard, (double X, double Y)> boardPoint, Func<SceneObject, (double X, double Y)> loadPoint)
    {
        foreach (var board in boards)
            foreach (var device in board.Devices)
            foreach (string id in LoadIds(device))
            {
                // Ids with no matching scene object are skipped here; Warnings reports them
                // instead.
                var load = scene.Objects.FirstOrDefault(v => v.Id == id); if (load is null) continue;
                var b = boardPoint(board); var l = loadPoint(load);
                // Loads outside the sheet are skipped, but the board point is not range-checked.
                if (l.X < 0 || l.X > sheet.Width || l.Y < 0 || l.Y > sheet.Height) continue;
                // Splits the line into 24 equal parts and draws only the even ones, giving 12
                // dashes with equal gaps.
                for (int i = 0; i < 24; i += 2)
                {
                    double a = i / 24.0, c = (i + 1) / 24.0;
                    sheet.Lines.Add(new(b.X + (l.X - b.X) * a, b.Y + (l.Y - b.Y) * a, b.X + (l.X - b.X) * c, b.Y + (l.Y - b.Y) * c, "ELECTRICAL"));
                }
                // The label uses the board tag, or "Board" when the tag is empty.
                sheet.Texts.Add(new(l.X, l.Y, (board.Tag.Length > 0 ? board.Tag : "Board") + "/" + device.Code + " (control link)", "ELECTRICAL", 0));
            }
    }

    /// <summary>
    /// Draws the plate as a CSS grid whose column count is the board's Columns, at least 120 px
    /// wide.
    /// </summary>
    public static string PlateHtml(ElectricalBoard b)
    {
        var html = new StringBuilder($"<div style='display:grid;grid-template-columns:repeat({b.Columns},minmax(45px,1fr));width:{Math.Max(120, b.Columns * 65)}px;border:2px solid #27665a;padding:6px;gap:3px'>");
        int used = 0, row = 0;
        foreach (var d in b.Devices)
        {
            // Same wrap rule as ValidateDevices, but counted from 0, hence the +1 in grid-row.
            if (used + d.Modules > b.Columns) { row++; used = 0; }
            html.Append($"<div style='border:1px solid #789;padding:8px;text-align:center;grid-column:{used + 1} / span {d.Modules};grid-row:{row + 1}'>{WebUtility.HtmlEncode(d.Code)}<br>{WebUtility.HtmlEncode(d.Type)}</div>");
            used += d.Modules;
        }
        return html.Append("</div>").ToString();
    }

    /// <summary>
    /// Collects messages instead of throwing, so a board can be shown with all its problems at
    /// once; duplicate messages are removed at the end.
    /// </summary>
    public static List<string> Warnings(Scene scene, WallFace face, ElectricalBoard b, IEnumerable<ElectricalBoard> others)
    {
        var result = new List<string>();
        // Any exception from ElectricalLayout.Validate becomes one warning line.
        try { ElectricalLayout.Validate(b, face); } catch (Exception ex) { result.Add(ex.Message); }
        // Overlap needs the same face, a different id, and both the X and Height gaps smaller than
        // half the summed widths and plate heights.
        if (others.Any(o => o.Id != b.Id && o.FaceId == b.FaceId && Math.Abs(o.X - b.X) < (o.Width + b.Width) / 2 && Math.Abs(o.Height - b.Height) < (o.PlateHeightMm + b.PlateHeightMm) / 2))
            result.Add("Overlaps another switchboard.");
        if (face.Area is not { } wall) return result;
        var position = ElectricalLayout.Position(b, face, 0, 0);
        double heightMm = position.Z;
        // Only sink or basin labels count as wet, and only hob or cooktop labels count as heat.
        foreach (var o in scene.Objects.Where(o => o.Position.Length == 3 && o.Size.Length == 3))
        {
            string text = o.Label.ToLowerInvariant();
            bool wet = text.Contains("sink") || text.Contains("basin");
            bool heat = text.Contains("hob") || text.Contains("cooktop");
            if (!wet && !heat) continue;
            var c = WallFaceSections.Corners(o);
            double start = c.Min(p => p.X * face.Normal[1] - p.Y * face.Normal[0]);
            double end = c.Max(p => p.X * face.Normal[1] - p.Y * face.Normal[0]);
            double surface = Math.Abs(o.Position[0] * face.Normal[0] + o.Position[1] * face.Normal[1] - wall.SurfaceMm);
            // Converts the board's X back to the raw tangent axis used by start and end.
            double mm = wall.EndMm - b.X;
            // Flags items within 1200 mm of the wall whose span, widened by 300 mm on each side,
            // overlaps the board; wet items flag at any height, heat items only when the board is
            // lower than 900 mm above their top.
            if (surface < 1200 && mm + b.Width / 2 > start - 300 && mm - b.Width / 2 < end + 300 &&
                (wet || heightMm < o.Position[2] + o.Size[2] + 900))
                result.Add((wet ? "Wet-area" : "Heat-area") + $" proximity: {o.Label}. Move to a dry/accessibly separated position; 300 mm screening margin is a design flag, not regulatory clearance.");
        }
        // Only objects with an empty wall code are checked, as free-standing cabinets or
        // appliances in front of the wall.
        foreach (var cabinet in scene.Objects.Where(o => o.WallCode.Length == 0 && o.Size.Length == 3 && o.Position.Length == 3 && Regex.IsMatch(o.Label, @"(?i)\b(cabinet|shutter|panel|fridge|refrigerator|oven)\b")))
        {
            var c = WallFaceSections.Corners(cabinet);
            double mm = wall.EndMm - b.X;
            double surface = c.Max(p => p.X * face.Normal[0] + p.Y * face.Normal[1]);
            // Skips objects wholly more than 150 mm in front of the surface or wholly behind it.
            if (c.Min(p => p.X * face.Normal[0] + p.Y * face.Normal[1]) > wall.SurfaceMm + 150 ||
                surface < wall.SurfaceMm) continue;
            // A box overlap along the wall and in height; only the first obstruction found is
            // reported.
            if (mm + b.Width / 2 > c.Min(p => p.X * face.Normal[1] - p.Y * face.Normal[0]) &&
                mm - b.Width / 2 < c.Max(p => p.X * face.Normal[1] - p.Y * face.Normal[0]) &&
                heightMm + b.PlateHeightMm / 2 > c.Min(p => p.Z) &&
                heightMm - b.PlateHeightMm / 2 < c.Max(p => p.Z))
            { result.Add($"Possible access obstruction: {cabinet.Label}. Confirm service opening or move board."); break; }
        }
        if (b.Devices.Any(d => string.IsNullOrWhiteSpace(d.Load))) result.Add("One or more controls has no assigned load.");
        // Flags any linked id that no scene object has.
        if (b.Devices.SelectMany(LoadIds).Any(id => !scene.Objects.Any(o => o.Id == id))) result.Add("Linked model item missing: remap before issuing drawing.");
        return result.Distinct().ToList();
    }

    /// <summary>
    /// Builds one HTML section; all text goes through HTML encoding, and numbers use the invariant
    /// culture.
    /// </summary>
    public static string ScheduleHtml(IEnumerable<ElectricalBoard> boards)
    {
        string H(string v) => WebUtility.HtmlEncode(v);
        var html = new StringBuilder($"<section><h2>Electrical board and control schedule - PROPOSED</h2><p>{H(Guidance)}</p>");
        foreach (var b in boards)
        {
            // The heading uses the tag, or up to the first 8 characters of the board id when there
            // is no tag.
            html.Append($"<h3>{H((b.Tag.Length > 0 ? b.Tag : b.Id[..Math.Min(8, b.Id.Length)]) + " / " + b.Use)}</h3><p>Wall {H(b.FaceId)} | left {b.X.ToString("0.##", CultureInfo.InvariantCulture)} mm | centre above wall base {b.Height.ToString("0.##", CultureInfo.InvariantCulture)} mm | {b.Modules}M / {b.Rows} rows | {H(b.Series)} | Circuit: {H(b.Circuit)}</p><p>{H(b.Notes)}</p><table><tr><th>Button / accessory</th><th>Type</th><th>Modules</th><th>Rating</th><th>Operates / supplies</th><th>Model ID</th></tr>");
            html.Append("</table>" + PlateHtml(b));
            html.Append("<table><tr><th>Code</th><th>Type</th><th>Modules</th><th>Rating</th><th>Load</th><th>Model IDs</th></tr>");
            foreach (var d in b.Devices)
                html.Append($"<tr><td>{H(d.Code)}</td><td>{H(d.Type)}</td><td>{d.Modules}</td><td>{H(d.Rating)}</td><td>{H(d.Load)}</td><td>{H(d.ObjectId)}</td></tr>");
            // A negative count means the devices need more modules than the plate provides.
            html.Append($"</table><p>Unused modules: {b.Modules - b.Devices.Sum(d => d.Modules)}. Module positions are schematic; confirm accessory catalogue.</p>");
        }
        html.Append("<p>Dashed control links identify operation only; they are not cable routes. Cable size, breaker rating, fault protection, voltage drop and final routing require electrical design.</p>");
        html.Append("<h3>Research references - reviewed 27 October 2026</h3><ul>");
        foreach (var (title, url) in Sources) html.Append($"<li><a href=\"{H(url)}\">{H(title)}</a></li>");
        return html.Append("</ul></section>").ToString();
    }
}
