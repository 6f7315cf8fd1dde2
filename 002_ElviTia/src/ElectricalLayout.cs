/*
 * Stores switchboards as a JSON list in WorkingDrawings/electrical.json, checks each board against
 * a wall face, and places it in 3D and on drawing sheets. ElectricalBoard derives its grid and
 * plate size in millimetres from Modules and Rows. Validate, Position and Symbol all use those
 * sizes, with X measured back from the face's end and Height measured above its bottom.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ElviTia;
// Authored switchboard panel placed on a wall face.
public sealed class ElectricalBoard
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FaceId { get; set; } = "";
    public int Modules { get; set; } = 2;
    public string Series { get; set; } = "Generic modular - verify catalogue";
    public List<ElectricalDevice> Devices { get; set; } = new();
    public int Rows { get; set; } = 1;
    /// <summary>
    /// Columns needed to hold Modules in Rows rows, rounded up; a non-positive Rows falls back to a
    /// single row of Modules.
    /// </summary>
    public int Columns => Rows <= 0 ? Modules : (int)Math.Ceiling(Modules / (double)Rows);
    public string Use { get; set; } = "Switches";
    public double X { get; set; }
    public double Height { get; set; }
    public string Tag { get; set; } = "";
    public string SourceObjectId { get; set; } = "";
    public string Circuit { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// Plate size in millimetres: 6 modules in 2 rows give 3 columns, a Width of 3 × 22.5 + 30 =
    /// 97.5 and a PlateHeightMm of 2 × 45 + 41 = 131.
    /// </summary>
    public double Width => Columns * 22.5 + 30;
    public const double PlateHeight = 86;
    public double PlateHeightMm => Rows * 45 + 41;
    /// <summary>How many switches the board's schedule lists.</summary>
    public int Switches => Devices.Count(d => d.Type == "Switch");
}

public static class ElectricalLayout
{
    public static List<ElectricalBoard> Load(Project p) =>
        File.Exists(p.Resolve("WorkingDrawings/electrical.json"))
            ? Json.Read<List<ElectricalBoard>>(p.Resolve("WorkingDrawings/electrical.json")) : new();

    public static void Save(Project p, List<ElectricalBoard> boards)
    {
        Directory.CreateDirectory(p.Resolve("WorkingDrawings"));
        Json.Save(p.Resolve("WorkingDrawings/electrical.json"), boards);
    }

    /// <summary>
    /// Removes the board placed last and saves the rest. Refused when the preview shows an older run
    /// than the project's current one.
    /// </summary>
    public static (List<ElectricalBoard> Boards, ElectricalBoard Removed) Undo(Project p, string run)
    {
        // The caller's run must match the project's current run. The last board in the saved list
        // is removed and returned with the boards that remain.
        if (p.CurrentRun != run) throw new IOException("Open the current saved native preview to undo switchboard placement.");
        var boards = Load(p);
        if (boards.Count == 0) throw new IOException("No switchboard placement to undo.");
        var removed = boards[^1];
        boards.RemoveAt(boards.Count - 1);
        Save(p, boards);
        return (boards, removed);
    }

    public static void Validate(ElectricalBoard b, WallFace face)
    {
        ElectricalPlanner.ValidateDevices(b);
        var area = face.Area ?? throw new IOException("Select a wall face.");
        // X and Height give the plate centre, so the whole plate must fit on the face. The module
        // count must be one of ElectricalPlanner.Plates, and Rows must be 1 to 3 and divide
        // Modules evenly.
        if (!ElectricalPlanner.Plates.Contains(b.Modules) || b.Rows is < 1 or > 3
            || b.Modules % b.Rows != 0 || !double.IsFinite(b.X) || !double.IsFinite(b.Height)
            || b.X < b.Width / 2 || b.X + b.Width / 2 > area.WidthMm
            || b.Height < b.PlateHeightMm / 2 || b.Height + b.PlateHeightMm / 2 > area.TopMm - area.BottomMm)
            throw new IOException("Keep the complete switchboard inside the wall face.");
        // Openings use the face's along-wall coordinate, which runs opposite to X. With EndMm 3000
        // and X 500 the centre is 2500, so a 97.5-wide plate spans 2451.25 to 2548.75.
        double centre = area.EndMm - b.X;
        // Rejects strict overlap with an opening's span and height range; a plate edge lying
        // exactly on an opening edge is allowed.
        if (area.Openings.Any(o => centre + b.Width / 2 > o.StartMm && centre - b.Width / 2 < o.EndMm
            && area.BottomMm + b.Height + b.PlateHeightMm / 2 > o.BottomMm
            && area.BottomMm + b.Height - b.PlateHeightMm / 2 < o.TopMm))
            throw new IOException("Place the switchboard outside doors and windows.");
    }

    public static Point3D Position(ElectricalBoard b, WallFace face, double dx = 0, double dz = 0)
    {
        var area = face.Area!; double u = area.EndMm - b.X - dx;
        double outward = area.SurfaceMm + 2;
        // The along-wall axis is the face normal turned a quarter turn. The point sits 2 mm in
        // front of the surface along the normal; dx moves it along the wall like X, and dz raises
        // it.
        return new Point3D(u * face.Normal[1] + outward * face.Normal[0],
            -u * face.Normal[0] + outward * face.Normal[1], area.BottomMm + b.Height + dz);
    }

    public static void Symbol(DrawingSheet s, ElectricalBoard b, double x, double y, double f,
        double angle = 0)
    {
        // Scales the plate by 1/f to sheet units, then outlines it with column and row dividers
        // and rotates every line by angle about (x, y). The label goes above the unrotated plate
        // and is not rotated.
        double u = b.Width / f, v = b.PlateHeightMm / f;
        L(x - u / 2, y - v / 2, x + u / 2, y - v / 2); L(x + u / 2, y - v / 2, x + u / 2, y + v / 2);
        L(x + u / 2, y + v / 2, x - u / 2, y + v / 2); L(x - u / 2, y + v / 2, x - u / 2, y - v / 2);
        for (int i = 1; i < b.Columns; i++) L(x - u / 2 + u * i / b.Columns, y - v / 2, x - u / 2 + u * i / b.Columns, y + v / 2);
        for (int r = 1; r < b.Rows; r++) L(x - u / 2, y - v / 2 + v * r / b.Rows, x + u / 2, y - v / 2 + v * r / b.Rows);
        s.Texts.Add(new DrawingText(x, y + v / 2 + s.LabelHeight,
            (b.Tag.Length > 0 ? b.Tag + " · " : "") + b.Modules + "M " + b.Use, "ELECTRICAL", 0));
        (double X, double Y) R(double px, double py) => (x + ((px - x) * Math.Cos(angle) - (py - y) * Math.Sin(angle)),
            y + ((px - x) * Math.Sin(angle) + (py - y) * Math.Cos(angle)));
        void L(double ax, double ay, double bx, double by) { var A = R(ax, ay); var B = R(bx, by);
            s.Lines.Add(new DrawingLine(A.X, A.Y, B.X, B.Y, "ELECTRICAL")); }
    }
}
