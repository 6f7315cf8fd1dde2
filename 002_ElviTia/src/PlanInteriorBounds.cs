/*
 * Finds the clear interior rectangle around a set of furniture boxes by snapping each side to the
 * inner face of the outermost boundary wall on that side. Walls are first converted into the
 * furniture's drawing coordinates by subtracting the origin and dividing by factor.
 */
using System.Windows.Media.Media3D;
namespace ElviTia;
/// <summary>Interior clear dimensions stop at wall drywall/plaster surfaces.</summary>
public static class PlanInteriorBounds
{
    public static DimensionBounds Resolve(Scene scene, double x0, double y0, double factor, DimensionBounds[] furniture)
    {
        // Keeps only walls where sin(rotation · π/90) is near zero, which means rotations that are
        // multiples of 90 when measured in degrees.
        var walls = scene.Objects.Where(WallFaceSections.BoundaryWall)
            .Where(o => Math.Abs(Math.Sin(o.Rotation[2] * Math.PI / 90)) < .001)
            .Select(o => { var c = WallFaceSections.Corners(o); return new DimensionBounds((c.Min(v => v.X) - x0) / factor, (c.Max(v => v.X) - x0) / factor, (c.Min(v => v.Y) - y0) / factor, (c.Max(v => v.Y) - y0) / factor); })
            .ToArray();
        // A length-to-width ratio over 2:1 decides a wall's orientation, and near-square walls
        // fall into neither list.
        var vertical = walls.Where(b => b.Top - b.Bottom > (b.Right - b.Left) * 2).ToArray();
        var horizontal = walls.Where(b => b.Right - b.Left > (b.Top - b.Bottom) * 2).ToArray();

        // furniture must not be empty, because Min and Max throw on an empty sequence.
        double left = furniture.Min(b => b.Left), right = furniture.Max(b => b.Right);
        double bottom = furniture.Min(b => b.Bottom), top = furniture.Max(b => b.Top);
        double cx = (left + right) / 2, cy = (bottom + top) / 2;
        // Among the walls whose centre lies left of the furniture centre, the one with the
        // smallest Left wins, so the outermost wall beats inner ones. Its Right face becomes the
        // interior edge.
        var west = vertical.Where(b => (b.Left + b.Right) / 2 < cx).OrderBy(b => b.Left).FirstOrDefault();
        var east = vertical.Where(b => (b.Left + b.Right) / 2 > cx).OrderByDescending(b => b.Right).FirstOrDefault();
        var south = horizontal.Where(b => (b.Bottom + b.Top) / 2 < cy).OrderBy(b => b.Bottom).FirstOrDefault();
        var north = horizontal.Where(b => (b.Bottom + b.Top) / 2 > cy).OrderByDescending(b => b.Top).FirstOrDefault();
        if (west != null) left = west.Right;
        if (east != null) right = east.Left;
        if (south != null) bottom = south.Top;
        if (north != null) top = north.Bottom;
        // If the snapped edges cross or meet, the plain furniture extents are returned instead.
        return right > left && top > bottom
            ? new DimensionBounds(left, right, bottom, top)
            : new DimensionBounds(furniture.Min(b => b.Left), furniture.Max(b => b.Right), furniture.Min(b => b.Bottom), furniture.Max(b => b.Top));
    }
}
