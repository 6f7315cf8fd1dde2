/*
 * Adds one to three equal base cabinets in the free run beside a selected base cabinet front.
 * Create resolves the selected bay and measures the carcass panels of its group and the
 * neighbouring fronts in the same row to find the clear span. It splits that span evenly, adds
 * partitions and shutter fronts to a copy of the scene, and lets LocalKitchenLibrary.Create build
 * a cabinet behind each front. Every position is projected onto the bay's run direction (Ux, Uy)
 * and normal (Nx, Ny). Before validation, each added part except handles is tested against the
 * original objects, and any overlap aborts the edit.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ElviTia;

public static class KitchenGapEdit
{
    /// <summary>
    /// Sign of the 2D cross product U × N, where zero counts as positive. Create compares it with
    /// the requested side to decide whether the gap lies toward larger or smaller along-run values.
    /// </summary>
    public static bool RightIsPositive(LocalKitchenLibrary.Bay b) =>
        b.Ny * b.Ux - b.Nx * b.Uy >= 0;

    public static Scene Create(Scene source, LocalKitchenRequest r)
    {
        if (r.GapCount is < 1 or > 3 || r.Design is not ("Bottle pull-out" or "Solid hinged shutter" or "3 drawers" or "Rolling shutter"))
            throw new IOException("Choose one to three cabinets or bottle pull-outs.");
        var CurrentBay = LocalKitchenLibrary.Resolve(source, r.FrontId);
        if (!BaseKitchenHandles.IsBase(CurrentBay.Front)) throw new IOException("Select a base cabinet next to the gap.");
        // grow is true when the gap lies on the side of increasing along-run coordinates, so the
        // span runs from the selected front to the carcass end.
        bool grow = r.GapRight == RightIsPositive(CurrentBay);
        // Only loose carcass panels (empty bay key) bound the gap. Drawer, basket and runner parts
        // are excluded, so the span comes from the cabinet box itself.
        var bg = CurrentBay.Group.Where(o => o.KitchenBayKey.Length == 0 &&
            Regex.IsMatch(o.Label, "(?i)bottom|back|side|carcass") &&
            !Regex.IsMatch(o.Label, "(?i)drawer|basket|runner")).ToArray();
        if (bg.Length == 0) throw new IOException("No existing cabinet carcass bounds found for this gap.");
        double[] cb = KitchenAdditions.Bounds(bg, CurrentBay.Angle * 180 / Math.PI);
        double fu = (AlongRun(CurrentBay.Front));
        // The span starts 2 mm clear of the selected front's edge and stops 20 mm inside the
        // carcass bounds. For example, growing with front centre 300, width 600 and cb[1] 1520
        // gives 602 to 1500.
        double start = grow ? fu + CurrentBay.Width / 2 + 2 : cb[0] + 20;
        double end = grow ? cb[1] - 20 : fu - CurrentBay.Width / 2 - 2;
        // Fronts are deduplicated per bay key, so a bay with several front parts is measured once.
        // A neighbour counts only when it lies in the same plane within 20 mm, is parallel and
        // overlaps vertically. The selected bay itself drops out through the 1 mm tolerance below.
        foreach (var w in source.Objects.Where(o => BaseKitchenHandles.IsBase(o) && LocalKitchenLibrary.IsFront(o))
                     .DistinctBy(o => o.KitchenBayKey.Length > 0 ? o.KitchenBayKey : o.Id))
        {
            var n = LocalKitchenLibrary.Resolve(source, w.Id);
            if (Math.Abs(AlongNormal(n.Front) - AlongNormal(CurrentBay.Front)) > 20 || Math.Abs(Math.Sin(n.Angle - CurrentBay.Angle)) > .001 ||
                n.Bottom >= CurrentBay.Bottom + CurrentBay.Height || n.Bottom + n.Height <= CurrentBay.Bottom) continue;
            double f = AlongRun(n.Front);
            // The span is shrunk to stop 2 mm before the nearest neighbour's edge on the gap side.
            if (grow && f > fu + 1) end = Math.Min(end, f - n.Width / 2 - 2);
            if (!grow && f < fu - 1) start = Math.Max(start, f + n.Width / 2 + 2);
        }
        // For example, a span of 602 to 1800 with two cabinets gives 599 mm each, which passes
        // even for a bottle pull-out (limit 604).
        double gap = (end - start) / r.GapCount;
        if (gap < 184 || gap > 1204 || (r.Design == "Bottle pull-out" && gap > 604))
            throw new IOException($"Available gap: {Math.Max(0, end - start):0.00} mm. Each cabinet needs 184–1204 mm (bottle pull-out up to 604 mm). Resize the neighbouring bay or change the count.");
        var fresh = OpeningGeometry.Copy(source);
        // Ids are recorded before anything is added, so the obstruction check tests only new
        // objects against the originals.
        var oldIds = source.Objects.Select(o => o.Id).ToHashSet();
        // Partitions go only between cabinets, so there are GapCount − 1 of them, one at each
        // split point, and x is their offset from the selected front's centre along the run. They
        // are 18 mm thick, set back half their depth plus 18 mm along the normal, and stand on an
        // 18 mm bottom.
        for (int i = 1; i < r.GapCount; i++)
        {
            double x = start + i * gap - fu, zt = Math.Min(CurrentBay.Depth, 560) - 20;
            fresh.Objects.Add(new()
            {
                Id = $"{r.Id}_divider_{i}", Label = "Gap cabinet side partition",
                AssemblyId = CurrentBay.Front.AssemblyId, AssemblyName = CurrentBay.Front.AssemblyName, Category = "furniture",
                Position = [
                    CurrentBay.Front.Position[0] + x * CurrentBay.Ux + ((zt / 2) + 18) * CurrentBay.Nx,
                    CurrentBay.Front.Position[1] + x * CurrentBay.Uy + ((zt / 2) + 18) * CurrentBay.Ny,
                    CurrentBay.Bottom + 18],
                Size = [18, zt, CurrentBay.Height - 18],
                Rotation = [0, 0, CurrentBay.Angle * 180 / Math.PI],
                Color = CurrentBay.Front.Color.ToArray()
            });
        }
        for (int i = 0; i < r.GapCount; i++)
        {
            // The id suffix is a hash of the request id and index, so repeating the same request
            // yields the same ids.
            string s = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{r.Id}_{i}"))).Substring(0, 12).ToLowerInvariant();
            // x is the centre of slot i. The front width of gap − 4 leaves 2 mm on each side.
            double x = start + (i + .5) * gap - fu;
            var front = new SceneObject
            {
                Id = "gap_front_" + s, Label = "Kitchen base gap shutter",
                AssemblyId = CurrentBay.Front.AssemblyId, AssemblyName = CurrentBay.Front.AssemblyName, Category = "furniture",
                Position = [CurrentBay.Front.Position[0] + x * CurrentBay.Ux, CurrentBay.Front.Position[1] + x * CurrentBay.Uy, CurrentBay.Bottom],
                Size = [gap - 4, 18, CurrentBay.Height],
                Rotation = [0, 0, CurrentBay.Angle * 180 / Math.PI],
                Color = CurrentBay.Front.Color.ToArray()
            };
            fresh.Objects.Add(front);
            // Create returns a new scene, so fresh is reassigned and the next front is added to
            // it. Depth is capped at 560 mm, and the handle falls back to Bar handle when the
            // scene has none.
            fresh = LocalKitchenLibrary.Create(fresh, new LocalKitchenRequest
            {
                FrontId = front.Id, Id = "kitchen_local_" + s, Design = r.Design,
                Depth = Math.Min(CurrentBay.Depth, 560), Handle = source.BaseKitchenHandle.Length > 0 ? source.BaseKitchenHandle : "Bar handle"
            });
        }
        // An overlap must exceed 1 mm on all three axes of the bay-aligned bounds to count, so
        // touching faces are allowed.
        var old = source.Objects.Select(o => (Object: o, Bounds: GetBounds(o))).ToArray();
        foreach (var added in fresh.Objects.Where(o => !oldIds.Contains(o.Id) && !o.Label.StartsWith("Base cabinet handle")))
        {
            var bounds = GetBounds(added);
            foreach (var item in old)
                if (Enumerable.Range(0, 3).All(axis =>
                        Math.Min(bounds[axis * 2 + 1], item.Bounds[axis * 2 + 1]) -
                        Math.Max(bounds[axis * 2], item.Bounds[axis * 2]) > 1))
                    throw new IOException("The gap is obstructed by " + item.Object.Label + ". Choose a clear gap.");
        }
        fresh.Validate();
        return fresh;
        double AlongRun(SceneObject o) => o.Position[0] * CurrentBay.Ux + o.Position[1] * CurrentBay.Uy;
        double AlongNormal(SceneObject o) => o.Position[0] * CurrentBay.Nx + o.Position[1] * CurrentBay.Ny;
        double[] GetBounds(SceneObject o) => KitchenAdditions.Bounds(new[] { o }, CurrentBay.Angle * 180 / Math.PI);
    }
}
