using System.IO;

namespace ElviTia;

/// <summary>
/// An elevation drawing imported for one wall face. Left, Bottom, Width and Height give the
/// confirmed extent in millimetres in wall-face coordinates (x from the face end, z above the face
/// bottom); Depth is how far the new objects may stand out from the wall surface.
/// </summary>
public sealed class ElevationImportRequest
{
    public WallFace Face { get; set; } = null!;
    public string BaselineRun { get; set; } = "";
    public string Folder { get; set; } = "";
    public double Left { get; set; }
    public double Bottom { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Depth { get; set; } = 600;
    public string Notes { get; set; } = "";

    public string Prompt() =>
        $"Create 3D from the attached wall elevation on wall face {Face.Id} — {Face.Name}. Model only what the elevation shows, as NEW separate objects within {Left:0} to {Left + Width:0} mm along the face and {Bottom:0} to {Bottom + Height:0} mm above its bottom, at most {Depth:0} mm out from the wall surface. Use the drawing's dimensions. Preserve ALL existing walls, doors, windows, furniture, rooms and cameras exactly." +
        (Notes.Trim().Length > 0 ? " Confirmed instructions: " + Notes.Trim() : "");

    /// <summary>
    /// The draft may only add objects: every object of the baseline stays byte-identical, at least
    /// one object is added, and each added object lies inside the confirmed extent (10 mm tolerance),
    /// in front of the wall surface.
    /// </summary>
    /// <summary>
    /// The corners of o in face coordinates, as the review dialog draws them: x runs leftward from
    /// the face end, y is distance out from the wall surface, z is height above the face bottom.
    /// </summary>
    public System.Windows.Media.Media3D.Point3D[] FaceCorners(SceneObject o)
    {
        var a = Face.Area!; var n = Face.Normal;
        return WallFaceSections.Corners(o).Select(p => new System.Windows.Media.Media3D.Point3D(a.EndMm - (p.X * n[1] - p.Y * n[0]), p.X * n[0] + p.Y * n[1] - a.SurfaceMm, p.Z - a.BottomMm)).ToArray();
    }

    public void Validate(Scene before, Scene draft)
    {
        if (!(Width > 0 && Height > 0 && Depth > 0 && double.IsFinite(Left) && double.IsFinite(Bottom))) throw new IOException("Enter the elevation extent and depth.");
        var area = Face.Area ?? throw new IOException("This wall has no usable surface.");
        draft.Validate();
        foreach (var old in before.Objects)
            if (draft.Objects.SingleOrDefault(o => o.Id == old.Id) is not { } kept || Json.Encode(kept) != Json.Encode(old))
                throw new IOException("The elevation draft changed or removed an existing object: " + old.Label + ".");
        var added = draft.Objects.Where(o => before.Objects.All(b => b.Id != o.Id)).ToList();
        if (added.Count == 0) throw new IOException("The elevation draft added no objects.");
        foreach (var o in added)
        {
            var pts = FaceCorners(o);
            if (pts.Min(p => p.X) < Left - 10 || pts.Max(p => p.X) > Left + Width + 10 || pts.Min(p => p.Z) < Bottom - 10 || pts.Max(p => p.Z) > Bottom + Height + 10
                || pts.Min(p => p.Y) < -10 || pts.Max(p => p.Y) > Depth + 10)
                throw new IOException(o.Label + " lies outside the confirmed elevation extent.");
        }
    }
}
