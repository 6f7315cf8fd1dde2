/*
 * Validates a drawing-side resize request and returns an edited copy of the scene. Platform-height
 * and cabinet-scope edits are handed to other editors. Shutter scope is applied here by resizing
 * the front on a copy and moving matching handles with it. The result is rejected if any moved
 * part overlaps another object more deeply than before.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElviTia;

public sealed class DrawingResizeRequest
{
    public string FrontId { get; set; } = "";
    public string Scope { get; set; } = "Shutter only";
    public string FixedEdge { get; set; } = "Left";
    public double Width { get; set; }
    public double Height { get; set; }
    public double Depth { get; set; }
    /// <summary>Cabinet only: explicitly replan adjoining cabinets for the width change.</summary>
    public bool AdjustNeighbours { get; set; }
}

/// <summary>
/// Bounded drawing-side resize. Shutter scope resizes the selected front and moves its handles with it.
/// Cabinet scope delegates to LocalKitchenResize or, with neighbour adjustment, to KitchenBoundaryEdit.
/// </summary>
public static class DrawingModelResize
{
    /// <summary>Original size as [width,depth,height]: the front itself for shutter scope, otherwise the cabinet bay.</summary>
    public static double[] Size(Scene scene, string id, string scope, bool neighbours)
    {
        SceneObject f = scene.Objects.Single(x => x.Id == id);
        // Width is the longer horizontal size and depth the shorter, whichever axis the front is
        // modelled along. The returned order is [width, depth, height].
        if (scope == "Shutter only") return new[] { Math.Max(f.Size[0], f.Size[1]), Math.Min(f.Size[0], f.Size[1]), f.Size[2] };
        var bay = LocalKitchenLibrary.Resolve(scene, id);
        if (neighbours) return new[] { bay.Width, bay.Depth, bay.Height };
        return LocalKitchenResize.Size(scene, id, false);
    }
    /// <summary>Validate a single clear edit and apply it to a copy of the scene.</summary>
    public static Scene Create(Scene source, DrawingResizeRequest r)
    {
        if (r.Scope == "Platform height") return PlatformHeightEdit.Create(source, r);
        if (r.Scope is not ("Shutter only" or "Cabinet") || r.FixedEdge is not ("Left" or "Right" or "Centre") || new[] { r.Width, r.Height, r.Depth }.Any(v => !double.IsFinite(v) || v <= 0)) throw new IOException("Choose valid scope, fixed edge and positive dimensions.");
        SceneObject o = source.Objects.SingleOrDefault(x => x.Id == r.FrontId) ?? throw new IOException("Select the shutter again.");
        if (!ElevationVisibility.IsExteriorFront(o)) throw new IOException("Choose an exterior shutter or drawer front.");
        LocalKitchenLibrary.Bay b = LocalKitchenLibrary.Resolve(source, r.FrontId); bool right = KitchenGapEdit.RightIsPositive(b);
        var size = Size(source, r.FrontId, r.Scope, r.AdjustNeighbours);
        // Each ratio is new over original, so a 600 wide front accepts 300 to 1200 in one edit.
        if (new[] { r.Width/size[0], r.Depth/size[1], r.Height/size[2] }.Any(v => v < .5 || v > 2)) throw new IOException("Change each size between 50% and 200% per edit.");
        // Overlap depth of two [min,max] boxes on all three axes (negative when separated).
        double Pen(double[] x, double[] y)=>Enumerable.Range(0,3).Min(i=>Math.Min(x[2*i+1],y[2*i+1])-Math.Max(x[2*i],y[2*i]));
        if (Math.Abs(r.Width-size[0])+Math.Abs(r.Height-size[2])+Math.Abs(r.Depth-size[1])<.001) throw new IOException("Enter a changed dimension.");
        if (r.AdjustNeighbours)
        {
            if(r.Scope!="Cabinet")throw new IOException("Neighbour adjustment applies to a cabinet bay, not an individual shutter.");
            if(Math.Abs(r.Height-size[2])>.01||Math.Abs(r.Depth-size[1])>.01)throw new IOException("Neighbour adjustment changes width only. Resize a separate cabinet to change height/depth.");
            // Example: widening by 100 with Centre gives -50 on the left edge and +50 on the
            // right. Otherwise the held edge stays and the other edge moves by the full delta,
            // with the side mapped through right.
            double delta=r.Width-size[0]; double l=0,rr=0;
            // Centre grows/shrinks both cabinet boundaries equally; other anchors hold one boundary.
            if(r.FixedEdge=="Centre"){l=-delta/2;rr=delta/2;}
            else if(r.FixedEdge=="Left"==right)rr=delta; else l=-delta;
            return KitchenBoundaryEdit.Create(source, new LocalKitchenRequest{FrontId=r.FrontId,BoundaryResize=true,LeftEdgeDelta=l,RightEdgeDelta=rr});
        }
        // right flips which physical side Left and Right refer to, so the kept edge follows the
        // cabinet's orientation.
        string anchor = r.FixedEdge == "Centre" ? "Centre / front / bottom" : r.FixedEdge == "Left" == right ? "Keep left" : "Keep right";
        if (r.Scope == "Cabinet") return LocalKitchenResize.Create(source, new LocalKitchenRequest { FrontId=r.FrontId, Resize=true, Width=r.Width, Height=r.Height, Depth=r.Depth, ResizeAnchor=anchor });
        if (Math.Abs(r.Depth-size[1])>.001) throw new IOException("Shutter thickness stays fixed. Change width or height.");
        Scene result = OpeningGeometry.Copy(source); SceneObject f=result.Objects.Single(x=>x.Id==o.Id);
        // Unit vector along the front's width in plan, turned 90° when the width lies on the
        // second size axis.
        int along = o.Size[0] >= o.Size[1] ? 0 : 1; double ang=o.Rotation[2]*Math.PI/180+(along==1?Math.PI/2:0), ux=Math.Cos(ang), uy=Math.Sin(ang);
        // Centre shift that keeps the held edge still. Going from 400 to 500 wide while holding
        // the negative end moves the centre +50, so that edge stays at centre-200.
        double fixedAlong = r.FixedEdge=="Centre" ? 0 : ((r.FixedEdge=="Left")==right ? 1 : -1) * (r.Width - size[0]) / 2;
        f.Position[0]+=fixedAlong*ux; f.Position[1]+=fixedAlong*uy; f.Size[along]=r.Width; f.Size[2]=r.Height; f.ProfileHandleRelief*=r.Height/size[2];
        var ids = new HashSet<string> { o.Id };
        // Handles are objects in the same assembly whose label mentions handle, knob or grip and
        // which lie on the original front. They must be within half its width along it, under 60
        // across it, and between its base and top height.
        foreach (var h in result.Objects.Where(x => x.AssemblyId==o.AssemblyId && Regex.IsMatch(x.Label, "(?i)handle|\\bknob\\b|grip") && Math.Abs((x.Position[0]-o.Position[0])*ux+(x.Position[1]-o.Position[1])*uy)<size[0]/2 && Math.Abs(-(x.Position[0]-o.Position[0])*uy+(x.Position[1]-o.Position[1])*ux)<60 && x.Position[2]>=o.Position[2] && x.Position[2]<=o.Position[2]+size[2]))
        {
            // Scales the handle's offset from the front's centre and adds the centre shift. A
            // handle 150 along, going from 400 to 500 while holding the negative end, moves
            // 150*0.25+50 = 87.5 and ends 187.5 from the new centre.
            double local = ((h.Position[0]-o.Position[0])*ux+(h.Position[1]-o.Position[1])*uy)*(r.Width/size[0]-1)+fixedAlong;
            h.Position[0]+=local*ux; h.Position[1]+=local*uy; h.Position[2]=o.Position[2]+(h.Position[2]-o.Position[2])*r.Height/size[2];
            int lengthAxis = Math.Abs(Math.Cos(h.Rotation[2]*Math.PI/180)*ux+Math.Sin(h.Rotation[2]*Math.PI/180)*uy)>.99 ? 0 : 1;
            // Only handle lengths within 80 of the original front width stretch with it, and
            // shorter handles keep their length.
            if(Math.Abs(h.Size[lengthAxis]-size[0])<80)h.Size[lengthAxis]*=r.Width/size[0];
            ids.Add(h.Id);
        }
        // The stamp is rewritten from the edited geometry of each changed part that belongs to a
        // kitchen bay.
        foreach (var a in result.Objects.Where(x => ids.Contains(x.Id) && x.KitchenBayKey.Length > 0)) a.KitchenPartStamp = Json.Encode(new[] { a.Position, a.Size, a.Rotation });
        double[] BoundsOf(SceneObject x) => KitchenAdditions.Bounds([x], b.Angle * 180 / Math.PI);
        foreach (var changed in result.Objects.Where(x => ids.Contains(x.Id)))
            foreach (var other in result.Objects.Where(x => !ids.Contains(x.Id)))
            {
                SceneObject beforeChanged = source.Objects.Single(x => x.Id == changed.Id);
                // Existing overlap is tolerated: the new overlap may exceed the old one (or 1, if
                // that is larger) by at most 1. Two parts that were separated may therefore now
                // overlap up to 2 deep.
                if (Pen(BoundsOf(changed), BoundsOf(other)) > Math.Max(1, Pen(BoundsOf(beforeChanged), BoundsOf(other))) + 1) throw new IOException("Resize would overlap " + other.DisplayLabel + ". Choose a smaller size or adjust the cabinet bay.");
            }
        result.Validate(); return result;
    }
}
