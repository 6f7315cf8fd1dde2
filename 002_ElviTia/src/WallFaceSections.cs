/*
 * Splits a wall face into sections wherever other walls abut its outer plane, then describes each
 * section's extent and the gaps left by its host objects. Split gathers the host objects' corners
 * to measure the face along its plan axis (U) and normal (N), and collects cuts where qualifying
 * boundary walls cross the front plane. It merges those cuts, turns the gaps between them into
 * regions, and puts first the region that overlaps a room in front most. Each region becomes a
 * copy of the face with a derived id, a name, its overlapping host ids and an area built by
 * Openings.
 */
namespace ElviTia;

public static class WallFaceSections
{
    /// <summary>
    /// One interval along U, in face coordinates, blocked by one or more abutting walls, with their
    /// ids.
    /// </summary>
    private sealed record Cut(double Start, double End, string[] Ids);
    /// <summary>
    /// One section between cuts; Left and Right are cut keys or the host-start and host-end
    /// markers, and they form the name lookup key.
    /// </summary>
    private sealed record Region(double Start, double End, string Left, string Right, string[] Boundaries);

    /// <summary>
    /// Accepts only plain architectural boxes that carry a wall code, and rejects trim-like labels
    /// case-insensitively.
    /// </summary>
    public static bool BoundaryWall(SceneObject o) => o.WallCode.Length > 0 && o.Kind == "box" && o.Profile.Length == 0 && o.Category == "architecture" && !System.Text.RegularExpressions.Regex.IsMatch(o.Label, "(?i)wainscot|moulding|molding|cornice|dado|frieze|panel|cladding|cabinet|shelf|frame|trim");

