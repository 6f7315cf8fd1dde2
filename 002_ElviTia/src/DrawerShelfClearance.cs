using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;

namespace ElviTia;

/// <summary>Cuts shelves of the same assembly out of a drawer bay's opening.</summary>
public static class DrawerShelfClearance
{
    /// <summary>
    /// Both alternatives are needed because "shelves" does not contain "shelf". The match is
    /// case-insensitive on either label or id.
    /// </summary>
    public static bool IsShelf(SceneObject o) =>
        Regex.IsMatch($"{o.Label} {o.Id}", "(?i)shelf|shelves");
    public static void Apply(Scene scene, LocalKitchenLibrary.Bay b)
    {
        // The snapshot is required because the loop removes and adds scene objects.
        foreach (var o in scene.Objects.Where(o =>
                     o.AssemblyId == b.Front.AssemblyId &&
                     IsShelf(o)).ToArray())
        {
            // Shelf pieces can be part of one continuous outline.
            // Clearing a drawer opening must remove only the overlapped
            // projection and keep the remaining sections.
            if (o.Kind != "box" || o.PlanOutline.Length != 0 ||
                o.KitchenBayKey.Length > 0 ||
                Math.Abs(o.Rotation[0]) + Math.Abs(o.Rotation[1]) > .001 ||
                o.Size[2] > 60 || o.Position[2] <= b.Bottom + 1 ||
                o.Position[2] + o.Size[2] >= b.Bottom + b.Height - 1 ||
                Regex.IsMatch(o.Label,
                    "(?i)support|structural|fixed|bottom|plinth|counter|appliance|sink|hob"))
                continue;
            // The shelf rotation is converted from degrees to radians, relative to the bay. At 90°
            // on a bay at 0, sin(π) is 0, so it passes. At 45°, sin(π/2) is 1, so it is skipped.
            double angular = o.Rotation[2] * Math.PI / 180 - b.Angle;
            // The retained rectangles are axis-aligned with the bay, so
            // only quarter-turn rotations relative to the bay are handled.
            if (Math.Abs(Math.Sin(2 * angular)) > .000001)
                continue;
            var corners = WallFaceSections.Corners(o);
            // U runs along the bay width and V runs along its depth, both measured from the
            // front's position.
            double minU = corners.Min(p =>
                (p.X - b.Front.Position[0]) * b.Ux +
                (p.Y - b.Front.Position[1]) * b.Uy);
            double maxU = corners.Max(p =>
                (p.X - b.Front.Position[0]) * b.Ux +
                (p.Y - b.Front.Position[1]) * b.Uy);
            double minV = corners.Min(p =>
                (p.X - b.Front.Position[0]) * b.Nx +
                (p.Y - b.Front.Position[1]) * b.Ny);
            double maxV = corners.Max(p =>
                (p.X - b.Front.Position[0]) * b.Nx +
                (p.Y - b.Front.Position[1]) * b.Ny);
            // Clamping to the opening gives, for a shelf at U -400..400 in a 600 bay, a cleared
            // span of -300..300.
            double leftU = Math.Max(minU, -b.Width / 2);
            double rightU = Math.Min(maxU, b.Width / 2);
            double frontV = Math.Max(minV, 0),
                // Clear no further than 30 beyond the bay depth.
                backV = Math.Min(maxV, b.Depth + 30);
            if (rightU - leftU <= .001 || backV - frontV <= .001)
                continue;
            var remaining = new System.Collections.Generic.List<
                (double L, double R, double From, double To)>();
            // Retain side extension outside the opening and the rear of
            // the shelf. Exclude only the overlap above the open drawer.
            void Keep(double l, double r, double from, double to)
            {
                if (r - l > .001 && to - from > .001)
                    remaining.Add((l, r, from, to));
            }
            // The side strips take the full shelf depth and the middle strips take only the
            // cleared width, so the pieces never overlap. If the shelf lies wholly inside the
            // opening, it yields no pieces and is simply removed.
            Keep(minU, leftU, minV, maxV);
            Keep(rightU, maxU, minV, maxV);
            Keep(leftU, rightU, minV, frontV);
            Keep(leftU, rightU, backV, maxV);
            // Removing the shelf first lets piece 0 reuse its Id without tripping the duplicate
            // check.
            scene.Objects.Remove(o);
            for (int r = 0; r < remaining.Count; r++)
            {
                var s = remaining[r];
                // A JSON round-trip gives each piece its own copy of the shelf's properties,
                // rotation included.
                var part = JsonSerializer.Deserialize<SceneObject>(
                    Json.Encode(o), Json.Options)!;
                part.Id = r == 0 ? o.Id : ModelPlacement.FreeId(scene, o.Id + "_retained");
                if (scene.Objects.Any(v => v.Id == part.Id))
                    throw new System.IO.IOException(
                        "A retained shelf ID already exists. Reopen this " +
                        "cabinet before editing.");
                double cu = (s.L + s.R) / 2, cv = (s.From + s.To) / 2;
                part.Position = [
                    b.Front.Position[0] + cu * b.Ux + cv * b.Nx,
                    b.Front.Position[1] + cu * b.Uy + cv * b.Ny,
                    o.Position[2]];
                // At a quarter turn the shelf's local width lies along the bay depth, so the width
                // and depth are swapped.
                bool horizontal = Math.Abs(Math.Cos(angular)) > .5;
                part.Size = [
                    horizontal ? s.R - s.L : s.To - s.From,
                    horizontal ? s.To - s.From : s.R - s.L,
                    o.Size[2]];
                scene.Objects.Add(part);
            }
        }
    }
}
