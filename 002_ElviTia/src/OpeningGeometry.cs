/*
 * Resizes and moves window and door openings in a scene, always editing a JSON deep copy so the
 * caller's scene is untouched when a check throws. Change and Move find the object groups touching
 * the selection, require each to be fully selected, and pass edge deltas to Apply. Apply measures
 * parts along the wall direction from Axis and Bounds, finds the single host wall, trims its
 * pieces to the new opening, then remaps frame parts with RemapInterval and writes them through
 * Set. Validate accepts a proposed scene only if nothing but the positions and sizes of the
 * selected objects differ from the original.
 */
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;

namespace ElviTia;

public static class OpeningGeometry
{
    /// <summary>
    /// Every edit works on this copy, so an exception partway through leaves the caller's scene
    /// unchanged.
    /// </summary>
    public static Scene Copy(Scene s) => System.Text.Json.JsonSerializer.Deserialize<Scene>(Json.Encode(s), Json.Options)!;

    /// <summary>
    /// A group is returned if any one of its members is selected; callers then check that all of
    /// its members are.
    /// </summary>
    public static List<ObjectGroup> Groups(Scene s, string[] ids) =>
        ObjectGroups.Build(s).Where(g => g.ObjectIds.Any(ids.Contains)).ToList();

    public static Scene Change(Scene source, string[] ids, double left, double right, double bottom, double top)
    {
        var groups = Groups(source, ids);
        // No matching group, several groups, or a partly selected group are all rejected.
        if (groups.Count != 1 || groups[0].ObjectIds.Any(id => !ids.Contains(id)))
            throw new IOException("Select one complete window or door to resize.");
        var result = Copy(source);
        Apply(result, groups[0], left, right, bottom, top);
        return result;
    }

    public static Scene Move(Scene source, string[] ids, double[] delta, List<ObjectGroup>? knownGroups = null)
    {
        var result = Copy(source);
        var groups = knownGroups ?? Groups(source, ids);
        var handled = new HashSet<string>();
        foreach (var group in groups)
        {
            if (group.ObjectIds.Any(id => !ids.Contains(id)))
                throw new IOException("Close the group and select the complete window/door before moving its opening.");
            // The axis is measured on the source objects; Apply later looks up the same ids in the
            // copy.
            var axis = Axis(source.Objects.Where(o => group.ObjectIds.Contains(o.Id)).ToArray());
            // Splits the XY delta into parts along and across the wall; with axis (0,1) and delta
            // (10, 200, 0), along is 200 and across is -10, which exceeds 0.5 and is rejected.
            double along = delta[0] * axis.X + delta[1] * axis.Y;
            double across = -delta[0] * axis.Y + delta[1] * axis.X;
            if (Math.Abs(across) > 0.5)
                throw new IOException("Move windows/doors along their wall or vertically; depth movement would detach the opening.");
            // Equal deltas on both side edges and on both vertical edges shift the opening without
            // resizing it.
            Apply(result, group, along, along, delta[2], delta[2]);
            handled.UnionWith(group.ObjectIds);
        }
        // Selected objects outside every handled group are translated by the raw delta.
        foreach (var o in result.Objects.Where(o => ids.Contains(o.Id) && !handled.Contains(o.Id)))
            for (int k = 0; k < 3; k++) o.Position[k] += delta[k];
        return result;
    }

    public static Vector3D Along(Scene scene, string[] ids, List<ObjectGroup>? knownGroups = null)
    {
        // Only the first group is used, and First throws if there is none.
        var group = (knownGroups ?? Groups(scene, ids)).First();
        var members = group.ObjectIds.ToHashSet();
        return Axis(scene.Objects.Where(o => members.Contains(o.Id)).ToArray());
    }

    private static Vector3D Axis(SceneObject[] parts)
    {
        // The part with the largest XY footprint sets the direction; its Z rotation is turned 90
        // degrees when it is longer in Y than in X, giving a unit vector in the XY plane.
        var longest = parts.OrderByDescending(o => o.Size[0] * o.Size[1]).First();
        double angle = (longest.Rotation[2] + (longest.Size[1] > longest.Size[0] ? 90 : 0)) * Math.PI / 180;
        return new(Math.Cos(angle), Math.Sin(angle), 0);
    }

    private static (double Min, double Max, double Bottom, double Top) Bounds(SceneObject o, Vector3D a)
    {
        // Extent along the wall comes from projecting the corners onto a; the vertical extent is
        // raw Z.
        var corners = WallFaceSections.Corners(o);
        return (corners.Min(p => p.X * a.X + p.Y * a.Y), corners.Max(p => p.X * a.X + p.Y * a.Y),
            corners.Min(p => p.Z), corners.Max(p => p.Z));
    }

