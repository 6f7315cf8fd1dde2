/*
 * Keeps per-project wall-face preferences (hidden faces and group overrides) in a JSON file under
 * Preview. Each edit reads, changes and saves that file while holding an exclusive lock file. The
 * code also sorts free-text instructions into "add an opening" or "move a window" using English
 * and Hindi keyword regexes. For wall-scoped edits it builds a planning payload with each selected
 * face described in its own right/normal/up frame, and it trims the response schema to match. For
 * window moves, it picks the wall, window and accessory objects near the selected faces as
 * targets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElviTia;

/// <summary>
/// The shape of the saved preferences file. Both collections start empty, so a new instance can be
/// edited without null checks.
/// </summary>
public sealed class WallNamePreferences
{
    /// <summary>
    /// Face IDs left out by Visible. Hide and HideMany keep this list free of duplicates.
    /// </summary>
    public List<string> HiddenFaces { get; set; } = new();
    /// <summary>
    /// Maps a face ID to "Internal", "Outer" or "Check". "Auto" is stored as the absence of an
    /// entry.
    /// </summary>
    public Dictionary<string, string> Groups { get; set; } = new();
}

public static class WallNameVisibility
{
    /// <summary>
    /// A project-relative path resolved through Project.Resolve. Read and Change both use it.
    /// </summary>
    private const string FileName = "Preview/wall-names.json";

    public static List<WallFace> Visible(Project project, Scene scene)
    {
        // Uses ordinal comparison, so IDs that differ only in case count as different faces.
        var hidden = Read(project).HiddenFaces.ToHashSet(StringComparer.Ordinal);
        return WallFaces.All(scene).Where(face => !hidden.Contains(face.Id)).ToList();
    }

    /// <summary>
    /// A missing file gives empty preferences instead of an error. Read takes no lock itself;
    /// Change calls it only after taking the lock.
    /// </summary>
    public static WallNamePreferences Read(Project p) =>
        File.Exists(p.Resolve(FileName)) ? Json.Read<WallNamePreferences>(p.Resolve(FileName)) : new();

    /// <summary>
    /// The Contains check stops a face being hidden twice.
    /// </summary>
    public static void Hide(Project p, string faceId) => Change(p, state => { if (!state.HiddenFaces.Contains(faceId)) state.HiddenFaces.Add(faceId); });
    /// <summary>
    /// Distinct keeps the order in which items first appear. For example, existing [a,b] plus [b,c]
    /// saves as [a,b,c].
    /// </summary>
    public static void HideMany(Project p, IEnumerable<string> ids) => Change(p, state => state.HiddenFaces = state.HiddenFaces.Concat(ids).Distinct().ToList());
    public static void SetGroup(Project p, string id, string group) => Change(p, state =>
    {
        // "Auto" clears the override. Any value other than the three names listed, including a
        // different casing, changes nothing.
        if (group == "Auto") state.Groups.Remove(id);
        else if (group is "Internal" or "Outer" or "Check") state.Groups[id] = group;
    });
    /// <summary>
    /// Only un-hides faces; group overrides stay as they are.
    /// </summary>
    public static void Restore(Project p) => Change(p, state => state.HiddenFaces.Clear());

    private static void Change(Project p, Action<WallNamePreferences> edit)
    {
        // The folder must exist before the lock file can be created inside it.
        Directory.CreateDirectory(p.Resolve("Preview"));
        // FileShare.None keeps this handle exclusive until the method returns. A second Change on
        // the same project then fails to open the lock with an IOException, so two
        // read-modify-write cycles cannot interleave.
        using var _ = new FileStream(p.Resolve("Preview/wall-names.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Reading after taking the lock means the edit applies to the latest saved state.
        WallNamePreferences next = Read(p);
        edit(next);
        Json.Save(p.Resolve(FileName), next);
    }
}

public static class WallOpeningRequest
{
    public const string Rules = "MISSING OPENING ON AN EXPLICIT WALL: The selected wall face is the authoritative destination, including its room-side name and image bindings. Existing doors in other locations do not make this destination ambiguous. This task is to ADD the missing door/window and its opening, not choose a pre-existing door to replace. You may split/rebuild only the selected host-wall segments as needed to form the requested opening, keeping the same wall alignment, thickness, height and outer endpoints, and preserving existing openings. Keep nearby existing doors and all other objects unchanged. This structural-opening permission overrides decoration-only guidance that says never return a host wall. Use the drawing/reference and supplied dimensions to determine location and size. Ask only for genuinely unavailable opening width/height/offset or conflicting geometry; never repeat which wall/room when already explicitly selected. Preserve distinctions such as main entrance, sliding door and reception connection from the user's clarification.";

    public static bool IsAddition(string text)
    {
        // Both patterns must match the normalized text: an opening noun and an addition verb. "add
        // a window here" passes, but "move the window" does not, because move is not in the verb
        // list. The Hindi alternatives have no word boundaries, so they also match inside longer
        // words.
        text = ObjectGroups.ActionText(text);
        return Regex.IsMatch(text, @"(?i)\b(doors?|windows?|openings?)\b|दरवाज|दरवाज़|डोर|खिड़की|विंडो")
            && Regex.IsMatch(text, @"(?i)\b(missing|missed|omitted|forgot|forgotten|add|create|build|make|not\s+(?:made|modeled|modelled|created|shown))\b|छूट|मिस|बनाओ|बनाना|जोड़|\b(banao|banana|lagao)\b");
    }
}

public static class WallRequest
{
    public const string Rules = "WALL-LOCAL REFERENCE MODELING: Examine attached input_image content directly for the requested unit's silhouette, bays, shutters, shelves and major finishes. Fit it to the selected face SECTION dimensions, preserving openings and clearance. A structural wall may continue into another room: its raw segment size is NOT the available design width. selectedFaces widthMm/surfaceBottomCenterMm and opening rectangles are authoritative. Do not span a junction, extend beyond the chosen section, or fill a door/window opening. Keep all added paneling/unit parts within the selected section; separate IDs on the same wall are separate destinations. Return only requested new/changed unit parts, not the host wall, unchanged objects, rooms or cameras. Keep the unit editable but avoid separate objects for every screw, ornament or repeated tiny groove. Use a few meaningful structural/detail parts per bay. Image proportions are visual guidance, never measured dimensions. Names/face metadata of existing walls are maintained locally. Current selectedFaces names and image destination bindings are authoritative user choices; legacy wall/segment labels may describe their old function or opposite room and must not override them. The supplied surfaceBottomCenterMm is on the selected face, rightAxis is viewer-right when facing that wall, and normalIntoDestination points out of the wall toward the requested room. Place parts outward from this surface. Do not ask the user which wall a bound image belongs to, or request a screenshot/ID when its face geometry is supplied. Ask only about a genuine conflicting physical instruction or missing measurement. Respect the supplied selectedFaces normals; do not place the unit on the opposite face.";

    /// <summary>
    /// False for a null context or one with no targets. Otherwise every target must carry a
    /// non-empty WallCode.
    /// </summary>
    public static bool IsScoped(RevisionContext c) => c is not null && c.Targets.Count > 0 && c.Targets.All(o => o.WallCode.Length > 0);

    /// <summary>
    /// Builds the axis-aligned XY box of an object rotated about Z by Rotation[2] degrees. For
    /// example, a 1000×200 object at 90° gives halfX = 100 and halfY = 500. The result is [minX,
    /// minY, maxX, maxY].
    /// </summary>
    private static double[] Bounds(SceneObject o)
    {
        double radians = o.Rotation[2] * Math.PI / 180, halfX = (Math.Abs(Math.Cos(radians)) * o.Size[0] + Math.Abs(Math.Sin(radians)) * o.Size[1]) / 2, halfY = (Math.Abs(Math.Sin(radians)) * o.Size[0] + Math.Abs(Math.Cos(radians)) * o.Size[1]) / 2;
        return [o.Position[0] - halfX, o.Position[1] - halfY, o.Position[0] + halfX, o.Position[1] + halfY];
    }
    public static bool Near(SceneObject wall, SceneObject other)
    {
        const double tolerance = 600;
        var a = Bounds(wall); var b = Bounds(other);
        // The boxes count as overlapping when the gap between them is at most 600 mm on both X and
        // Y. A 500 mm gap counts as near; a 700 mm gap does not.
        return b[0] <= a[2] + tolerance && b[2] >= a[0] - tolerance && b[1] <= a[3] + tolerance && b[3] >= a[1] - tolerance;
    }
    /// <summary>
    /// A compact summary of a neighbouring object. An empty AssetId becomes null.
    /// </summary>
    private static object Part(SceneObject o) => new { o.Id, o.Label, o.AssemblyId, o.AssemblyName, o.Kind, o.Position, o.Size, o.Rotation, o.Category, assetId = o.AssetId.Length > 0 ? o.AssetId : null };
    public static object FaceGeometry(RevisionContext c, WallFace face)
    {
        // Right is the normalized normal turned a quarter-turn clockwise in plan. A normal of
        // (0,1,0) gives right (1,0,0); a normal of (1,0,0) gives right (0,-1,0).
        var normal = new System.Windows.Media.Media3D.Vector3D(face.Normal[0], face.Normal[1], face.Normal[2]); normal.Normalize();
        var right = new System.Windows.Media.Media3D.Vector3D(normal.Y, -normal.X, 0);
        var corners = new List<System.Windows.Media.Media3D.Point3D>();
        // Takes corners from every target or neighbour listed on this face, counting each ID only
        // once.
        foreach (var o in c.Targets.Concat(c.Neighbors).DistinctBy(o => o.Id).Where(o => face.ObjectIds.Contains(o.Id)))
        {
            // Transform3DGroup applies its children in order: X, then Y, then Z rotation in
            // degrees, then the translation. Corner Z runs from 0 to Size[2] because Position is
            // the bottom centre.
            var transform = new System.Windows.Media.Media3D.Transform3DGroup();
            transform.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(new System.Windows.Media.Media3D.Vector3D(1,0,0), o.Rotation[0])));
            transform.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(new System.Windows.Media.Media3D.Vector3D(0,1,0), o.Rotation[1])));
            transform.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(new System.Windows.Media.Media3D.Vector3D(0,0,1), o.Rotation[2])));
            transform.Children.Add(new System.Windows.Media.Media3D.TranslateTransform3D(o.Position[0], o.Position[1], o.Position[2]));
            foreach (double sx in new[] {-.5,.5}) foreach (double sy in new[] {-.5,.5}) foreach (double sz in new[] {0.0,1.0})
            corners.Add(transform.Transform(new System.Windows.Media.Media3D.Point3D(sx*o.Size[0],sy*o.Size[1],sz*o.Size[2])));
        }
        // The section's extents along right and normal, taken from the transformed corners.
        double left = corners.Min(p => ProjectOnAxis(p, right)), end = corners.Max(p => ProjectOnAxis(p, right));
        double exteriorObject = corners.Max(p => ProjectOnAxis(p, normal)), interiorObject = corners.Min(p => ProjectOnAxis(p, normal));
        double bottom = corners.Min(p => p.Z), top = corners.Max(p => p.Z);
        double[] V(System.Windows.Media.Media3D.Vector3D v) => new[] { v.X, v.Y, v.Z }.Select(x => Math.Round(x, 6)).ToArray();
        // When the face has a measured Area, its values replace the extents taken from objects.
        // Thickness is counted inward from the surface.
        if (face.Area is { } a) {
            left = a.StartMm; end = a.EndMm; exteriorObject = a.SurfaceMm;
            interiorObject = a.SurfaceMm - a.ThicknessMm; bottom = a.BottomMm; top = a.TopMm;
        }
        // The bottom centre of the section on its surface. For example, left 1000, end 3000,
        // surface 200, normal (0,1,0) and bottom 0 give (2000, 200, 0).
        var origin = right * ((left + end) / 2) + normal * exteriorObject + new System.Windows.Media.Media3D.Vector3D(0,0,bottom);
        // Opening offsets are measured from the section's centre and bottom. An opening at
        // 1500–2100 in a 1000–3000 section becomes -500 to 100.
        return new { face.Id, SelectedName = face.Name, face.WallCode, face.ObjectIds, surfaceBottomCenterMm = V(origin), rightAxis = V(right), normalIntoDestination = V(normal), upAxis = new[] { 0, 0, 1 }, widthMm = Math.Round(end - left, 3), heightMm = Math.Round(top - bottom, 3), thicknessMm = Math.Round(exteriorObject - interiorObject, 3), boundaryObjects = face.Area?.BoundaryObjectIds ?? [], openings = face.Area?.Openings.Select(o => new { startOffsetMm = Math.Round(o.StartMm - (left + end) / 2, 3), endOffsetMm = Math.Round(o.EndMm - (left + end) / 2, 3), bottomMm = Math.Round(o.BottomMm - bottom, 3), topMm = Math.Round(o.TopMm - bottom, 3) }).ToArray(),
            note = "This is the available section on this side, not the full host wall length. Keep the unit within these lateral/vertical bounds and clear of the listed opening rectangles." };
    }
    /// <summary>
    /// Targets are grouped per wall code. Each wall's name comes from the first object in its
    /// group.
    /// </summary>
    public static string Encode(RevisionContext c) => CompactPlanning.Encode(new {
        units = "millimeters", coordinateSystem = "original project coordinates; bottom-center positions, Z up",
        targetWalls = c.Targets.GroupBy(o => o.WallCode).Select(g => new { wallId = g.Key, wallName = g.First().WallName, objects = g.Select(o => new { o.Id, o.Label, o.AssemblyId, o.AssemblyName, o.Kind, o.Position, o.Size, o.Rotation, o.Color, o.Opacity, o.Profile, o.ArchRise, frameWidth = o.FrameWidth, o.BevelRadius, o.Category, assetId = o.AssetId, assetNodes = o.AssetNodes, textureId = o.TextureId }) }),
        selectedFaces = c.SelectedFaces.Select(f => FaceGeometry(c, f)),
        overlappingPartsFromOtherWalls = c.Neighbors.Select(Part),
        note = "Only selected walls and nearby clearance/opening geometry are supplied. Gaps between wall segments represent openings; preserve them. Omitted model objects remain local and unchanged. The image is a design reference, not a measurement source." });
    /// <summary>
    /// Removes the wall-name fields from the upsertObjects item schema and sets maxItems to 0 so no
    /// rooms can be added or removed. The `!` operators throw if any of the expected nodes is
    /// absent.
    /// </summary>
    public static void SimplifySchema(System.Text.Json.Nodes.JsonNode schema)
    {
        var properties = schema["properties"]!;
        var item = properties["upsertObjects"]!["items"]!;
        var omit = new[] { "wallName", "wallFace1Name", "wallFace2Name" };
        foreach (string name in omit) item["properties"]!.AsObject().Remove(name);
        // DeepClone is needed because a JsonNode can belong to only one parent, and the kept names
        // still sit in the old array.
        item["required"] = new System.Text.Json.Nodes.JsonArray([.. item["required"]!.AsArray().Where(n => !omit.Contains(n!.GetValue<string>())).Select(n => n!.DeepClone())]);
        properties["upsertRooms"]!["maxItems"] = 0;
        properties["removeRoomIds"]!["maxItems"] = 0;
    }
    /// <summary>
    /// The dot product of the point, taken as a vector, with the axis. For a unit axis this is the
    /// signed distance along that axis.
    /// </summary>
    internal static double ProjectOnAxis(System.Windows.Media.Media3D.Point3D p, System.Windows.Media.Media3D.Vector3D axis) => System.Windows.Media.Media3D.Vector3D.DotProduct((System.Windows.Media.Media3D.Vector3D)p, axis);
}

public static class WallWindowMove
{
    public const string Rules = "EXISTING WINDOW MOVE ON A SELECTED WALL: The targets include the selected host wall segments AND its existing window assembly (glass, frame, blind and related listed parts). These are editable, not read-only. Do not ask the user to select these parts or grant edit permission again. Move the complete requested window together, preserving sizes, materials and relative part offsets. Adjust only the selected host wall segments as necessary to relocate the opening; preserve the wall outer endpoints, thickness, height and all other openings. Do not leave a solid wall behind moved glass or leave the old opening unfilled. The selected face geometry, wall ID and bound reference are authoritative. If several distinct windows on that same wall make the request genuinely ambiguous, ask which window by its position, not for editable selection. Unrelated doors, walls, furniture and read-only neighbors must remain unchanged. This opening relocation permission overrides decoration-only or read-only-host-wall guidance.";

    public static bool Requested(string text)
    {
        text = ObjectGroups.ActionText(text);
        // A new doorway is an addition even when the selected host wall is its
        // replacement. Preserve that intent; only phrases like "shift the
        // existing window" should enter the relocation workflow.
        if (WallOpeningRequest.IsAddition(text) && !Regex.IsMatch(text, @"(?i)\b(existing|move|shift|relocate|reposition)\b|शिफ्ट|खिसका|मौजूदा")) return false;
        // Needs both a window noun and a move verb. "shift the window 300 mm left" passes. "start"
        // is included, so wording about where the window starts also counts as a move.
        return Regex.IsMatch(text, @"(?i)\bwindows?\b|खिड़की|विंडो")
            && Regex.IsMatch(text, @"(?i)\b(move|shift|relocate|reposition|slide|start|shuru|khiskao|khiskana)\b|शिफ्ट|खिसका|स्थानांतर|शुरुआत|शुरू");
    }
    /// <summary>
    /// Underscores become spaces so that \b can match IDs such as living_window_1. Underscore is a
    /// word character, so \b would not match it otherwise.
    /// </summary>
    private static bool Window(SceneObject o) => Regex.IsMatch(o.Id.Replace('_', ' ') + " " + o.Label, @"(?i)\bwindows?\b|खिड़की|विंडो");
    private static bool Accessory(SceneObject o) => Regex.IsMatch(o.Id.Replace('_', ' ') + " " + o.Label, @"(?i)\b(glass|frame|blind|blinds|sill|curtain|curtains|mullion|jamb|track)\b|ब्लाइंड|फ्रेम|पर्दा");
    private static bool NearFace(WallFace face, SceneObject o, Scene scene)
    {
        // With no measured area, an object is near the face if it is within the 600 mm margin that
        // Near uses around any of the face's wall objects.
        if (face.Area is not { } area) return scene.Objects.Where(w => face.ObjectIds.Contains(w.Id)).Any(w => WallRequest.Near(w, o));
        var corners = WallFaceSections.Corners(o);
        // The distance of each corner from the surface along Normal, and its position along the
        // same right axis that FaceGeometry uses. Normal is used as given, so these are true
        // millimetres only when it is unit length.
        double[] exteriorGap = corners.Select(p => p.X * face.Normal[0] + p.Y * face.Normal[1] - area.SurfaceMm).ToArray();
        double[] lateral = corners.Select(p => p.X * face.Normal[1] - p.Y * face.Normal[0]).ToArray();
        // The object must reach at least thickness + 50 mm behind the surface and begin no more
        // than 450 mm in front of it. It must also overlap the section's lateral range, widened by
        // 30 mm at each end.
        return exteriorGap.Max() >= -area.ThicknessMm - 50 && exteriorGap.Min() <= 450 &&
            lateral.Max() >= area.StartMm - 30 && lateral.Min() <= area.EndMm + 30;
    }
    private static bool Adjacent(SceneObject a, SceneObject b)
    {
        var aa = WallFaceSections.Corners(a); var bb = WallFaceSections.Corners(b);
        // A 3D box overlap test with a 150 mm margin on every axis.
        return aa.Min(p=>p.X) <= bb.Max(p=>p.X) + 150 && aa.Max(p=>p.X) >= bb.Min(p=>p.X) - 150 &&
            aa.Min(p=>p.Y) <= bb.Max(p=>p.Y) + 150 && aa.Max(p=>p.Y) >= bb.Min(p=>p.Y) - 150 &&
            aa.Min(p=>p.Z) <= bb.Max(p=>p.Z) + 150 && aa.Max(p=>p.Z) >= bb.Min(p=>p.Z) - 150;
    }
    public static List<SceneObject> Targets(Scene scene, string instruction, List<WallFace> faces)
    {
        // This targeted override is deliberately selected-wall scoped; unrelated edits must still use existing object IDs.
        if (faces.Count == 0 || !Requested(instruction)) return null;
        // Candidates are objects with no WallCode that lie near any selected face.
        var host = scene.Objects.Where(o => o.WallCode.Length == 0 && faces.Any(f => NearFace(f, o, scene))).ToList();
        var windows = host.Where(Window).ToList();
        // Null means this override does not apply, whether because no faces are selected, the text
        // is not a window move, or no window object was found.
        if (windows.Count == 0) return null;
        // An accessory must match an accessory word, must not name a door, table, cabinet or
        // mirror, and must be adjacent to at least one window found here.
        var accessories = host.Where(o => !Window(o) && Accessory(o) && !Regex.IsMatch(o.Id+" "+o.Label,@"(?i)door|table|cabinet|mirror|दरवाज|डोर") && windows.Any(w => Adjacent(w, o))).ToList();
        // Keeps scene order and includes the face's own wall objects, so the host wall segments
        // are editable as well.
        return scene.Objects.Where(o => faces.Any(f => f.ObjectIds.Contains(o.Id)) || windows.Contains(o) || accessories.Contains(o)).ToList();
    }
}