    /// <summary>
    /// Rotations are in degrees and apply about X, then Y, then Z, before translation. The box is
    /// centred in X and Y but rises from Position in Z. Index is x*4 + y*2 + z, so even indices are
    /// the bottom corners.
    /// </summary>
    public static System.Windows.Media.Media3D.Point3D[] Corners(SceneObject o)
    {
        var t = new System.Windows.Media.Media3D.Transform3DGroup();
        t.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(new(1, 0, 0), o.Rotation[0])));
        t.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(new(0, 1, 0), o.Rotation[1])));
        t.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(new System.Windows.Media.Media3D.AxisAngleRotation3D(new(0, 0, 1), o.Rotation[2])));
        t.Children.Add(new System.Windows.Media.Media3D.TranslateTransform3D(o.Position[0], o.Position[1], o.Position[2]));
        return [..from x in new double[] { -0.5, 0.5 } from y in new double[] { -0.5, 0.5 } from z in new double[] { 0, 1 } select t.Transform(new System.Windows.Media.Media3D.Point3D(x * o.Size[0], y * o.Size[1], z * o.Size[2]))];
    }

    /// <summary>
    /// U is the position along the face, using the in-plan direction (n1, -n0); N is the distance
    /// along the normal.
    /// </summary>
    private static double U(System.Windows.Media.Media3D.Point3D p, double[] n) => p.X * n[1] - p.Y * n[0];
    private static double N(System.Windows.Media.Media3D.Point3D p, double[] n) => p.X * n[0] + p.Y * n[1];
    /// <summary>
    /// Gives an order-independent key, so the same wall set always yields the same name key.
    /// </summary>
    private static string Key(IEnumerable<string> ids) => string.Join(",", ids.Distinct().Order());

    public static List<WallFace> Split(Scene scene, WallFace face)
    {
        var host = scene.Objects.Where(o => face.ObjectIds.Contains(o.Id)).ToArray();
        var hostCorners = host.SelectMany(Corners).ToArray();
        // Without any host geometry nothing can be measured, so the face is returned unchanged.
        if (hostCorners.Length == 0) return [face];
        var n = face.Normal;
        // Front is the outermost N of the hosts, the plane where abutting walls are tested.
        double start = hostCorners.Min(p => U(p, n)), end = hostCorners.Max(p => U(p, n)), front = hostCorners.Max(p => N(p, n));
        double bottom = hostCorners.Min(p => p.Z), top = hostCorners.Max(p => p.Z), thickness = front - hostCorners.Min(p => N(p, n));
        var cuts = new List<Cut>();
        foreach (var obj in scene.Objects.Where(o => !face.ObjectIds.Contains(o.Id) && BoundaryWall(o)))
        {
            // Tilted walls are skipped; a wall must also start within 150 of the host bottom and
            // reach 65% of the host height.
            if (Math.Abs(obj.Rotation[0]) > .001 || Math.Abs(obj.Rotation[1]) > .001) continue;
            if (obj.Position[2] > bottom + 150 || obj.Position[2] + obj.Size[2] < bottom + (top - bottom) * .65) continue;
            // Angle is the wall's long axis in plan. The |cos| < .25 test drops walls whose axis
            // is within about 14° of the face's own direction, so only walls running across the
            // face are kept.
            double angle = (obj.Rotation[2] + (obj.Size[1] > obj.Size[0] ? 90 : 0)) * Math.PI / 180;
            if (Math.Abs(Math.Cos(angle) * n[0] + Math.Sin(angle) * n[1]) < .25) continue;
            var corners = Corners(obj);
            // The wall must reach at least 20 beyond the front plane and begin no more than 2 in
            // front of it.
            if (corners.Max(p => N(p, n)) < front + 20 || corners.Min(p => N(p, n)) > front + 2) continue;
            var corners2 = new[] { corners[0], corners[4], corners[6], corners[2] }; var pos = new List<double>();
            // Walks the footprint's bottom ring (0,4,6,2 = --, +-, ++, -+). It keeps vertices
            // lying within 2 of the front plane and the points where edges cross it; the min and
            // max of these give the wall's span on the face.
            for (int i = 0; i < 4; i++) { var a = corners2[i]; var b = corners2[(i + 1) % 4]; double da = N(a, n) - front, db = N(b, n) - front; if (Math.Abs(da) < 2.001) pos.Add(U(a, n)); if (da * db < 0) { double t = da / (da - db); pos.Add(U(a + (b - a) * t, n)); } }
            if (pos.Count < 2) continue;
            double s = Math.Max(start, pos.Min()), e = Math.Min(end, pos.Max());
            if (e - s > 1) cuts.Add(new(s, e, [obj.Id]));
        }
        var merged = new List<Cut>();
        // Cuts that overlap or sit within 1 of each other fuse. For example, 100–300 and 301–500
        // become 100–500 with both id sets.
        foreach (var c in cuts.OrderBy(c => c.Start).ThenBy(c => c.End))
            if (merged.Count > 0 && c.Start <= merged[^1].End + 1) merged[^1] = merged[^1] with { End = Math.Max(merged[^1].End, c.End), Ids = [..merged[^1].Ids.Concat(c.Ids).Distinct().Order()] };
            else merged.Add(c);
        var regions = new List<Region>(); double cursor = start; string left = "host-start"; string[] boundaries = [];
        // Only gaps wider than 10 become regions. Boundaries holds the previous cut's ids plus the
        // next cut's ids.
        foreach (var cut in merged) { if (cut.Start - cursor > 10) regions.Add(new(cursor, cut.Start, left, Key(cut.Ids), [..boundaries.Concat(cut.Ids).Distinct()])); cursor = Math.Max(cursor, cut.End); left = Key(cut.Ids); boundaries = cut.Ids; }
        if (end - cursor > 10) regions.Add(new(cursor, end, left, "host-end", boundaries));
        // An empty list means the cuts cover the whole face.
        if (regions.Count == 0) return [];
        // A room counts only if its centre lies past the front and its normal distance is within
        // the room's diagonal. Overlap is the region's intersection with the room's rotated extent
        // projected onto U. Ties fall back to the longer region, then the smaller start.
        var primary = regions.OrderByDescending(r => { double overlap = 0; foreach (var room in scene.Rooms) { var center = new System.Windows.Media.Media3D.Point3D(room.Center[0], room.Center[1], room.Center[2]); if (N(center, n) <= front + 1) continue; double angle = room.Rotation * Math.PI / 180; double halfLength = (Math.Abs(Math.Cos(angle) * n[1] - Math.Sin(angle) * n[0]) * room.Width + Math.Abs(-Math.Sin(angle) * n[1] - Math.Cos(angle) * n[0]) * room.Depth) / 2; if (Math.Abs(N(center, n) - front) <= Math.Sqrt(room.Width * room.Width + room.Depth * room.Depth)) overlap = Math.Max(overlap, Math.Max(0, Math.Min(r.End, U(center, n) + halfLength) - Math.Max(r.Start, U(center, n) - halfLength))); } return overlap; }).ThenByDescending(r => r.End - r.Start).ThenBy(r => r.Start).First();
        return [.. (new[] { primary }).Concat(regions.Where(r => r != primary).OrderBy(r => r.Start)).Select((r, index) => {
                string id = face.Id + (index == 0 ? "" : "." + (index + 1));
                string nameKey = face.Id + "|" + r.Left + "|" + r.Right;
                // A stored name for this face and its neighbour pair wins. Otherwise the primary
                // keeps the face name, and others get " · section 2", " · section 3"…
                string name = scene.WallSectionNames.GetValueOrDefault(nameKey, face.Name + (index == 0 ? "" : " · section " + (index + 1)));
                // A host object belongs to the section if its U span overlaps the region by more
                // than 0.01.
                string[] ids = [..host.Where(o => {
                            var old = Corners(o);
                            return old.Max(p => U(p, n)) > r.Start + .01 && old.Min(p => U(p, n)) < r.End - .01;
                        }).Select(o => o.Id)];
                var area = new WallFaceArea(r.Start, r.End, front, bottom, top, thickness, start, end, r.Boundaries, Openings(host, n, r.Start, r.End, bottom, top));
                return face with { Id = id, Name = name, ObjectIds = ids, BaseId = face.Id, NameKey = nameKey, Area = area };
            })];
    }

    /// <summary>
    /// Returns the rectangles of the region in U and Z that no host object covers. Breakpoints
    /// split U into strips, and each strip is scanned upward from bottom.
    /// </summary>
    private static FaceOpening[] Openings(SceneObject[] host, double[] normal, double start, double end, double bottom, double top)
    {
        var openings = host.Select(o => { var c = Corners(o); return new FaceOpening(Math.Max(start, c.Min(p => U(p, normal))), Math.Min(end, c.Max(p => U(p, normal))), Math.Max(bottom, c.Min(p => p.Z)), Math.Min(top, c.Max(p => p.Z))); }).Where(r => r.EndMm - r.StartMm > .1).ToArray();
        var cuts = openings.SelectMany(r => new[] { r.StartMm, r.EndMm }).Append(start).Append(end).Distinct().Order().ToArray();
        var parts = new List<FaceOpening>();
        for (int i = 0; i < cuts.Length - 1; i++)
        {
            if (cuts[i + 1] - cuts[i] < 1) continue;
            double center = (cuts[i] + cuts[i + 1]) / 2, previous = bottom;
            // Example: hosts at Z 0–900 and 2100–3000 give one part, 900–2100, and nothing above
            // 3000.
            foreach (var opening in openings.Where(r => r.StartMm <= center && r.EndMm >= center).OrderBy(r => r.BottomMm))
            {
                if (opening.BottomMm - previous > 1) parts.Add(new(cuts[i], cuts[i + 1], previous, opening.BottomMm));
                previous = Math.Max(previous, opening.TopMm);
            }
            if (top - previous > 1) parts.Add(new(cuts[i], cuts[i + 1], previous, top));
        }
        return [.. parts];
    }
}