    private static void CheckBox(SceneObject o)
    {
        if (o.Kind != "box" || o.Profile.Length > 0 || Math.Abs(o.Rotation[0]) > .001 || Math.Abs(o.Rotation[1]) > .001)
            throw new IOException("This opening contains an imported, curved or angled part. Rectangular editable frame parts are required; no geometry was changed.");
    }

    private static void Set(SceneObject o, Vector3D a, double lo, double hi, double bottom, double top)
    {
        CheckBox(o);
        if (hi - lo < 1 || top - bottom < 1) throw new IOException("The opening/frame or adjoining wall would become too small.");
        var b = Bounds(o, a);
        // Moves the center along the axis to the midpoint of [lo, hi]; Z is assigned directly, so
        // Position[2] is the object's base.
        double shift = (lo + hi - b.Min - b.Max) / 2;
        o.Position[0] += a.X * shift; o.Position[1] += a.Y * shift; o.Position[2] = bottom;
        double rot = o.Rotation[2] * Math.PI / 180;
        // Absolute cosine between the object's local X and the axis: near 1 means Size[0] runs
        // along the wall, near 0 means Size[1] does.
        double cos = Math.Abs(Math.Cos(rot) * a.X + Math.Sin(rot) * a.Y);
        if (cos > .999) o.Size[0] = hi - lo;
        else if (cos < .001) o.Size[1] = hi - lo;
        else throw new IOException("Frame and host wall must be aligned.");
        o.Size[2] = top - bottom;
    }

    private static void Apply(Scene scene, ObjectGroup group, double dl, double dr, double db, double dt)
    {
        var parts = scene.Objects.Where(o => group.ObjectIds.Contains(o.Id)).ToArray();
        foreach (var o in parts) CheckBox(o);
        var axis = Axis(parts);
        var b = parts.Select(o => Bounds(o, axis)).ToArray();
        double l = b.Min(x => x.Min), r = b.Max(x => x.Max), bo = b.Min(x => x.Bottom), t = b.Max(x => x.Top);
        double nl = l + dl, nr = r + dr, nb = bo + db, nt = t + dt;
        if (nr - nl < 150 || nt - nb < 150) throw new IOException("Keep the opening at least 150 mm wide and high.");
        var normal = new Vector3D(-axis.Y, axis.X, 0);
        // The opening's plane is the mean offset of its parts along the wall normal.
        double plane = parts.Average(o => o.Position[0] * normal.X + o.Position[1] * normal.Y);
        // Host candidates are boundary walls parallel to the axis whose center lies within half
        // their thickness plus 100 of the plane, grouped by WallCode; a group must cover the old
        // opening within 20 on all four sides.
        var walls = scene.Objects.Where(WallFaceSections.BoundaryWall).Where(o =>
        {
            double angle = (o.Rotation[2] + (o.Size[1] > o.Size[0] ? 90 : 0)) * Math.PI / 180;
            return Math.Abs(Math.Cos(angle) * axis.X + Math.Sin(angle) * axis.Y) > .999 &&
                Math.Abs(o.Position[0] * normal.X + o.Position[1] * normal.Y - plane) <=
                Math.Min(o.Size[0], o.Size[1]) / 2 + 100;
        }).GroupBy(o => o.WallCode).Where(g =>
        {
            var gb = g.Select(o => Bounds(o, axis)).ToArray();
            return gb.Min(x => x.Min) <= l + 20 && gb.Max(x => x.Max) >= r - 20 &&
                gb.Min(x => x.Bottom) <= bo + 20 && gb.Max(x => x.Top) >= t - 20;
        }).ToArray();
        if (walls.Length != 1) throw new IOException("Could not uniquely identify the wall around this opening. No changes applied.");
        var wallParts = walls[0].ToArray();
        var wb = wallParts.Select(o => Bounds(o, axis)).ToArray();
        // The new opening needs a 1 mm margin inside the wall's extent, except that its bottom may
        // sit at the wall's bottom.
        if (nl < wb.Min(x => x.Min) + 1 || nr > wb.Max(x => x.Max) - 1 || nb < wb.Min(x => x.Bottom) - .1 || nt > wb.Max(x => x.Top) - 1)
            throw new IOException("The opening must remain inside its wall.");
        bool At(double c, double x) => Math.Abs(c - x) < 20;
        // A wall part reaching more than 20 into the old opening means the hole in the wall does
        // not match the frame.
        if (wb.Any(x => x.Min < r - 20 && x.Max > l + 20 && x.Bottom < t - 20 && x.Top > bo + 20))
            throw new IOException("The wall opening does not match this frame. Correct its host opening before resizing.");
        foreach (var o in wallParts)
        {
            var w = Bounds(o, axis);
            double wl = w.Min, wr = w.Max, wb0 = w.Bottom, wt = w.Top;
            // A piece whose right edge touches the opening's left edge and overlaps it vertically
            // follows the new left edge; the next line mirrors this on the right.
            if (At(wr, l) && w.Top > bo && w.Bottom < t) wr = nl;
            if (At(wl, r) && w.Top > bo && w.Bottom < t) wl = nr;
            // A piece spanning exactly the opening width takes the new width; a sill, whose top
            // meets the opening bottom, follows nb, and a lintel, whose bottom meets the opening
            // top, follows nt.
            if (At(wl, l) && At(wr, r)) { wl = nl; wr = nr; if (At(wt, bo)) wt = nb; if (At(wb0, t)) wb0 = nt; }
            if (wl != w.Min || wr != w.Max || wb0 != w.Bottom || wt != w.Top) Set(o, axis, wl, wr, wb0, wt);
        }
        // The old and new edges cut a grid; each cell center that was open before and is closed
        // now must be covered by a wall part after the trimming above, or a gap would remain.
        double[] xs = new[] { l, r, nl, nr }.Distinct().Order().ToArray();
        double[] ys = new[] { bo, t, nb, nt }.Distinct().Order().ToArray();
        var areas = wallParts.Select(o => Bounds(o, axis)).ToArray();
        for (int i = 0; i < xs.Length - 1; i++)
            for (int j = 0; j < ys.Length - 1; j++)
            {
                double cx = (xs[i] + xs[i + 1]) / 2, cy = (ys[j] + ys[j + 1]) / 2;
                bool oldOpen = cx > l && cx < r && cy > bo && cy < t;
                bool newOpen = cx > nl && cx < nr && cy > nb && cy < nt;
                bool wall = areas.Any(q => cx >= q.Min && cx <= q.Max && cy >= q.Bottom && cy <= q.Top);
                if (oldOpen && !newOpen && !wall)
                    throw new IOException("This wall layout cannot fill the old opening automatically. No changes applied.");
            }
        foreach (var o in parts)
        {
            var p = Bounds(o, axis);
            var (wl, wr) = RemapInterval(p.Min, p.Max, l, r, nl, nr);
            var (wb0, wt) = RemapInterval(p.Bottom, p.Top, bo, t, nb, nt);
            Set(o, axis, wl, wr, wb0, wt);
        }
        // After the updates, no wall part may still reach more than 1 mm into the new opening.
        if (wallParts.Select(o => Bounds(o, axis)).Any(x => x.Min < nr - 1 && x.Max > nl + 1 && x.Bottom < nt - 1 && x.Top > nb + 1))
            throw new IOException("This wall layout needs a more complex opening update. No changes applied.");
    }

