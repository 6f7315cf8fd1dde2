/*
 * Chooses which scene cameras show the objects changed between two scene revisions, adding framed
 * cameras where it can. Apply takes the changed set from Changed and attaches each changed object
 * to its nearest resolved wall face through Distance. It builds one front-facing camera per face
 * that received objects and writes these cameras over the start of scene.Cameras. Objects left
 * unattached go to SelectExisting, which scores the existing cameras by framing and line of sight.
 * Camera placement and occlusion both use RayEnter, which tests a ray against an object's rotated
 * box.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Media.Media3D;

namespace ElviTia;

public static class RevisionView
{
    public static List<SceneObject> Changed(Scene previous, Scene scene)
    {
        var changes = ObjectChanges.Create(previous, scene);
        // Built objects come from the new scene, and removed ones from the previous scene, so
        // their old placement still guides camera choice. An id in both lists appears once, in its
        // new form.
        return scene.Objects.Where(o => changes.BuildIds.Contains(o.Id)).Concat(previous.Objects.Where(o => changes.RemoveIds.Contains(o.Id) && !changes.BuildIds.Contains(o.Id))).ToList();
    }

    public static int[] Apply(Scene scene, Scene? previous, string revision, IEnumerable<string>? assignedFaces = null)
    {
        // Without a previous revision every camera counts as changed.
        if (previous is null) return Enumerable.Range(0, scene.Cameras.Count).ToArray();
        var changed = Changed(previous, scene);
        if (changed.Count == 0) return [];
        List<WallFace> faces;
        // Faces are resolved from the previous revision, and each is swapped for the current face
        // with the same id when one exists. An InvalidDataException leaves the list empty, and the
        // work falls to SelectExisting.
        try { WallIdentity.Ensure(previous); WallIdentity.Ensure(scene); var current = WallFaces.All(scene); faces = WallFaces.Resolve(previous, revision, assignedFaces).Select(f => current.FirstOrDefault(n => n.Id == f.Id) ?? f).ToList(); }
        catch (InvalidDataException) { faces = []; }
        if (faces.Count == 0) return SelectExisting(scene, changed);
        var grouped = faces.ToDictionary(f => f.Id, _ => new List<SceneObject>());
        foreach (var part in changed)
        {
            // A part whose best score is infinite joins no group and is handled later with the
            // leftovers.
            var face = faces.OrderBy(f => Distance(f, part)).First();
            if (double.IsFinite(Distance(face, part))) grouped[face.Id].Add(part);
        }
        var cameras = new List<Camera>();
        foreach (var face in faces)
        {
            var parts = grouped[face.Id];
            if (parts.Count == 0) continue;
            var points = new List<Point3D>();
            // For an object the face owns, the four corners of the face's area are mapped to world
            // space (x along the wall, SurfaceMm out along the normal, z up), so the whole wall
            // section is framed. Other parts add their own box corners.
            foreach (var part in parts)
                if (face.ObjectIds.Contains(part.Id) && face.Area is { } area) foreach (var x in new[] { area.StartMm, area.EndMm }) foreach (var z in new[] { area.BottomMm, area.TopMm }) points.Add(new(face.Normal[1] * x + face.Normal[0] * area.SurfaceMm, -face.Normal[0] * x + face.Normal[1] * area.SurfaceMm, z));
                else points.AddRange(WallFaceSections.Corners(part));
            var normal = new Vector3D(face.Normal[0], face.Normal[1], 0); var right = new Vector3D(normal.Y, -normal.X, 0);
            var minRight = points.Min(p => Vector3D.DotProduct((Vector3D)p, right)); var maxRight = points.Max(p => Vector3D.DotProduct((Vector3D)p, right));
            var minNormal = points.Min(p => Vector3D.DotProduct((Vector3D)p, normal)); var maxNormal = points.Max(p => Vector3D.DotProduct((Vector3D)p, normal));
            var minZ = points.Min(p => p.Z); var maxZ = points.Max(p => p.Z);
            var center = right * ((minRight + maxRight) / 2) + normal * ((minNormal + maxNormal) / 2) + new Vector3D(0, 0, (minZ + maxZ) / 2);
            // The half-width covers the wider of the span and the height stretched to a 4:3 frame,
            // plus a 12% margin. A span of 2000 and a height of 1200 give max(1000, 800) × 1.12 =
            // 1120.
            var focus = new Point3D(center.X, center.Y, center.Z); var horizontal = Math.Max((maxRight - minRight) / 2, (maxZ - minZ) * 4 / 3.0 / 2.0) * 1.12;
            // The camera stands back far enough for 29° on each side to hold that half-width, and
            // never closer than 1200. With 1120 and a depth of 0 this gives 1120 / tan 29° ≈ 2020.
            var wallDepth = (maxNormal - minNormal) / 2; var distance = Math.Max(1200, horizontal / Math.Tan(29 * Math.PI / 180) + wallDepth);
            var ignored = parts.Select(o => o.Id).Concat(face.ObjectIds).ToHashSet();
            // A boundary wall outside the framed set that lies between focus and camera pulls the
            // camera in to 100 short of it, but no nearer than 100.
            foreach (var wall in scene.Objects.Where(o => !ignored.Contains(o.Id) && WallFaceSections.BoundaryWall(o)))
                if (RayEnter(wall, focus, normal) is { } enter && enter > 1 && enter < distance) distance = Math.Max(100, enter - 100);
            // The field of view is recomputed for the possibly shortened distance and held between
            // 35° and 100°.
            var fov = Math.Clamp(2 * Math.Atan(horizontal / Math.Max(50, distance - wallDepth)) * 180 / Math.PI, 35, 100);
            cameras.Add(new() { Name = face.Id + " — " + face.Name + " · correction", Perspective = "Front review", Position = [focus.X + normal.X * distance, focus.Y + normal.Y * distance, focus.Z], Target = [focus.X, focus.Y, focus.Z], Fov = fov });
        }
        // Cameras past the new count keep their slots.
        for (var i = 0; i < cameras.Count; i++) if (i < scene.Cameras.Count) scene.Cameras[i] = cameras[i]; else scene.Cameras.Add(cameras[i]);
        var indexes = Enumerable.Range(0, cameras.Count).ToHashSet();
        // Leftover parts are matched against every camera, including the ones just written, and
        // the set drops duplicate indexes.
        var remaining = changed.Except(grouped.Values.SelectMany(x => x)).ToArray();
        foreach (var index in SelectExisting(scene, remaining)) indexes.Add(index);
        return indexes.Order().ToArray();
    }

    /// <summary>
    /// Lower is better. The position is split into an along-wall coordinate and an offset from the
    /// surface, on the same axes as the point mapping in Apply.
    /// </summary>
    static double Distance(WallFace face, SceneObject part)
    {
        if (face.ObjectIds.Contains(part.Id)) return 0;
        if (face.Area is not { } area) return double.PositiveInfinity;
        var normal = face.Normal;
        var corners = WallFaceSections.Corners(part);
        var distance = part.Position[0] * normal[1] - part.Position[1] * normal[0];
        var surface = part.Position[0] * normal[0] + part.Position[1] * normal[1] - area.SurfaceMm;
        var depth = corners.Max(c => Math.Abs((c.X - part.Position[0]) * normal[0] + (c.Y - part.Position[1]) * normal[1]));
        var length = corners.Max(c => Math.Abs((c.X - part.Position[0]) * normal[1] - (c.Y - part.Position[1]) * normal[0]));
        // A part is rejected when it lies more than 30 past its depth behind the surface or 2000
        // past it in front, or when its extent misses the area's span.
        if (surface < -depth - 30 || surface > depth + 2000 || distance + length < area.StartMm || distance - length > area.EndMm) return double.PositiveInfinity;
        // A centre outside the span costs twice the overhang. An offset of 50 with the centre 100
        // past EndMm scores 50 + 200 = 250.
        return Math.Abs(surface) + Math.Max(0, Math.Max(area.StartMm - distance, distance - area.EndMm)) * 2;
    }

    /// <summary>
    /// Each part adds at most one camera, and a part that no camera sees adds nothing.
    /// </summary>
    public static int[] SelectExisting(Scene scene, IEnumerable<SceneObject> parts)
    {
        var indexes = new HashSet<int>();
        foreach (var part in parts)
        {
            // Position z is the object's base, so half the height is added to aim at its middle.
            var target = new Point3D(part.Position[0], part.Position[1], part.Position[2] + part.Size[2] / 2);
            var scored = new List<(int Index, double Score)>();
            for (var i = 0; i < scene.Cameras.Count; i++)
            {
                var camera = scene.Cameras[i];
                var eye = new Point3D(camera.Position[0], camera.Position[1], camera.Position[2]);
                var depth = new Vector3D(camera.Target[0] - eye.X, camera.Target[1] - eye.Y, camera.Target[2] - eye.Z);
                if (depth.Length < 1) continue;
                depth.Normalize();
                var right = Vector3D.CrossProduct(depth, new Vector3D(0, 0, 1));
                // A view straight up or down makes the cross product vanish, so world X is used
                // instead.
                if (right.Length < .001) right = new Vector3D(1, 0, 0); else right.Normalize();
                var up = Vector3D.CrossProduct(right, depth);
                var delta = target - eye;
                var distance = Vector3D.DotProduct(delta, depth);
                if (distance <= 1) continue;
                // Fov is the full horizontal angle in degrees, so fov·π/360 is half of it in
                // radians. The 0.75 factor gives a 4:3 vertical limit.
                var halfWidth = distance * Math.Tan(camera.Fov * Math.PI / 360);
                var horizontal = Math.Abs(Vector3D.DotProduct(delta, right)) / halfWidth;
                var verticalOffset = Math.Abs(Vector3D.DotProduct(delta, up)) / (halfWidth * .75);
                if (horizontal > 1 || verticalOffset > 1) continue;
                var ray = delta;
                ray.Normalize();
                // Hits within 30 of the target do not count, so walls touching the part do not
                // block it.
                var occluded = scene.Objects.Where(o => o.Id != part.Id && WallFaceSections.BoundaryWall(o)).Any(o => RayEnter(o, eye, ray) is { } hit && hit >= 0 && hit < delta.Length - 30);
                // The score is the squared offset from the frame centre plus a small range term.
                // Front review cameras get 0.2 off, and ties go to the lower index.
                if (!occluded) scored.Add((i, horizontal * horizontal + verticalOffset * verticalOffset + delta.Length / 100000 + (camera.Perspective == "Front review" ? -.2 : 0)));
            }
            if (scored.Count > 0) indexes.Add(scored.OrderBy(x => x.Score).ThenBy(x => x.Index).First().Index);
        }
        return indexes.Order().ToArray();
    }

    internal static double? RayEnter(SceneObject o, Point3D origin, Vector3D direction)
    {
        var point = new[] { origin.X - o.Position[0], origin.Y - o.Position[1], origin.Z - o.Position[2] };
        var ray = new[] { direction.X, direction.Y, direction.Z };
        // Rotations are undone z, then y, then x with negated angles. This is the reverse of the
        // X, Y, Z order used by RhinoRunner, so the slab test runs in the box's own frame.
        for (var axis = 2; axis >= 0; axis--)
        {
            var radians = -o.Rotation[axis] * Math.PI / 180; var cos = Math.Cos(radians); var sin = Math.Sin(radians);
            var first = (axis + 1) % 3; var second = (axis + 2) % 3;
            var x = point[first] * cos - point[second] * sin; var y = point[first] * sin + point[second] * cos;
            point[first] = x; point[second] = y;
            x = ray[first] * cos - ray[second] * sin; y = ray[first] * sin + ray[second] * cos;
            ray[first] = x; ray[second] = y;
        }
        double near = 0, far = double.PositiveInfinity;
        for (var axis = 0; axis < 3; axis++)
        {
            // The box is centred on x and y but spans 0 to its height on z.
            var minimum = axis == 2 ? 0 : -o.Size[axis] / 2;
            var maximum = axis == 2 ? o.Size[axis] : o.Size[axis] / 2;
            // A ray parallel to a slab misses unless the origin already lies between its planes.
            if (Math.Abs(ray[axis]) < 1e-10) { if (point[axis] < minimum || point[axis] > maximum) return null; continue; }
            var low = (minimum - point[axis]) / ray[axis]; var high = (maximum - point[axis]) / ray[axis];
            near = Math.Max(near, Math.Min(low, high)); far = Math.Min(far, Math.Max(low, high)); if (near > far) return null;
        }
        // near starts at 0, so an origin inside the box returns 0. A box wholly behind returns
        // null.
        return far < 0 ? null : near;
    }
}
