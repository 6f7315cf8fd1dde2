/*
 * Selects a wall face, splits it into rectangular tiles per wall object, and adds or removes a
 * textured finish layer over those tiles. Each entry point rebuilds faces from a copy of the scene
 * using OpeningGeometry.Copy, WallIdentity.Ensure and WallFaces.All. A captured WallFace is used
 * only after Resolve confirms it still matches. Positions are projected into a face frame: along =
 * X*n[1] - Y*n[0] runs across the wall, surface = X*n[0] + Y*n[1] is depth along the normal, and Z
 * is height.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;

namespace ElviTia;

public static class FaceTextureEdit
{
    /// <summary>
    /// Returns the freshly computed face, not the captured one. It throws if the face is missing,
    /// if its normal differs, or if its area serializes differently.
    /// </summary>
    public static WallFace Resolve(Scene scene, WallFace captured)
    {
        var model = OpeningGeometry.Copy(scene);
        WallIdentity.Ensure(model);
        // SingleOrDefault also throws if two faces share the key and wall code.
        var adaptive = WallFaces.All(model).SingleOrDefault(f => f.NameKey == captured.NameKey && f.WallCode == captured.WallCode) ?? throw new IOException("Wall section changed. Select its face again.");
        if (!adaptive.Normal.SequenceEqual(captured.Normal) || Json.Encode(adaptive.Area) != Json.Encode(captured.Area)) throw new IOException("Wall face bounds changed. Select it again.");
        return adaptive;
    }

    /// <summary>
    /// Returns the face behind a click. A wall already carrying a finish resolves straight to that
    /// finish's face.
    /// </summary>
    public static WallFace Pick(Scene scene, string objectId, Point3D point, Vector3D towardViewer, string preferred)
    {
        var model = OpeningGeometry.Copy(scene);
        WallIdentity.Ensure(model);
        var faces = WallFaces.All(model);
        var wall = scene.Objects.Single(o => o.Id == objectId);
        if (wall.FinishFaceKey.Length > 0) return faces.SingleOrDefault(f => f.NameKey == wall.FinishFaceKey) ?? throw new IOException("Wall finish face is unavailable.");
        // A face is kept when the click lies within 2 of its span ends and within 5 of its surface
        // depth. The face must also point toward the viewer (positive dot product with the
        // normal), so the back side of a thin wall is excluded.
        var hits = faces.Where(f => f.ObjectIds.Contains(objectId) && f.Area != null).Where(f =>
        {
            var a = f.Area!;
            var along = point.X * f.Normal[1] - point.Y * f.Normal[0];
            var surface = point.X * f.Normal[0] + point.Y * f.Normal[1];
            return along >= a.StartMm - 2 && along <= a.EndMm + 2 && Math.Abs(surface - a.SurfaceMm) < 5 && towardViewer.X * f.Normal[0] + towardViewer.Y * f.Normal[1] > 0;
        }).ToList();
        // The preferred id breaks ties; otherwise exactly one hit is required.
        var exact = hits.FirstOrDefault(f => f.Id == preferred);
        if (exact != null) return exact;
        if (hits.Count == 1) return hits[0];
        throw new IOException("Click the flat wall face inside the room, away from its edge.");
    }

    /// <summary>
    /// Clamps each member object's rectangle to the face area and drops slivers of 1 or less. It
    /// then cuts the union into grid cells along every distinct edge. Example: rectangles
    /// [0,1000]x[0,2000] and [1000,3000]x[0,1000] give cuts 0,1000,3000 and 0,1000,2000. The cell
    /// with centre (2000,1500) lies in neither rectangle, so 3 tiles result.
    /// </summary>
    public static List<Tile> Tiles(Scene scene, WallFace face)
    {
        var area = face.Area!;
        var n = face.Normal;
        var rects = scene.Objects.Where(o => face.ObjectIds.Contains(o.Id)).Select(o =>
        {
            var c = WallFaceSections.Corners(o);
            return new Tile(Math.Max(area.StartMm, c.Min(p => p.X * n[1] - p.Y * n[0])), Math.Min(area.EndMm, c.Max(p => p.X * n[1] - p.Y * n[0])),
                Math.Max(area.BottomMm, c.Min(p => p.Z)), Math.Min(area.TopMm, c.Max(p => p.Z)));
        }).Where(r => r.Right - r.Left > 1 && r.Top - r.Bottom > 1).ToArray();
        var vertical = rects.SelectMany(r => new[] { r.Left, r.Right }).Distinct().Order().ToArray();
        var horizontal = rects.SelectMany(r => new[] { r.Bottom, r.Top }).Distinct().Order().ToArray();
        var tiles = new List<Tile>();
        for (var i = 0; i < vertical.Length - 1; i++)
            for (var z = 0; z < horizontal.Length - 1; z++)
            {
                if (vertical[i + 1] - vertical[i] < 1 || horizontal[z + 1] - horizontal[z] < 1) continue;
                var cx = (vertical[i] + vertical[i + 1]) / 2;
                var cz = (horizontal[z] + horizontal[z + 1]) / 2;
                // Strict comparisons on the cell centre keep cells that lie only on an edge out of
                // the result.
                if (rects.Any(r => cx > r.Left && cx < r.Right && cz > r.Bottom && cz < r.Top)) tiles.Add(new(vertical[i], vertical[i + 1], horizontal[z], horizontal[z + 1]));
            }
        return tiles;
    }

    private static string FinishLabel(SceneObject host, WallFace face, bool restore)
    {
        // When restoring, the host label's material words are carried into the finish label;
        // otherwise no material is added.
        var material = restore ? string.Join(" ", Regex.Matches(host.Label, @"(?i)\b(?:wood|oak|walnut|timber|fabric|upholstery|metal|brass|chrome|steel)\b").Select(m => m.Value).Distinct()) : "";
        var label = "Wall finish · " + face.Id + " " + material;
        return label[..Math.Min(160, label.Length)];
    }

    /// <summary>
    /// Replaces every finish box on the face with one 1-thick box per tile, set 1 in front of the
    /// surface.
    /// </summary>
    public static Scene Create(Scene source, FaceTextureRequest r)
    {
        var face = Resolve(source, r.Face);
        var area = face.Area!;
        var model = OpeningGeometry.Copy(source);
        // Earlier finishes on this face are dropped first, so repeated calls do not stack layers.
        model.Objects.RemoveAll(o => o.FinishFaceKey == face.NameKey);
        if (!r.Remove && r.TextureId.Length == 0) throw new IOException("Choose a texture image.");
        var n = face.Normal;
        // (nx, ny) is the along-wall direction, so an along value x maps back to the point (nx*x,
        // ny*x) on the wall line.
        double nx = n[1], ny = -n[0];
        var rotation = Math.Atan2(-ny, -nx) * 180 / Math.PI;
        var number = 0;
        foreach (var tile in Tiles(source, face))
        {
            var x = (tile.Left + tile.Right) / 2;
            var offset = area.SurfaceMm + 1;
            // The host must span the tile centre and its full height within 0.1. If no object
            // does, First throws.
            var host = source.Objects.First(o => face.ObjectIds.Contains(o.Id) && WallFaceSections.Corners(o).Min(p => p.X * n[1] - p.Y * n[0]) <= x
                && WallFaceSections.Corners(o).Max(p => p.X * n[1] - p.Y * n[0]) >= x && o.Position[2] <= tile.Bottom + .1 && o.Position[2] + o.Size[2] >= tile.Top - .1);
            // FinishUv holds u, v, width and height as fractions of the face. u is measured back
            // from EndMm, so with Start 0, End 3000, the tile 0–1000 gets u = 2/3.
            model.Objects.Add(new SceneObject { Id = $"{r.Id}_{number++}", AssemblyId = r.Id, AssemblyName = "Wall finish · " + face.Id, Label = FinishLabel(host, face, r.Remove), Kind = "box", Category = "decorative_prop",
                Position = new[] { nx * x + n[0] * offset, ny * x + n[1] * offset, tile.Bottom }, Size = new[] { tile.Right - tile.Left, 1, tile.Top - tile.Bottom }, Rotation = new[] { 0, 0, rotation },
                Color = host.Color.ToArray(), TextureId = r.Remove ? "" : r.TextureId, FinishFaceKey = face.NameKey, FinishFaceId = face.Id,
                FinishNormal = n.ToArray(), FinishUv = new[] { (area.EndMm - tile.Right) / area.WidthMm, (tile.Bottom - area.BottomMm) / (area.TopMm - area.BottomMm), (tile.Right - tile.Left) / area.WidthMm, (tile.Top - tile.Bottom) / (area.TopMm - area.BottomMm) } });
        }
        model.Validate();
        return model;
    }

    // Exact replay check: every other byte/property remains unchanged.
    public static void Validate(Scene before, Scene after, FaceTextureRequest r)
    {
        // Create resolves the face against the before scene, so a changed face also fails here.
        if (Json.Encode(Create(before, r)) != Json.Encode(after)) throw new IOException("Face finish changed unrelated geometry or another wall face.");
    }

    /// <summary>
    /// Left and Right are along-wall coordinates; Bottom and Top are heights.
    /// </summary>
    public sealed record Tile(double Left, double Right, double Bottom, double Top);
}
public static class FaceAdditionBounds
{
    /// <summary>
    /// Runs WallAdditionEdit.Validate first. It then checks every object whose id is new in the
    /// after scene against the face resolved from the before scene.
    /// </summary>
    public static void Validate(Scene before, Scene after, WallFace captured)
    {
        WallAdditionEdit.Validate(before, after);
        var face = FaceTextureEdit.Resolve(before, captured);
        var area = face.Area!;
        var n = face.Normal;
        var old = before.Objects.Select(o => o.Id).ToHashSet();
        foreach (var obj in after.Objects.Where(o => !old.Contains(o.Id)))
        {
            var c = WallFaceSections.Corners(obj);
            var left = c.Min(p => p.X * n[1] - p.Y * n[0]);
            var right = c.Max(p => p.X * n[1] - p.Y * n[0]);
            var bottom = c.Min(p => p.Z);
            var top = c.Max(p => p.Z);
            // The nearest corner's depth must not sit more than 2 behind the surface, which
            // rejects objects on the opposite side.
            var surface = c.Min(p => p.X * n[0] + p.Y * n[1]);
            if (left < area.StartMm - 2 || right > area.EndMm + 2 || bottom < area.BottomMm - 2 || top > area.TopMm + 2 || surface < area.SurfaceMm - 2)
                throw new IOException("Addition falls outside selected wall face " + face.Id + " or on its opposite side. No model was applied.");
            // An object counts as overlapping an opening only when it overlaps by more than 2 on
            // both axes.
            if (area.Openings.Any(o => left < o.EndMm - 2 && right > o.StartMm + 2 && bottom < o.TopMm - 2 && top > o.BottomMm + 2))
                throw new IOException("Addition blocks an opening in selected face " + face.Id + ". No model was applied.");
        }
    }
}
