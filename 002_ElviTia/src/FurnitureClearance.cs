/*
 * Resolves overlaps between a sofa and side or centre tables after a scene edit by nudging each
 * unchanged table to the nearest clear spot. Apply finds the sofa objects that the edit built, or
 * every sofa when the instruction asks to repair overlaps. For each unchanged table that hits one,
 * it scans a grid of offsets outward from the table. Every footprint is a plan convex hull plus a
 * height range, kept in one dictionary that is refreshed after each move, so later tables test
 * against earlier results. Conflicts it cannot settle throw InvalidDataException, and each
 * successful move returns one note.
 */
namespace ElviTia;

using System.IO;
using System.Windows;
using System.Windows.Media.Media3D;

/// <summary>Moves an unchanged side table clear of a changed sofa.</summary>
public static class FurnitureClearance
{
    /// <summary>
    /// Footprint as a convex polygon in plan (X, Y), with the vertical extent it fills between
    /// Bottom and Top.
    /// </summary>
    private record Shape(Point[] Hull, double Bottom, double Top);
    private static Shape ShapeOf(SceneObject o)
    {
        // Dropping Z before the hull reduces any orientation to a plan polygon, while Z only feeds
        // the minimum and maximum.
        Point3D[] c = [.. WallFaceSections.Corners(o)];
        return new(Hull([.. c.Select(p => new Point(p.X, p.Y))]), c.Min(p => p.Z), c.Max(p => p.Z));
    }
    /// <summary>
    /// Z component of (b − a) × (c − a): positive when c lies left of the directed line a→b, zero
    /// when the three are collinear.
    /// </summary>
    private static double Cross(Point a, Point b, Point c)
        => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    private static Point[] Hull(IEnumerable<Point> points)
    {
        // Monotone-chain hull returning vertices counterclockwise; fewer than three distinct
        // points come back only deduplicated and sorted.
        Point[] p = [.. points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y)];
        if (p.Length < 3) return p;
        List<Point> hull = [];
        // Lower chain, swept left to right, pops while the last two points and x fail to turn
        // left; since the test uses <= 0, collinear points are dropped.
        foreach (var x in p)
        {
            while (hull.Count >= 2 && Cross(hull[^2], hull[^1], x) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(x);
        }
        // floor keeps the upper sweep from popping into the lower chain, and Skip(1) drops the
        // rightmost point, which already ends it. Trace for the unit square: the lower chain is
        // (0,0),(1,0),(1,1), then the upper sweep adds (1,0), pops it for (0,1), and adds (0,0).
        int floor = hull.Count;
        foreach (var x in p.Reverse().Skip(1))
        {
            while (hull.Count > floor && Cross(hull[^2], hull[^1], x) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(x);
        }
        // The upper sweep ends by re-adding the first point, so that duplicate is removed.
        hull.RemoveAt(hull.Count - 1);
        return [.. hull];
    }
    // Vertical extrusions: intersecting height ranges
    private static bool Hits(Shape a, Shape b, double dx = 0, double dy = 0, double gap = 0)
    {
        // Heights must overlap by more than 2 before plans are compared, so one object resting
        // within 2 of another's bottom counts as clear.
        if (a.Top <= b.Bottom + 2 || b.Top <= a.Bottom + 2) return false; // shelves / different planes
        // Separating axis test: the normals of every edge of both hulls are candidate axes.
        // Shifting a by (dx, dy) before projecting leaves edge directions, and so the axes,
        // unchanged.
        foreach (var axes in new[] { a.Hull, b.Hull })
        {
            for (int i = 0; i < axes.Length; i++)
            {
                Vector e = axes[(i + 1) % axes.Length] - axes[i], axis = new(-e.Y, e.X);
                // A zero-length edge, as in a one-point hull, gives no axis; if neither hull gives
                // one, only the height test decides.
                if (axis.Length < 1e-3) continue; axis.Normalize();
                double[] p = [.. a.Hull.Select(p => (p.X + dx) * axis.X + (p.Y + dy) * axis.Y)],
                         q = [.. b.Hull.Select(p => p.X * axis.X + p.Y * axis.Y)];
                // One axis whose projections lie at least gap apart proves the shapes clear; with
                // gap 50, a table 30 from a blocker on every axis still counts as a hit.
                if (p.Max() <= q.Min() - gap || q.Max() <= p.Min() - gap) return false;
            }
        }
        return true;
    }
    private static bool InRoom(CameraRoom r, IEnumerable<Shape> shapes, double dx, double dy)
    {
        // Each hull vertex, offset by (dx, dy), is rotated by minus Rotation degrees about Center
        // into room axes and must lie 20 inside each half-extent; a 4000 by 3000 room allows |x| ≤
        // 1980 and |y| ≤ 1480.
        double a = -r.Rotation * Math.PI / 180;
        return shapes.SelectMany(s => s.Hull).All(p =>
        {
            double x = p.X + dx - r.Center[0], y = p.Y + dy - r.Center[1];
            return Math.Abs(x * Math.Cos(a) - y * Math.Sin(a)) <= r.Width / 2 - 20
                && Math.Abs(x * Math.Sin(a) + y * Math.Cos(a)) <= r.Depth / 2 - 20;
        });
    }
    public static List<string> Apply(Scene previous, Scene scene, string instruction)
    {
        // Ids the edit built; tables among them are left alone, and sofas among them trigger the
        // check.
        var changed = ObjectChanges.Create(previous, scene).BuildIds.ToHashSet();
        var groups = ObjectGroups.Build(scene);
        // Mentioning overlap or collision, in English or the listed Devanagari terms, checks every
        // sofa, not only edited ones.
        bool repair = System.Text.RegularExpressions.Regex.IsMatch(instruction, "(?i)overlap|collision|टकरा|ओवरलैप");
        var sofas = groups.Where(g => g.Name == "Sofa" && (repair ||
            g.ObjectIds.Any(changed.Contains)))
            .SelectMany(g => g.ObjectIds).ToHashSet();
        // With no sofa to test against, no table is examined and no note is produced.
        if (sofas.Count == 0) return [];
        var objects = scene.Objects.ToDictionary(o => o.Id);
        // Keyed by Id, so duplicate Ids throw here; entries are replaced as tables move.
        var shapes = scene.Objects.ToDictionary(o => o.Id, ShapeOf);
        List<string> notes = [];
        // Ordinal order by Tag makes the sequence, and so which table claims a free spot first,
        // repeatable.
        foreach (var table in groups.Where(g => g.Name is "Side table" or "Centre table")
                                    .OrderBy(g => g.Tag, StringComparer.Ordinal))
        {
            if (table.ObjectIds.Any(changed.Contains)) continue;
            var own = table.ObjectIds.Select(id => objects[id]).ToArray();
            var ownShapes = own.Select(o => shapes[o.Id]).ToArray();
            if (!ownShapes.Any(a => sofas.Any(id => Hits(a, shapes[id])))) continue;
            // A table that is hit but that the instruction forbids moving stops the run instead of
            // staying overlapped.
            bool mustStay = System.Text.RegularExpressions.Regex.IsMatch(instruction,
                "(?i)(?:do not|don't|never|keep|preserve)[^.\\n]*(?:side table|centre table|center table|coffee table|tables)[^.\\n]*(?:move|change|position|unchanged|fixed)?|(?:table|टेबल)[^.\\n]*(?:मत|नहीं)[^.\\n]*(?:हिला|बदल|move)");
            if (mustStay)
                throw new InvalidDataException(table.Name + " overlaps the sofa, but your instruction keeps the table fixed. No model was applied; change the sofa layout or allow the table to move.");
            // The smallest room whose inset bounds hold the current footprint limits every
            // candidate position.
            var room = scene.Rooms.Where(r => InRoom(r, ownShapes, 0, 0))
                .OrderBy(r => r.Width * r.Depth).FirstOrDefault()
                ?? throw new InvalidDataException(table.Name + " overlaps the changed sofa, but its room bounds are unclear. No model was applied; specify where the table should go.");
            // Anything visible except the table's own parts and rugs or carpets blocks a spot, the
            // sofa included; shapes already hold tables moved earlier in this loop.
            var blockers = scene.Objects
                .Where(o => !table.ObjectIds.Contains(o.Id) && o.Opacity > 0
                    && !System.Text.RegularExpressions.Regex.IsMatch(o.Label + " " + o.Id,
                        "(?i)\\brug\\b|\\bcarpet\\b|कारपेट|रग"))
                .Select(o => shapes[o.Id]).ToArray();
            // Grid of 50-unit steps within a 30-step radius (1500, the 1.5 m in the message),
            // excluding no move. Candidates go nearest first, then by smaller |y|, then x, then y,
            // so the first four are (−50,0), (50,0), (0,−50), (0,50).
            var offsets = Enumerable.Range(-30, 61).SelectMany(_ => Enumerable.Range(-30, 61),
                    (x, y) => new { x, y, d = x * x + y * y }).Where(a => a.d > 0 && a.d <= 900)
                .OrderBy(a => a.d).ThenBy(a => Math.Abs(a.y)).ThenBy(a => a.x).ThenBy(a => a.y)
                .Select(a => (a.x * 50.0, a.y * 50.0));
            (double X, double Y)? move = null;
            foreach (var (dx, dy) in offsets)
            {
                if (!InRoom(room, ownShapes, dx, dy)) continue;
                if (ownShapes.Any(a => blockers.Any(b => Hits(a, b, dx, dy, 50)))) continue;
                // Walls with a WallCode and architecture other than floor or ceiling bound the
                // path; they are rebuilt for every candidate though they do not depend on it.
                var boundaries = scene.Objects.Where(o => o.WallCode.Length > 0
                        || (o.Category == "architecture" && !System.Text.RegularExpressions.Regex.IsMatch(o.Label + " " + o.Id,
                            "(?i)floor|ceiling"))).Select(o => shapes[o.Id]).ToArray();
                bool crossesBoundary = false;
                // Ten evenly spaced points along the straight move, ending at the target, are
                // tested with no gap, so a spot reachable only through a wall is rejected; the
                // first offset clearing every test is taken.
                foreach (int step in Enumerable.Range(1, 10))
                    if (ownShapes.Any(a => boundaries.Any(b => Hits(a, b, dx * step / 10, dy * step / 10))))
                        crossesBoundary = true;
                if (!crossesBoundary) { move = (dx, dy); break; }
            }
            // Tables moved before this one keep their new positions, because objects are changed
            // in place.
            if (move is null)
                throw new InvalidDataException("No clear nearby position was found for " + table.Name + " beside the sofa (within 1.5 m). No model was applied; give a preferred location.");
            // Shifting in place and recomputing each shape lets later tables see this one where it
            // now sits.
            foreach (var o in own)
            {
                o.Position[0] += move.Value.X;
                o.Position[1] += move.Value.Y;
                shapes[o.Id] = ShapeOf(o);
            }
            // Distance rounds to whole units and each axis is signed, with zero shown bare; a move
            // of (−50, 0) reads "shifted 50 mm ...; X -50 mm, Y 0 mm".
            notes.Add($"{table.Name} ({own[0].Label}) shifted {Math.Sqrt(move.Value.X * move.Value.X + move.Value.Y * move.Value.Y):0} mm to clear the sofa; X {move.Value.X:+0;-0;0} mm, Y {move.Value.Y:+0;-0;0} mm.");
        }
        return notes;
    }
}
