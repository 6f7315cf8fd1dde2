/*
 * Measures a box-built loft and changes its depth while its back edge stays fixed. Parts gathers
 * and checks the loft's assembly. Measure finds the front shutter to get the facing direction,
 * back edge and current depth. Create uses that Geometry on a scene copy to move front parts and
 * stretch full-depth panels, then rejects the result if it overlaps or encloses an object outside
 * the loft.
 */
using System.Text.RegularExpressions;

namespace ElviTia;

public static class LoftDepthEdit
{
    public sealed record Geometry(SceneObject[] Parts, double Facing, double Rear, double Depth, double Nx, double Ny);

    public static bool IsLoft(SceneObject o) => Regex.IsMatch(o.Label + " " + o.AssemblyName + " " + o.Id, "loft", RegexOptions.IgnoreCase);

    public static SceneObject[] Parts(Scene scene, string id)
    {
        var part = scene.Objects.SingleOrDefault(o => o.Id == id) ?? throw new IOException("Select the loft again.");
        if (!IsLoft(part) || part.AssemblyId.Length == 0) throw new IOException("Select a separate modeled loft assembly.");
        var parts = scene.Objects.Where(o => o.AssemblyId == part.AssemblyId).ToArray();
        // Each part must be a plain box whose first two rotation components are within 0.001,
        // because Create only moves or resizes parts along the depth direction.
        if (parts.Length < 2 || parts.Any(o => !IsLoft(o) || o.Kind != "box" || o.WallCode.Length > 0 || o.Profile.Length > 0 || o.PlanOutline.Length != 0 || Math.Abs(o.Rotation[0]) > .001 || Math.Abs(o.Rotation[1]) > .001))
            throw new IOException("Depth editing needs a separate box-built loft. Shared cabinet groups or imported models must be separated first.");
        return parts;
    }

    public static Geometry Measure(Scene scene, string id)
    {
        var parts = Parts(scene, id);
        // The front is the largest labelled panel whose thinner plan side is at most 50 mm.
        var front = parts.Where(o => Regex.IsMatch(o.Label, "shutter|door|front", RegexOptions.IgnoreCase) && Math.Min(o.Size[0], o.Size[1]) <= 50)
            .OrderByDescending(o => Math.Max(o.Size[0], o.Size[1]) * o.Size[2]).FirstOrDefault()
            ?? throw new IOException("No separate loft shutter was found; select a loft with a modeled front.");

        // A front that is thin along Size[0] is turned 90 degrees so that (nx, ny) points across
        // the panel.
        var facing = front.Rotation[2] + (front.Size[1] > front.Size[0] ? 90 : 0);
        var radians = facing * Math.PI / 180;
        var nx = -Math.Sin(radians);
        var ny = Math.Cos(radians);
        var bounds = KitchenAdditions.Bounds(parts, facing);
        var frontCenter = front.Position[0] * nx + front.Position[1] * ny;
        // If the front lies nearer the low end of the bounds, the normal points backward; turning
        // 180 degrees puts the front at the high end, leaving bounds[2] as the rear.
        if (frontCenter - bounds[2] < bounds[3] - frontCenter)
        {
            facing += 180;
            radians = facing * Math.PI / 180;
            nx = -Math.Sin(radians);
            ny = Math.Cos(radians);
            bounds = KitchenAdditions.Bounds(parts, facing);
            frontCenter = front.Position[0] * nx + front.Position[1] * ny;
        }
        var rear = bounds[2];
        // Depth runs from the rear to the inner face of the front: rear 0, front centre 309 and
        // thickness 18 give 300.
        var depth = frontCenter - Math.Min(front.Size[0], front.Size[1]) / 2 - rear;
        if (depth is < 100 or > 1000) throw new IOException("Loft depth is ambiguous. Select a single complete loft.");
        return new(parts, facing, rear, depth, nx, ny);
    }

