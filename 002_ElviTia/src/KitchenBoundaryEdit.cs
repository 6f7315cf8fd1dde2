/*
 * Resolves the bay behind the requested front and gathers the fronts in its row, merging
 * contiguous stacks of unkeyed fronts. It then builds a list of old-to-new width intervals for
 * that bay and for any flush neighbour. On a copy of the scene, every object targeted by a mapped
 * bay is remapped linearly into its new interval, and nearby thin side panels are shifted by the
 * raw edge delta. A final pass compares bounding boxes before and after, and rejects the edit if a
 * moved part overlaps something more than it already did.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElviTia;
/// Moves the left or right edge of a kitchen cabinet bay. A bay that
/// meets the moved edge gives up or gains the same width, and side panels
/// at the edge slide with it. Angled fittings block the resize.
public static class KitchenBoundaryEdit
{
    /// <summary>
    /// Both deltas are millimetres along the bay's width axis; a positive value moves that edge
    /// toward larger width coordinates, so a positive left delta narrows the bay.
    /// </summary>
    public static Scene Create(Scene source, LocalKitchenRequest r)
    {
        // A NaN would pass every later < and > comparison, including the width limits, so it must
        // be rejected here.
        if (!double.IsFinite(r.LeftEdgeDelta) || !double.IsFinite(r.RightEdgeDelta) ||
            Math.Abs(r.LeftEdgeDelta) > 600 || Math.Abs(r.RightEdgeDelta) > 600)
            throw new IOException("Adjust a cabinet edge by up to 600 mm per edit.");
        var b = LocalKitchenLibrary.Resolve(source, r.FrontId);
        var isBase = BaseKitchenHandles.IsBase(b.Front);
        // Every base object in the scene counts as one row; other cabinets only search the
        // resolved bay's own group.
        var run = isBase
            ? source.Objects.Where(BaseKitchenHandles.IsBase).ToArray()
            : b.Group;
        // Keyed objects collapse to one entry per bay key, while unkeyed ones stay separate by id.
        var all = run.Where(LocalKitchenLibrary.IsFront)
            .DistinctBy(o => o.KitchenBayKey.Length > 0 ? o.KitchenBayKey : o.Id)
            .Select(o => LocalKitchenLibrary.Resolve(source, o.Id))
            .ToArray();
        // Stacked raw imports in one bay resize as one front.
        var fronts = new List<LocalKitchenLibrary.Bay>();
        var seenFront = new HashSet<string>();
        foreach (var candidate in all)
        {
            if (!seenFront.Add(candidate.Front.Id)) continue;
            // Only fronts without a bay key are ever stacked; a keyed candidate gets an empty
            // stack.
            var raw = source.Objects.Single(o => o.Id == candidate.Front.Id).KitchenBayKey.Length == 0;
            var stack = all.Where(x => raw
                && source.Objects.Single(o => o.Id == x.Front.Id).KitchenBayKey.Length == 0
                && Math.Abs(ProjectAlongWidth(x.Front) - ProjectAlongWidth(candidate.Front)) < 1
                && Math.Abs(ProjectAlongNormal(x.Front) - ProjectAlongNormal(candidate.Front)) < 1
                && Math.Abs(x.Width - candidate.Width) < 1
                && Math.Abs(Math.Sin(x.Angle - candidate.Angle)) < .001)
                .OrderBy(x => x.Bottom).ToArray();
            // A stack merges only when each front starts within 10 mm of where the one below ends;
            // for example, bottoms 0 and 720 with a lower height of 715 leave a 5 mm gap and
            // merge.
            if (stack.Length > 1 && Enumerable.Range(1, stack.Length - 1)
                .All(i => Math.Abs(stack[i].Bottom - stack[i - 1].Bottom - stack[i - 1].Height) < 10))
            {
                // Deserializing yields a new object, so the merged front's height is set without
                // editing the resolved front. Its height then runs from the first bottom to the
                // top of the last, e.g. 720+715-0=1435.
                var big = JsonSerializer.Deserialize<SceneObject>(Json.Encode(candidate.Front), Json.Options)!;
                big.Position[2] = stack[0].Bottom;
                big.Size[2] = stack[^1].Bottom + stack[^1].Height - stack[0].Bottom;
                foreach (var x in stack) seenFront.Add(x.Front.Id);
                fronts.Add(candidate with { Front = big, Bottom = big.Position[2], Height = big.Size[2] });
            }
            else fronts.Add(candidate);
        }
        // The requested front may have been folded into a merged stack, so it is matched again by
        // id or, if unkeyed, by width position and width. The local projection helpers read b, so
        // from here on they use this bay's axes.
        b = fronts.First(x => x.Front.Id == b.Front.Id || (source.Objects.Single(o => o.Id == b.Front.Id)
            .KitchenBayKey.Length == 0 && Math.Abs(ProjectAlongWidth(x.Front) - ProjectAlongWidth(b.Front)) < 1
            && Math.Abs(x.Width - b.Width) < 1));
        // Only fronts within 40 mm of the same plane, with the same bottom and height (within 5
        // mm) and the same angle, can act as neighbours.
        fronts = fronts.Where(x => Math.Abs(ProjectAlongNormal(x.Front) - ProjectAlongNormal(b.Front)) <= 40
            && Math.Abs(x.Bottom - b.Bottom) < 5 && Math.Abs(x.Height - b.Height) < 5
            && Math.Abs(Math.Sin(x.Angle - b.Angle)) < .001).ToList();
        var center = ProjectAlongWidth(b.Front);
        var right = center + b.Width / 2;
        var left = center - b.Width / 2;
        // Each entry holds a bay with its old left and right edges and its new ones; the resolved
        // bay takes both deltas.
        var maps = new List<(LocalKitchenLibrary.Bay o, double l0, double r0, double l1, double r1)>
        {
            (b,left,right,left+r.LeftEdgeDelta,right+r.RightEdgeDelta)
        };
        // For one side, picks the nearest front whose centre lies more than 1 mm beyond this bay's
        // centre, then decides whether it shares the moved edge.
        void ExtendEdge(bool isRight, double delta)
        {
            if (Math.Abs(delta) < .00001) return;
            var ordered = fronts.Where(x => isRight ? ProjectAlongWidth(x.Front) > center + 1
                : ProjectAlongWidth(x.Front) < center - 1).OrderBy(x => Math.Abs(ProjectAlongWidth(x.Front) - center)).ToArray();
            // Without a neighbour, the edge may move only inside the group's outer bounds, staying
            // 2 mm clear of them.
            if (ordered.Length == 0)
            {
                var outer = KitchenAdditions.Bounds(b.Group, b.Angle * 180 / Math.PI);
                var edgeAfter = isRight ? right + delta : left + delta;
                if (edgeAfter < outer[0] + 2 || edgeAfter > outer[1] - 2)
                    throw new IOException("The outer cabinet edge stays fixed.");
                return;
            }
            var neighbour = ordered[0]; var neighbourLeft = ProjectAlongWidth(neighbour.Front) - neighbour.Width/2; var neighbourRight = ProjectAlongWidth(neighbour.Front)+neighbour.Width/2;
            // A neighbour more than 50 mm away is not attached, so it is not resized; the edge is
            // only stopped from coming within 2 mm of it.
            if (Math.Abs((isRight?neighbourLeft-right:left-neighbourRight))>50)
            {
                if (isRight ? right+delta>neighbourLeft-2 : left+delta<neighbourRight+2)
                    throw new IOException("This move would cross the next cabinet. Use a smaller step.");
                return;
            }
            // An attached neighbour moves only its facing edge by the same delta. Example: bay
            // 700–1300 with a right delta of +50 and neighbour 1300–1900 gives bay 700–1350 and
            // neighbour 1350–1900.
            maps.Add((neighbour,neighbourLeft,neighbourRight,isRight?neighbourLeft+delta:neighbourLeft, isRight?neighbourRight:neighbourRight+delta));
        }
        ExtendEdge(false, r.LeftEdgeDelta); ExtendEdge(true, r.RightEdgeDelta);
        // This is checked on every map, so a neighbour squeezed below 180 mm also blocks the edit.
        if (maps.Any(m => m.r1 - m.l1 < 180 || m.r1 - m.l1 > 1200)) throw new IOException("Keep each cabinet bay between 180 and 1200 mm wide.");
        var scene = OpeningGeometry.Copy(source); var changed=new HashSet<string>();var touched=new HashSet<string>();
        foreach(var m in maps){
        // For the neighbour in that example, scale = 550/600 ≈ 0.917.
        var ids=LocalKitchenLibrary.Targets(source,m.o,frontOnly:false,stacked:true).ToHashSet();var scale=(m.r1-m.l1)/(m.r0-m.l0);
        void ScaleObject(SceneObject o,bool metadata=false){
            // axis measures how closely the object's local x axis lines up with the bay's width
            // direction; 0 or 1 means a right-angle fit, and anything between means an angled one.
            var ya=o.Rotation[2]*Math.PI/180;var axis=Math.Abs(Math.Cos(ya)*b.Ux+Math.Sin(ya)*b.Uy);
            if (Math.Abs(o.Rotation[0]) > .001 || Math.Abs(o.Rotation[1]) > .001 || axis > .001 && axis < .999) throw new IOException("Angled fittings cannot be boundary-resized.");
            // along picks the local size index that lies on the width axis. A centre at 1000
            // within 700–1300, widened to 700–1350, maps to 700+300*1.0833 ≈ 1025.
            var along=axis > .999 ? 0 : 1;var oldCenter=ProjectAlongWidth(o);var newCenter=m.l1+(oldCenter-m.l0)*scale;
            // Parts 40 mm or thinner across the width keep their thickness and only move; the
            // bay-front snapshot is always scaled.
            o.Position[0]+=(newCenter-oldCenter)*b.Ux;o.Position[1]+=(newCenter-oldCenter)*b.Uy;if(metadata || o.Size[along] > 40) o.Size[along]*=scale;}
        // An object claimed by two maps would be scaled twice, so that case throws. A bay-front
        // snapshot is replaced by a copy of the mapped front with its nested snapshot, key and
        // stamp cleared, then scaled, and the part stamp is rebuilt from the new placement.
        foreach(var item in scene.Objects.Where(o=>ids.Contains(o.Id))){if(!changed.Add(item.Id))throw new IOException("Cabinet bays share an interior fitting. Separate it before resizing.");ScaleObject(item);if(item.KitchenBayFront!=null){item.KitchenBayFront=JsonSerializer.Deserialize<SceneObject>(Json.Encode(m.o.Front),Json.Options)!;item.KitchenBayFront.KitchenBayFront=null;item.KitchenBayFront.KitchenBayKey="";item.KitchenBayFront.KitchenPartStamp="";ScaleObject(item.KitchenBayFront,true);item.KitchenPartStamp=Json.Encode(new[]{item.Position,item.Size,item.Rotation});}}}
        // Side panels are unchanged boxes of the row that sit within depth+30 mm of the front
        // plane. They must be at most 40 mm thick across the width, at least 100 mm deep, at least
        // 60% of the bay height, and centred within 35 mm of the old edge.
        foreach(var(edge,delta) in new[]{(left,r.LeftEdgeDelta),(right,r.RightEdgeDelta)}){if(Math.Abs(delta)<.00001)continue;foreach(var old in run.Where(o=>!changed.Contains(o.Id)&&o.Kind=="box")){var bounds=KitchenAdditions.Bounds(new SingleItemSequence<SceneObject>(old),b.Angle*180/Math.PI);if(Math.Abs((old.Position[0]-b.Front.Position[0])*b.Nx+(old.Position[1]-b.Front.Position[1])*b.Ny)>b.Depth+30||bounds[1]-bounds[0]>40||bounds[3]-bounds[2]<100||old.Size[2]<b.Height*.6||Math.Abs(ProjectAlongWidth(old)-edge)>35)continue;
            // They slide by the full delta without scaling and are marked touched, so the overlap
            // pass can excuse them against back and bottom parts.
            var moved=scene.Objects.Single(o=>o.Id==old.Id);moved.Position[0]+=delta*b.Ux;moved.Position[1]+=delta*b.Uy;changed.Add(moved.Id);touched.Add(moved.Id);}}
        // Prior bounds let overlaps already present in the source scene be tolerated.
        var priorBounds = source.Objects.ToDictionary(o => o.Id, ComputeBounds);
        var newBounds = scene.Objects.ToDictionary(o => o.Id, ComputeBounds);
        foreach (var item in scene.Objects.Where(o => changed.Contains(o.Id)))
            foreach (var o in scene.Objects.Where(o => o.Id != item.Id))
            {
                var gap = OverlapDepth(newBounds[item.Id], newBounds[o.Id]);
                if (gap <= 1) continue;
                // Two moved parts of the same keyed bay may overlap each other.
                if (changed.Contains(o.Id) && item.KitchenBayKey.Length > 0 && item.KitchenBayKey == o.KitchenBayKey) continue;
                if (touched.Contains(item.Id) && maps.Any(m => m.o.Front.AssemblyId == o.AssemblyId) && Regex.IsMatch(o.Label, "(?i)back panel|base back|base bottom|bottom panel|plinth|countertop") && !Regex.IsMatch(o.Label, "(?i)drawer|basket")) continue;
                if (touched.Contains(item.Id) && IsBackPanelFor(item, o, newBounds[item.Id], newBounds[o.Id])) continue;
                // Fails only when the overlap grows more than 1 mm past max(1, prior); for
                // example, a prior overlap of 3 allows up to 4.
                if (gap > Math.Max(1, OverlapDepth(priorBounds[item.Id], priorBounds[o.Id])) + 1)
                throw new IOException("Moving " + item.Label + " would overlap " + o.Label + ". Use a smaller step.");
            }
        scene.Validate();return scene;

        // Bounds are taken in the bay's rotated frame; indices 0–1 are used as the width axis and
        // 2–3 as the depth axis.
        double[] ComputeBounds(SceneObject o) => KitchenAdditions.Bounds(new SingleItemSequence<SceneObject>(o), b.Angle * 180 / Math.PI);
        double ProjectAlongWidth(SceneObject o) => o.Position[0] * b.Ux + o.Position[1] * b.Uy;
        double ProjectAlongNormal(SceneObject o) => o.Position[0] * b.Nx + o.Position[1] * b.Ny;
        // A moved side panel meeting a base back panel is setout, not a collision.
        bool IsBackPanelFor(SceneObject side, SceneObject back, double[] sb, double[] bb)
        {
            if (!BaseKitchenHandles.IsBase(side) || !BaseKitchenHandles.IsBase(back)
                || side.Kind != "box" || back.Kind != "box") return false;
            if (!Regex.IsMatch(back.Label, "(?i)back panel|base back|^back$")
                || Regex.IsMatch(back.Label, "(?i)drawer|basket|appliance")) return false;
            // The side must be thin across the width and the back thin in depth, wider than 100 mm
            // and at least 60% of the bay height, with both centres within depth+30 mm of the
            // front plane.
            return sb[1] - sb[0] <= 40 && bb[3] - bb[2] <= 40 && bb[1] - bb[0] > 100
                && back.Size[2] >= b.Height * .6
                && Math.Abs((sb[2] + sb[3]) / 2 - ProjectAlongNormal(b.Front)) <= b.Depth + 30
                && Math.Abs((bb[2] + bb[3]) / 2 - ProjectAlongNormal(b.Front)) <= b.Depth + 30;
        }
    }
    /// Overlap depth of two boxes: the smallest overlap over the three axes.
    internal static double OverlapDepth(double[] a, double[] c) =>
        Enumerable.Range(0, 3).Min(i => Math.Min(a[2 * i + 1], c[2 * i + 1]) - Math.Max(a[2 * i], c[2 * i]));
}
