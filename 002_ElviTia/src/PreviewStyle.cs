/*
 * Builds the WPF 3D preview scene for a triangle mesh: a view-linked key light with ambient and
 * fill lights, two-sided shaded materials, optional colour groups per triangle, and a dark tube
 * overlay along sharp or open edges. ColorParts and Edges turn a flat triangle list into frozen
 * meshes and check a cancellation token as they go. AddGeometry draws a PreviewMesh's colour
 * parts, or its single geometry when it has none, plus its edge mesh. World combines the lighting
 * and the geometry in one group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ElviTia;

public static class PreviewStyle
{
    /// <summary>
    /// Returns a key light direction that mostly follows the view but leans to the view's right and
    /// downward. Forward is normalised and crossed with +Z to get right; e.g. forward (0,1,0) gives
    /// right (1,0,0) and a result of (0.6,1,-0.8), which is not normalised.
    /// </summary>
    public static Vector3D KeyDirection(Vector3D forward)
    {
        // A zero-length look direction would turn into NaN when normalised, so +Y is used instead.
        if (forward.Length < 1e-9)
            forward = new Vector3D(0, 1, 0);
        forward.Normalize();
        var right = Vector3D.CrossProduct(forward, new Vector3D(0, 0, 1));
        // Looking straight up or down makes forward parallel to +Z, so the cross product vanishes
        // and +X is used as right.
        if (right.Length < 1e-9)
            right = new Vector3D(1, 0, 0);
        else
            right.Normalize();
        return forward + right * 0.6 - new Vector3D(0, 0, 0.8);
    }

    /// <summary>
    /// Sets the key light's colour, so the key light passed in must not be frozen. Then adds the
    /// ambient light, the key light and a fixed fill light that shines upward.
    /// </summary>
    public static void AddLighting(Model3DGroup world, DirectionalLight key)
    {
        key.Color = Color.FromRgb(210, 210, 210);
        world.Children.Add(new AmbientLight(Color.FromRgb(115, 115, 115)));
        world.Children.Add(key);
        world.Children.Add(new DirectionalLight(Color.FromRgb(170, 168, 164), new Vector3D(0.35, -0.25, 1)));
    }

    private static void AddGeometry(Model3DGroup world, MeshGeometry3D geometry, Color colour)
    {
        // Diffuse colour plus a faint specular highlight of power 28. The same material is used
        // for back faces, so triangles show from either side whatever their winding.
        var material = new MaterialGroup();
        material.Children.Add(new DiffuseMaterial(new SolidColorBrush(colour)));
        material.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(35, 35, 35)), 28));
        material.Freeze();
        var model = new GeometryModel3D(geometry, material) { BackMaterial = material };
        model.Freeze();
        world.Children.Add(model);
    }

    public static void AddGeometry(Model3DGroup world, PreviewMesh mesh, bool colours = true,
        bool edges = true)
    {
        // Colour parts are used only when they are requested and present. Otherwise the whole mesh
        // is drawn in the neutral grey that ColorParts also gives to uncoloured triangles.
        if (colours && mesh.Colors.Count > 0)
            foreach (var colour in mesh.Colors)
                AddGeometry(world, colour.Geometry, colour.Colour);
        else
            AddGeometry(world, mesh.Geometry, Color.FromRgb(191, 196, 202));
        // Edges returns null above 300,000 positions, so mesh.Edges may be null, and then no
        // outline is drawn.
        if (edges && mesh.Edges is not null)
            AddGeometry(world, mesh.Edges, Color.FromRgb(24, 29, 34));
    }

    public static Model3DGroup World(PreviewMesh mesh, PerspectiveCamera camera)
    {
        var world = new Model3DGroup();
        // The key light's direction comes from the camera's look direction at the time of this
        // call.
        AddLighting(world, new DirectionalLight(Colors.White, KeyDirection(camera.LookDirection)));
        AddGeometry(world, mesh);
        return world;
    }

    /// <summary>
    /// colors holds one code per triangle, so points must hold three positions for each code.
    /// </summary>
    public static List<(MeshGeometry3D Geometry, Color Colour)> ColorParts(
        Point3DCollection points, ushort[] colors, CancellationToken token)
    {
        // If no code has bit 15 set, an empty list comes back, and AddGeometry then falls back to
        // the plain mesh.
        if (!colors.Any(c => (c & 0x8000) != 0))
            return new List<(MeshGeometry3D, Color)>();
        var parts = new Dictionary<int, Point3DCollection>();
        for (int i = 0; i < colors.Length; i++)
        {
            if (i % 1024 == 0)
                token.ThrowIfCancellationRequested();
            int code = colors[i];
            // A code without bit 15 goes to group -1. Otherwise bits 12-14, 7-9 and 2-4 form a
            // 9-bit index; e.g. 0xF010 gives 7, 0 and 4, which makes index 452.
            int index = (code & 0x8000) == 0
                ? -1
                : ((code >> 12 & 7) << 6) | ((code >> 7 & 7) << 3) | (code >> 2 & 7);
            if (!parts.TryGetValue(index, out var group))
                parts[index] = group = new Point3DCollection();
            group.Add(points[i * 3]);
            group.Add(points[i * 3 + 1]);
            group.Add(points[i * 3 + 2]);
        }
        return parts.Select(pair =>
        {
            var geometry = new MeshGeometry3D { Positions = pair.Value };
            geometry.Freeze();
            int index = pair.Key;
            // Each three-bit channel is scaled from 0-7 to 0-255 with integer division, so index
            // 452 gives (255, 0, 145).
            var colour = index < 0
                ? Color.FromRgb(191, 196, 202)
                : Color.FromRgb((byte)(((index >> 6) & 7) * 255 / 7), (byte)(((index >> 3) & 7) * 255 / 7),
                    (byte)((index & 7) * 255 / 7));
            return (geometry, colour);
        }).ToList();
    }

    /// <summary>
    /// Builds a thin tube mesh over open edges, which belong to one triangle only, and over sharp
    /// edges, where the normals of the meeting triangles differ.
    /// </summary>
    public static MeshGeometry3D? Edges(Point3DCollection points, CancellationToken token)
    {
        if (points.Count > 300_000)
            return null;
        // The key is the pair of endpoints, rounded by QuantizePoint and put in order, so
        // neighbouring triangles match on a shared edge whichever way it runs. The value keeps the
        // first triangle's endpoints and normal.
        var edges = new Dictionary<((long, long, long) A, (long, long, long) B),
            (Point3D Point, Point3D Point2, Vector3D Normal, bool Sharp, int Count)>();
        for (int i = 0; i < points.Count; i += 3)
        {
            if (i % 3072 == 0)
                token.ThrowIfCancellationRequested();
            var normal = Vector3D.CrossProduct(points[i + 1] - points[i], points[i + 2] - points[i]);
            // A degenerate triangle has no normal and adds no edges.
            if (normal.Length < 1e-12)
                continue;
            normal.Normalize();
            for (int j = 0; j < 3; j++)
            {
                var a = points[i + j];
                var b = points[i + (j + 1) % 3];
                var ai = QuantizePoint(a);
                var bi = QuantizePoint(b);
                var key = ai.CompareTo(bi) < 0 ? (ai, bi) : (bi, ai);
                // An edge becomes sharp when a later triangle's normal has a dot product below
                // 0.85 with the first triangle's normal, about 32 degrees apart. Later triangles
                // are not compared with each other.
                if (edges.TryGetValue(key, out var edge))
                    edges[key] = (edge.Point, edge.Point2,
                        edge.Normal, edge.Sharp || Vector3D.DotProduct(edge.Normal, normal) < 0.85,
                        edge.Count + 1);
                else
                    edges[key] = (a, b, normal, false, 1);
            }
        }

        var output = new Point3DCollection();
        void Quad(Point3D a, Point3D b, Point3D c, Point3D d)
        {
            output.Add(a); output.Add(b); output.Add(c);
            output.Add(a); output.Add(c); output.Add(d);
        }
        // Keep a cap so large tessellations cannot create unbounded CPU/GPU work.
        int count = 0;
        // Which edges survive the 50,000 cap depends on the dictionary's enumeration order.
        foreach (var edge in edges.Values.Where(e => e.Sharp || e.Count == 1))
        {
            if (++count > 50_000)
                break;
            if (count % 1024 == 0)
                token.ThrowIfCancellationRequested();
            var direction = edge.Point2 - edge.Point;
            if (direction.Length < 1e-9)
                continue;
            direction.Normalize();
            // The helper axis is +Z unless the edge is nearly vertical, where +Y keeps the cross
            // product from going near zero.
            var sideways = Vector3D.CrossProduct(direction,
                Math.Abs(direction.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(0, 1, 0));
            sideways.Normalize();
            // sideways and depth are perpendicular to the edge and to each other, both 0.0005 mesh
            // units long, so the four quads form a square tube of 24 positions per edge.
            sideways *= 0.0005;
            var depth = Vector3D.CrossProduct(direction, sideways);
            var p = edge.Point;
            var q = edge.Point2;
            Quad(p + sideways, q + sideways, q + depth, p + depth);
            Quad(p + depth, q + depth, q - sideways, p - sideways);
            Quad(p - sideways, q - sideways, q - depth, p - depth);
            Quad(p - depth, q - depth, q + sideways, p + sideways);
        }
        var geometry = new MeshGeometry3D { Positions = output };
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Rounds each coordinate to a grid of 1e-7 units, so tiny float differences between shared
    /// vertices still give equal keys; e.g. 0.12345678 becomes 1234568.
    /// </summary>
    internal static (long X, long Y, long Z) QuantizePoint(Point3D p) =>
        ((long)Math.Round(p.X * 1e7), (long)Math.Round(p.Y * 1e7), (long)Math.Round(p.Z * 1e7));
}