    public static Scene Create(Scene source, LocalKitchenRequest request)
    {
        if (!double.IsFinite(request.Depth) || request.Depth < 100 || request.Depth > 900) throw new IOException("Enter loft depth between 100 and 900 mm (up to 35.43 inches).");
        var g = Measure(source, request.FrontId);
        var delta = request.Depth - g.Depth;
        var ids = g.Parts.Select(o => o.Id).ToHashSet();
        var dest = OpeningGeometry.Copy(source);

        void Adjust(SceneObject o)
        {
            var angle = o.Rotation[2] * Math.PI / 180;
            var axisDot = Math.Abs(Math.Cos(angle) * g.Nx + Math.Sin(angle) * g.Ny);
            if (axisDot is > .001 and < .999) throw new IOException("Angled loft fittings cannot be depth-edited.");
            // Picks the size component that lies along the normal: 0 when the part's own x axis is
            // parallel to it.
            var axis = axisDot > .999 ? 0 : 1;
            var b = KitchenAdditions.Bounds([o], g.Facing);
            double rearGap = b[2] - g.Rear, frontGap = b[3] - g.Rear;
            // Parts in the front 30 mm, such as shutters and handles, only move forward by delta.
            if (rearGap >= g.Depth - 30)
            {
                o.Position[0] += g.Nx * delta;
                o.Position[1] += g.Ny * delta;
                return;
            }
            // Back-to-front panels grow by delta and shift by half of it so their back stays put:
            // with delta 150, a panel 300 deep at centre 150 becomes 450 deep at centre 225.
            if (rearGap <= 30 && frontGap >= g.Depth - 30 && frontGap - rearGap > 60)
            {
                if (o.Size[axis] + delta < 30) throw new IOException("Depth would leave an invalid panel.");
                o.Size[axis] += delta;
                o.Position[0] += g.Nx * delta / 2;
                o.Position[1] += g.Ny * delta / 2;
                return;
            }
            // Parts within 30 mm of the back, such as a back panel, stay unchanged.
            if (frontGap > 30) throw new IOException("An internal part has a custom depth: " + o.Label + ". This loft needs a separate fitting adjustment first.");
        }
        foreach (var o in dest.Objects.Where(o => ids.Contains(o.Id)))
        {
            Adjust(o);
            var fitting = o.KitchenBayFront;
            if (fitting != null) Adjust(fitting);

            // A baked loft cell is independently addressable. Keep its edited
            // geometry as its new bay baseline; otherwise exterior wall placement
            // or a later recipe pass can restore the original pre-edit depth.
            if (o.KitchenBayKey.Length > 0)
                o.KitchenPartStamp = Json.Encode(new[] { o.Position, o.Size, o.Rotation });
        }
        if (delta > 0)
        {
            var addedSpace = KitchenAdditions.Bounds(dest.Objects.Where(o => ids.Contains(o.Id)), g.Facing);
            // Only the slab between the old and new front is tested, so an object standing inside
            // the new volume between the side panels is caught even though no single part overlaps
            // it.
            addedSpace[2] = g.Rear + g.Depth;
            foreach (var other in dest.Objects.Where(o => !ids.Contains(o.Id)))
            {
                var b = KitchenAdditions.Bounds([other], g.Facing);
                if (Enumerable.Range(0, 3).All(i => Math.Min(addedSpace[2 * i + 1], b[2 * i + 1]) - Math.Max(addedSpace[2 * i], b[2 * i]) > 1))
                    throw new IOException("The extra loft depth would enclose " + other.Label + ". Choose a smaller depth.");
            }
        }
        // Each edited part is tested against each outside object, whether the loft grew or shrank.
        foreach (var a in dest.Objects.Where(o => ids.Contains(o.Id)))
        {
            var ab = KitchenAdditions.Bounds([a], g.Facing);
            foreach (var b in dest.Objects.Where(o => !ids.Contains(o.Id)))
            {
                var bb = KitchenAdditions.Bounds([b], g.Facing);
                if (Enumerable.Range(0, 3).All(i => Math.Min(ab[2 * i + 1], bb[2 * i + 1]) - Math.Max(ab[2 * i], bb[2 * i]) > 1))
                    throw new IOException("New loft depth overlaps " + b.Label + ". Choose a smaller depth or move the obstruction first.");
            }
        }
        dest.Validate(); return dest;
    }
}