    internal static (double Min, double Max) RemapInterval(double x0, double x1, double old0, double old1, double new0, double new1)
    {
        double size = x1 - x0;
        // A part under a quarter of the old span keeps its size and its offset from the nearer
        // edge; with old 0..1000 and new 0..1200, a jamb at 950..1000 has center 975, nearer 1000,
        // so it maps to 1150..1200.
        if (size < (old1 - old0) * .25)
        {
            double center = (x0 + x1) / 2;
            double image = Math.Abs(center - old0) < Math.Abs(center - old1)
                ? new0 + (center - old0) : new1 - (old1 - center);
            return (image - size / 2, image + size / 2);
        }
        // A larger part keeps its offsets from both edges and stretches, so a head at 0..1000
        // becomes 0..1200.
        return (new0 + (x0 - old0), new1 - (old1 - x1));
    }

    public static void Validate(Scene original, Scene proposed, string[] ids)
    {
        proposed.Validate();
        var check = Copy(proposed);
        foreach (var obj in check.Objects.Where(o => ids.Contains(o.Id)))
        {
            // Single throws unless the original has exactly one object with this id.
            var old = original.Objects.Single(o => o.Id == obj.Id);
            if (!obj.Size.SequenceEqual(old.Size)) CheckBox(obj);
            // Restoring position and size means only differences in other fields, or in other
            // objects, remain for the comparison below.
            obj.Position = old.Position.ToArray(); obj.Size = old.Size.ToArray();
        }
        if (Json.Encode(check) != Json.Encode(original))
            throw new IOException("Opening edit changed unrelated geometry or materials.");
    }
}

public sealed record DimensionBounds(double Left, double Right, double Bottom, double Top);
