/*
 * Places a pelmet with a curtain track, an air-conditioner unit and optional curtain folds above a
 * selected window, and finds the windows a wall could host. Normal gets a horizontal unit vector
 * perpendicular to the long side of a window's largest part. Area checks a selection against a
 * side vector and measures the window, its host walls and any lower ceiling element, using one
 * axis along the wall and one along that vector. WindowsBelow uses both to filter window groups by
 * one wall, and Create checks requested dimensions against Area's result before adding boxes to a
 * copied scene. Each rejection is an IOException with a user-facing message.
 */
namespace ElviTia;

public static class WindowPelmet
{
    public static double[] Normal(Scene scene, string[] ids)
    {
        // The part with the largest Size[0]*Size[1] sets the direction; First throws if no id is
        // in the scene.
        var largest = scene.Objects.Where(o => ids.Contains(o.Id)).OrderByDescending(o => o.Size[0] * o.Size[1]).First();
        // Adding 90° when Size[1] is larger puts the angle on the long axis, and [-sin a, cos a]
        // is that axis turned 90°, so a 0° part along X gives [0, 1].
        double a = (largest.Rotation[2] + (largest.Size[1] > largest.Size[0] ? 90 : 0)) * Math.PI / 180;
        return [-Math.Sin(a), Math.Cos(a)];
    }

    public static PelmetArea Area(Scene scene, string[] ids, double[] n)
    {
        // The selection must equal, as a set, what WindowOptions.Targets reports for its first id,
        // so partial or padded selections fail.
        if (ids.Length == 0 || !WindowOptions.Targets(scene, ids[0]).ToHashSet().SetEquals(ids))
            throw new IOException("Select one complete window.");
        if (n.Length != 2 || n.Any(v => !double.IsFinite(v)) || Math.Abs(n.Sum(v => v * v) - 1) > .001)
            throw new IOException("Invalid window side.");
        double[] wn = Normal(scene, ids);
        // The absolute dot product accepts either side of the window but rejects a window whose
        // orientation drifted since n was taken.
        if (Math.Abs(wn[0] * n[0] + wn[1] * n[1]) < .999) throw new IOException("Window orientation changed. Select it again.");
        var window = scene.Objects.Where(o => ids.Contains(o.Id)).ToArray();
        if (window.Any(o => Math.Abs(o.Rotation[0]) > .001 || Math.Abs(o.Rotation[1]) > .001))
            throw new IOException("Select a vertical window.");
        var points = window.SelectMany(WallFaceSections.Corners).ToArray();
        // X*n[1]-Y*n[0] measures along the wall and X*n[0]+Y*n[1] along n; every extent below uses
        // these two projections.
        double l = points.Min(p => p.X * n[1] - p.Y * n[0]), r = points.Max(p => p.X * n[1] - p.Y * n[0]);
        double top = points.Max(p => p.Z);
        double mid = points.Min(p => p.X * n[0] + p.Y * n[1]);
        mid = (mid + points.Max(p => p.X * n[0] + p.Y * n[1])) / 2;
        var walls = scene.Objects.Where(WallFaceSections.BoundaryWall).Where(o =>
        {
            // A host wall's long axis must be perpendicular to n, its centre along n within 300 of
            // the window's, and its sideways extent must overlap [l, r].
            double a = (o.Rotation[2] + (o.Size[1] > o.Size[0] ? 90 : 0)) * Math.PI / 180;
            var c = WallFaceSections.Corners(o);
            return Math.Abs(Math.Cos(a) * n[0] + Math.Sin(a) * n[1]) < .01 &&
                Math.Abs((c.Min(p => p.X * n[0] + p.Y * n[1]) + c.Max(p => p.X * n[0] + p.Y * n[1])) / 2 - mid) < 300 &&
                c.Min(p => p.X * n[1] - p.Y * n[0]) <= r && c.Max(p => p.X * n[1] - p.Y * n[0]) >= l;
        }).ToArray();
        if (walls.Length == 0) throw new IOException("Cannot locate this window's host wall. Add or repair its wall first.");
        var wallPoints = walls.SelectMany(WallFaceSections.Corners).ToArray();
        double ceiling = wallPoints.Max(p => p.Z);
        // depth is the outermost face along n among the window and host walls; Create offsets
        // every part from it.
        double depth = Math.Max(points.Max(p => p.X * n[0] + p.Y * n[1]), wallPoints.Max(p => p.X * n[0] + p.Y * n[1]));
        // A ceiling element above the window that reaches the wall face
        // (within 110 mm) lowers the usable height.
        foreach (var blocker in scene.Objects.Where(o => o.WallCode.Length == 0 &&
            (o.Label.Contains("ceiling", StringComparison.OrdinalIgnoreCase) || o.Id.Contains("ceiling", StringComparison.OrdinalIgnoreCase))))
        {
            var blockerPoints = WallFaceSections.Corners(blocker);
            double z = blockerPoints.Min(p => p.Z);
            // A blocker counts only if its underside lies between the window top and the current
            // ceiling, it overlaps the window sideways, and it reaches into the band from depth to
            // depth+110; the lowest such underside wins.
            if (z > top && z < ceiling && blockerPoints.Min(p => p.X * n[1] - p.Y * n[0]) <= r &&
                blockerPoints.Max(p => p.X * n[1] - p.Y * n[0]) >= l &&
                blockerPoints.Min(p => p.X * n[0] + p.Y * n[1]) <= depth + 110 &&
                blockerPoints.Max(p => p.X * n[0] + p.Y * n[1]) >= depth)
                ceiling = z;
        }
        return new(l, r, top, ceiling, depth, points.Min(p => p.Z), wallPoints.Min(p => p.X * n[1] - p.Y * n[0]), wallPoints.Max(p => p.X * n[1] - p.Y * n[0]));
    }

