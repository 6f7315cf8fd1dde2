/*
 * Moves a selected countertop and its thin pieces from the same assembly up or down by the gap
 * between the requested and current top height. Sink, hob and tap assemblies resting on it move
 * too. The edit works on a copy of the scene, and the result is rejected if any moved part digs
 * further into an unmoved object than it did before.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;
namespace ElviTia;

/// <summary>Raises or lowers the selected kitchen platform together with the fixtures mounted on it.</summary>
public static class PlatformHeightEdit
{
    public static SceneObject[] Tops(Scene scene, string id)
    {
        var o = scene.Objects.Single(x => x.Id == id);
        if (!CountertopDesign.IsCountertop(o)) throw new IOException("Select the kitchen platform.");
        // Without an AssemblyId only the selected object is returned. Otherwise, siblings no
        // taller than 150 whose base lies within 5 of the selected base are included.
        return scene.Objects.Where(x => x.Id == id || o.AssemblyId.Length > 0 && x.AssemblyId == o.AssemblyId && x.Size[2] <= 150 && Math.Abs(x.Position[2] - o.Position[2]) < 5).ToArray();
    }
    public static double Height(Scene scene, string id) => Tops(scene, id).Max(o => o.Position[2] + o.Size[2]);

    public static Scene Create(Scene source, DrawingResizeRequest request)
    {
        var tops = Tops(source, request.FrontId);
        double before = Height(source, request.FrontId), delta = request.Height - before;
        // For example, changing a 900 top to 1450 fails, because the 550 change is over 500.
        if (!double.IsFinite(request.Height) || request.Height <= 0 || Math.Abs(delta) > 500 || Math.Abs(delta) < .001)
            throw new IOException("Enter a changed platform top height, within 500 mm of its current height.");
        var ids = tops.Select(o => o.Id).ToHashSet();
        var footprint = tops.Select(FootprintOf).ToArray();

        // Appliance components share the fixture assembly with their receiving platform.
        bool Appliance(SceneObject o) => o.AssemblyId.Length > 0 && Regex.IsMatch(o.AssemblyName, "(?i)sink|hob|cooktop|tap|faucet") && !Regex.IsMatch(o.AssemblyName, "(?i)cabinet|base|counter|wall|upper|loft");
        // A fixture assembly moves with the platform when any of its parts reaches into the band
        // from 500 below to 100 above the old top height and overlaps some top in plan.
        foreach (var group in source.Objects.Where(Appliance).GroupBy(o => o.AssemblyId))
            if (group.Select(FootprintOf).Any(p => p[4] < before + 100 && p[5] > before - 500 && footprint.Any(t => p[1] > t[0] && p[0] < t[1] && p[3] > t[2] && p[2] < t[3]))) foreach (var o in group) ids.Add(o.Id);
        var result = OpeningGeometry.Copy(source);
        // Parts with a bay key get their stamp re-encoded from the shifted position, size and
        // rotation.
        foreach (var o in result.Objects.Where(o => ids.Contains(o.Id))) { o.Position[2] += delta; if (o.KitchenBayKey.Length > 0) o.KitchenPartStamp = Json.Encode(new[] { o.Position, o.Size, o.Rotation }); }
        foreach (var o in result.Objects.Where(o => ids.Contains(o.Id)))
        {
            foreach (var other in result.Objects.Where(x => !ids.Contains(x.Id)))
            {
                var original = source.Objects.Single(x => x.Id == o.Id);
                // Existing contact is allowed, but the overlap may grow by at most 1 beyond the
                // larger of 1 and the original overlap.
                if (OverlapAmount(FootprintOf(o), FootprintOf(other)) > Math.Max(1, OverlapAmount(FootprintOf(original), FootprintOf(other))) + 1) throw new IOException("Platform would overlap " + other.DisplayLabel + ". Resize supporting cabinets first.");
            }
        }
        result.Validate();
        return result;
    }

    internal static double[] FootprintOf(SceneObject o)
    {
        var c = WallFaceSections.Corners(o);
        // Axis-aligned box of the corners, ordered as min/max X, then Y, then Z.
        return [c.Min(v => v.X), c.Max(v => v.X), c.Min(v => v.Y), c.Max(v => v.Y), c.Min(v => v.Z), c.Max(v => v.Z)];
    }

    /// <summary>
    /// Gives how far two boxes interpenetrate along their shallowest axis, and a negative value
    /// means they are apart. For example, overlaps of 10 in x, 300 in y and 20 in z give 10.
    /// </summary>
    internal static double OverlapAmount(double[] x, double[] y) => Enumerable.Range(0, 3).Min(i => Math.Min(x[2 * i + 1], y[2 * i + 1]) - Math.Max(x[2 * i], y[2 * i]));
}