    public static List<ObjectGroup> WindowsBelow(Scene scene, SceneObject wall)
    {
        if (!WallFaceSections.BoundaryWall(wall)) return [];
        return ObjectGroups.Build(scene).Where(g => g.Name == "Window").Where(g =>
        {
            // A group that fails Area's checks is skipped instead of ending the whole search.
            try
            {
                var n = Normal(scene, g.ObjectIds);
                var a = Area(scene, g.ObjectIds, n);
                var wp = WallFaceSections.Corners(wall);
                var windowPoints = scene.Objects.Where(o => g.ObjectIds.Contains(o.Id)).SelectMany(WallFaceSections.Corners).ToArray();
                double wa = (wall.Rotation[2] + (wall.Size[1] > wall.Size[0] ? 90 : 0)) * Math.PI / 180;
                // Repeats Area's host-wall match for this one wall, and the wall must also rise
                // more than 50 above the window top.
                return Math.Abs(Math.Cos(wa) * n[0] + Math.Sin(wa) * n[1]) < .01 &&
                    Math.Abs((wp.Min(p => p.X * n[0] + p.Y * n[1]) + wp.Max(p => p.X * n[0] + p.Y * n[1]) -
                    windowPoints.Min(p => p.X * n[0] + p.Y * n[1]) - windowPoints.Max(p => p.X * n[0] + p.Y * n[1])) / 2) < 300 &&
                    wp.Min(p => p.X * n[1] - p.Y * n[0]) < a.Right && wp.Max(p => p.X * n[1] - p.Y * n[0]) > a.Left &&
                    wp.Max(p => p.Z) > a.Bottom + 50;
            }
            catch (IOException) { return false; }
        }).ToList();
    }

    public static Scene Create(Scene source, WindowCoveringRequest request)
    {
        var d = request.Pelmet ?? throw new IOException("Pelmet dimensions are missing.");
        var n = request.Normal;
        // Area runs first, so a stale or partial selection fails before the dimension checks.
        var a = Area(source, request.WindowIds, n);
        // A complete pelmet with AC needs at least 37″ width,
        // 18″ height, and 3–24″ projection.
        if (new[] { d.Width, d.Height, d.Depth }.Any(v => !double.IsFinite(v)) ||
            d.Width < 940 || d.Height < 450 || d.Depth < 76.2 || d.Depth > 609.6)
            throw new IOException("Pelmet with AC needs at least 37″ width, 18″ height, and 3–24″ projection.");
        // Height may exceed the gap between window top and ceiling by at most 0.5.
        if (d.Height > a.Ceiling - a.Bottom + .5) throw new IOException("Pelmet would cross the ceiling. Reduce its height.");
        double centre = (a.Left + a.Right) / 2;
        // The pelmet is centred on the window; a window spanning 1000 to 2000 with width 1200
        // gives 900 to 2100, which must lie inside the host walls.
        if (centre - d.Width / 2 < a.HostLeft || centre + d.Width / 2 > a.HostRight)
            throw new IOException("Pelmet extends beyond the host wall. Reduce its width.");
        if (source.Objects.Any(o => o.AssemblyId == request.Id)) throw new IOException("This pelmet has already been placed.");
        if (request.Color.Length != 3 || request.Color.Any(v => !double.IsFinite(v) || v < 0 || v > 255))
            throw new IOException("Invalid pelmet colour.");
        // Parts go into a copy, so the source scene is unchanged when a later check throws.
        var result = OpeningGeometry.Copy(source);
        int index = 0;
        // atan2(-n[0], n[1]) reverses Normal's [-sin a, cos a], so each box's first axis runs
        // along the wall.
        double ang = Math.Atan2(-n[0], n[1]) * 180 / Math.PI;
        // Part turns a sideways offset from centre and an outward offset from the wall face back
        // into world X/Y by reversing the two projections, and numbers ids request.Id_0, _1, … in
        // call order.
        void Part(string label, double x, double z, double w, double h, double depth, double outwards, double[] color) => result.Objects.Add(new SceneObject
        {
            Id = request.Id + "_" + index++, AssemblyId = request.Id + (label.StartsWith("AC ") ? "_ac" : label == "Curtain fabric fold" ? "_curtains" : ""), AssemblyName = label.StartsWith("AC ") ? "Pelmet AC" : label == "Curtain fabric fold" ? "Pelmet curtains" : "Pelmet", Label = label,
            Category = "decorative_prop", Kind = "box", Position = [n[1] * (centre + x) + n[0] * (a.Surface + outwards), -n[0] * (centre + x) + n[1] * (a.Surface + outwards), z],
            Size = [w, depth, h], Rotation = [0, 0, ang], Color = [.. color]
        });
        const double thick = 18;
        double top = a.Bottom + d.Height;
        double[] c = request.Color;
        // Offsets are box centres: the 18-thick fascia at Depth-9 fills Depth-18 to Depth, while
        // returns and top centred at Depth/2 fill 0 to Depth.
        Part("Pelmet front fascia", 0, a.Bottom, d.Width, d.Height, thick, d.Depth - thick / 2, c);
        Part("Pelmet left return", -d.Width / 2 + thick / 2, a.Bottom, thick, d.Height, d.Depth, d.Depth / 2, c);
        Part("Pelmet right return", d.Width / 2 - thick / 2, a.Bottom, thick, d.Height, d.Depth, d.Depth / 2, c);
        Part("Pelmet top", 0, top - thick, d.Width, thick, d.Depth, d.Depth / 2, c);
        // Curtain track inside the pelmet.
        Part("Curtain track", 0, a.Bottom + 25, d.Width - 2 * thick, 16, 20, d.Depth / 2, [190, 190, 185]);
        // AC indoor unit and its display.
        Part("AC indoor body", 0, top - 400, 900, 300, 220, d.Depth + 110, [238, 237, 229]);
        Part("AC front panel", 0, top - 375, 870, 250, 8, d.Depth + 224, [248, 247, 241]);
        Part("AC outlet", 0, top - 395, 820, 28, 10, d.Depth + 228, [55, 60, 62]);
        Part("AC display", 330, top - 230, 32, 14, 3, d.Depth + 230, [73, 98, 96]);
        if (d.Curtains)
        {
            // Curtain folds on both sides, hanging from the window head
            // down to the sill.
            double opening = (d.Width - 2 * thick) * .23;
            for (int sign = -1; sign <= 1; sign += 2)
                for (int fold = 0; fold < 10; fold++)
                {
                    double x = sign * (d.Width / 2 - thick - opening + (fold + .5) * opening / 10);
                    // Odd folds sit 12 further out to stagger the fabric.
                    Part("Curtain fabric fold", x, a.Sill, opening / 10 * 1.03, a.Bottom - a.Sill, 8, d.Depth / 2 + fold % 2 * 12, [205, 194, 173]);
                }
        }
        // Nothing else may occupy the space the pelmet and AC take above the window.
        foreach (var ex in source.Objects.Where(o => !request.WindowIds.Contains(o.Id) && !WallFaceSections.BoundaryWall(o)))
        {
            var pex = WallFaceSections.Corners(ex);
            double left = pex.Min(p => p.X * n[1] - p.Y * n[0]), right = pex.Max(p => p.X * n[1] - p.Y * n[0]);
            double near = pex.Min(p => p.X * n[0] + p.Y * n[1]), surface = pex.Max(p => p.X * n[0] + p.Y * n[1]);
            // The 1 and 2 margins let parts merely touch; 232 reaches past the AC display's front
            // face.
            if (right > centre - d.Width / 2 + 1 && left < centre + d.Width / 2 - 1 &&
                surface > a.Surface + 2 && near < a.Surface + d.Depth + 232)
            {
                // Only the height from window top to pelmet top is checked.
                if (pex.Max(p => p.Z) > a.Bottom + 1 && pex.Min(p => p.Z) < top - 1)
                    throw new IOException($"Space above this window is occupied by {ex.Label}. Move it before adding the pelmet.");
            }
        }
        BuiltInWallLibrary.ValidateAddition(source, result);
        return result;
    }
}
