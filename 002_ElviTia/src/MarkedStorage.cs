/*
 * Checks a user-marked rectangular volume on one wall face and fills it with generated cabinet
 * boxes. Check first trims the request through FitBelowCeiling, which changes the request in
 * place, and then enforces the size, design, opening and overlap rules. Create builds the boxes in
 * a copy of the scene and re-checks the result through Validate, while Instruction turns the same
 * checked request into prompt text for the custom design. All geometry uses the wall-face
 * coordinates from Bounds: u along the wall, z for height and n for depth along the wall normal.
 */
using System.Windows;
using System.Text.RegularExpressions;
namespace ElviTia;
public static class MarkedStorage
{
    /// <summary>
    /// The last entry counts as the custom design wherever Designs[^1] is used, so keep it last.
    /// Check rejects any design string not in this list.
    /// </summary>
    public static readonly string[] Designs={"Upper cabinet","Loft","Upper cabinet + loft","Glass crockery unit","Open shelves","Custom · AI instructions"};
    /// <summary>
    /// The face is looked up again on every call from a fresh copy of the scene. If the stored id
    /// no longer matches, the user is asked to mark the area again.
    /// </summary>
    public static WallFace Face(Scene source,MarkedStorageRequest r)
        => WallFaces.All(OpeningGeometry.Copy(source)).SingleOrDefault(f=>f.Id==r.FaceId) ?? throw new System.IO.IOException("The marked wall changed. Mark the area again.");
    public static double[] Bounds(SceneObject o,WallFace face)
    {
        // Returns [uMin, uMax, zMin, zMax, nMin, nMax] over the object's corners. With normal
        // (0,1), u is x and n is y.
        var c=WallFaceSections.Corners(o);var n=face.Normal;
        return [c.Min(p=>p.X*n[1]-p.Y*n[0]),c.Max(p=>p.X*n[1]-p.Y*n[0]),c.Min(p=>p.Z),c.Max(p=>p.Z),c.Min(p=>p.X*n[0]+p.Y*n[1]),c.Max(p=>p.X*n[0]+p.Y*n[1])];
    }
    public static double Snap(double value,IEnumerable<double> edges,double tolerance)
    {
        // With no edges, FirstOrDefault(value) returns value itself. Example: value 100, edges
        // {95,130}, tolerance 10 gives 95.
        var nearest=edges.OrderBy(x=>Math.Abs(x-value)).FirstOrDefault(value);
        return Math.Abs(nearest-value)<=tolerance?nearest:value;
    }
    /// <summary>Trims the rectangle beside thin side boards it touches and below
    /// the ceiling. Returns true when the rectangle changed.</summary>
    public static bool FitBelowCeiling(Scene source,MarkedStorageRequest r)
    {
        // A non-finite or non-positive size leaves the request untouched, and Check then rejects
        // it.
        if(new[]{r.Left,r.Width,r.Bottom,r.Height,r.Depth}.Any(v=>!double.IsFinite(v))||r.Width<=0||r.Height<=0||r.Depth<=0)return false;
        var w=Face(source,r);var a=w.Area;double top=a.TopMm;bool sideWasCut=false;
        foreach(var existing in source.Objects.Where(o=>o.Kind=="box"&&o.Category=="furniture"
            &&Regex.IsMatch(o.Label,"(?i)\\bside\\b")))
        {
            var b=Bounds(existing,w);
            // A board is used only if it is at most 40 mm thick along u, overlaps the rectangle by
            // more than 1 and at most 20 mm along u, shares at least 150 mm of height, and enters
            // the depth slab by more than 1 mm.
            if(b[1]-b[0]>40||Math.Min(r.Left+r.Width,b[1])-Math.Max(r.Left,b[0])<=1||Math.Min(r.Left+r.Width,b[1])-Math.Max(r.Left,b[0])>20
                ||Math.Min(r.Bottom+r.Height,b[3])-Math.Max(r.Bottom,b[2])<150
                ||Math.Min(a.SurfaceMm+r.Depth,b[5])-Math.Max(a.SurfaceMm,b[4])<=1)continue;
            double end=r.Left+r.Width;
            // A cut is made only if at least 150 mm of width remains. Example: Left 1000, Width
            // 800, board u 990–1008 gives Left 1008, Width 792.
            if(b[0]<=r.Left+1&&b[1]<end-150){r.Left=b[1];r.Width=end-r.Left;sideWasCut=true;}
            else if(b[1]>=end-1&&b[0]>r.Left+150){r.Width=b[0]-r.Left;sideWasCut=true;}
        }
        foreach(var ceiling in source.Objects)
        {
            // Ceiling candidates are boxes not tilted about x or y, at most 500 mm tall, labelled
            // with "ceiling" but with none of the part words.
            if(ceiling.Kind!="box"||ceiling.Size.Length!=3||ceiling.Rotation.Length!=3
               ||Math.Abs(ceiling.Rotation[0])>.001||Math.Abs(ceiling.Rotation[1])>.001||ceiling.Size[2]>500
               ||!Regex.IsMatch(ceiling.Label,"(?i)ceiling")
               ||Regex.IsMatch(ceiling.Label,"(?i)side|back|shutter|handle|light|fan|pendant"))continue;
            var b=Bounds(ceiling,w);
            // A ceiling whose underside is at or below the rectangle's bottom, or that misses it
            // along u or in depth, is ignored.
            if(b[2]<=r.Bottom||Math.Min(r.Left+r.Width,b[1])-Math.Max(r.Left,b[0])<=1
               ||Math.Min(a.SurfaceMm+r.Depth,b[5])-Math.Max(a.SurfaceMm,b[4])<=1)continue;
            // A furniture ceiling with no room id that sits more than 50 mm below the face top
            // does not lower the limit.
            bool attributedVisibleCeiling=ceiling.Category=="furniture"&&ceiling.CeilingRoomId.Length==0
                &&a.TopMm-b[3]>50;
            if(!attributedVisibleCeiling)top=Math.Min(top,b[2]);
        }
        // Height is cut only when the rectangle reaches above the lowest qualifying underside or
        // the face top.
        if(r.Bottom+r.Height<=top)return sideWasCut;
        r.Height=top-r.Bottom;
        return true;
    }
    public static void Check(Scene source,MarkedStorageRequest r)
    {
        // Check changes r before testing it, so callers see the trimmed values.
        FitBelowCeiling(source,r);var w=Face(source,r);var a=w.Area;
        if(new[]{r.Left,r.Bottom,r.Width,r.Height,r.Depth}.Any(v=>!double.IsFinite(v))||r.Width<150||r.Height<150||r.Width>6000||r.Height>4000||r.Depth<100||r.Depth>900||r.Columns<1||r.Columns>8||r.Shelves<0||r.Shelves>12||r.Width/r.Columns<150||!Designs.Contains(r.Design))
            throw new System.IO.IOException("Use width 150–6000 mm, height 150–4000 mm, depth 100–900 mm and 1–8 sections, at least 150 mm wide each.");
        if(r.Design=="Upper cabinet + loft"&&r.Height<500)throw new System.IO.IOException("Upper cabinet plus loft needs at least 500 mm height.");
        // This is the inner height minus 36 mm of top and bottom boards, split into gaps. The
        // combined design uses 70%, the least the lower part gets. Example: height 200 with 4
        // shelves gives 164/5 = 32.8, which throws.
        if(r.Design!="Loft"&&r.Design!=Designs[^1]&&(r.Height*(r.Design=="Upper cabinet + loft"?.7:1)-36)/(r.Shelves+1)<40)
            throw new System.IO.IOException("Reduce the shelf count for this height.");
        if(r.Left<a.StartMm-.1||r.Left+r.Width>a.EndMm+.1||r.Bottom<a.BottomMm-.1||r.Bottom+r.Height>a.TopMm+.1)throw new System.IO.IOException("Rectangle must stay inside this wall face.");
        // The 1 mm margin on each side lets the rectangle touch an opening's edge.
        if(a.Openings.Any(o=>r.Left<o.EndMm-1&&r.Left+r.Width>o.StartMm+1&&r.Bottom<o.TopMm-1&&r.Bottom+r.Height>o.BottomMm+1))
            throw new System.IO.IOException("Marked area crosses a door/window opening. Move or resize the rectangle.");
        foreach(var o in source.Objects)
        {
            var b=Bounds(o,w);
            // An object that overlaps by more than 1 mm on all three axes rejects the request, so
            // touching is allowed.
            if(Math.Min(r.Left+r.Width,b[1])-Math.Max(r.Left,b[0])>1&&Math.Min(r.Bottom+r.Height,b[3])-Math.Max(r.Bottom,b[2])>1
               &&Math.Min(a.SurfaceMm+r.Depth,b[5])-Math.Max(a.SurfaceMm,b[4])>1)
                throw new System.IO.IOException("Marked storage overlaps "+o.Label+". Adjust the rectangle or depth.");
        }
    }
    public static Scene Create(Scene source,LocalKitchenRequest request)
    {
        var r=request.MarkedStorage??throw new System.IO.IOException("No marked area.");Check(source,r);
        if(r.Design==Designs[^1])throw new System.IO.IOException("Use the AI button for custom instructions.");
        var face=Face(source,r);var a=face.Area;var n=face.Normal;var result=OpeningGeometry.Copy(source);int index=0;
        // Turns the box about z so that its local y runs along the wall normal. Normal (0,1) gives
        // 0°.
        double rotation=Math.Atan2(-n[0],n[1])*180/Math.PI;
        // Maps u and offset back to world x and y, the inverse of Bounds. u and offset are box
        // centres, and z is the lower face, as the Section calls use them. Each box takes the next
        // id suffix.
        void Box(string assembly,string name,double u,double z,double w,double h,double offset,double depth,bool glass=false)
            => result.Objects.Add(new(){Id=request.Id+"_"+index++,AssemblyId=assembly,AssemblyName=assembly.EndsWith("loft")?"Loft":r.Design=="Upper cabinet + loft"?"Upper cabinet":"Upper cabinet · "+r.Design,Label=name,Category="furniture",
                Position=[u*n[1]+(a.SurfaceMm+offset)*n[0],-u*n[0]+(a.SurfaceMm+offset)*n[1],z],Size=[w,depth,h],Rotation=[0,0,rotation],
                Color=glass?[160,195,195]:[222,213,193],Opacity=glass?.3:1});
        void Section(int col,string suffix,double z,double h,bool glass,bool open)
        {
            // Example: Left 1000, Width 1200, 3 columns gives cells 400 wide, and column 1 is
            // centred at 1600.
            double cellWidth=r.Width/r.Columns;double center=r.Left+cellWidth*(col+.5);string assembly=request.Id+"_c"+col+suffix;
            // Side boards are 18 mm and centred 9 mm inside each cell edge, so the inner parts are
            // cellWidth-36 wide. The back is 8 mm, centred 4 mm off the wall.
            Box(assembly,"Left side",center-cellWidth/2+9,z,18,h,r.Depth/2,r.Depth);Box(assembly,"Right side",center+cellWidth/2-9,z,18,h,r.Depth/2,r.Depth);
            Box(assembly,"Back panel",center,z+18,cellWidth-36,h-36,4,8);Box(assembly,"Bottom",center,z,cellWidth-36,18,r.Depth/2,r.Depth);
            Box(assembly,"Top",center,z+h-18,cellWidth-36,18,r.Depth/2,r.Depth);
            int shelves=suffix=="loft"?0:r.Shelves;
            // Shelves split the inner height h-36 evenly and are centred on each split (-9). They
            // are 20 mm shallower than the cabinet. Loft sections get no shelves.
            for(int shelf=1;shelf<=shelves;shelf++)Box(assembly,"Shelf",center,z+18+(h-36)*shelf/(shelves+1)-9,cellWidth-36,18,(r.Depth-20)/2,r.Depth-20,glass);
            // Open sections stop here. The 18 mm fronts are centred at Depth-9, so their outer
            // face lies on the marked depth.
            if(open)return;double frontOffset=r.Depth-9;
            if(glass)
            {
                Box(assembly,"Glass crockery door",center,z+24,cellWidth-48,h-48,frontOffset,6,true);
                Box(assembly,"Door frame left",center-cellWidth/2+14,z+2,24,h-4,frontOffset,18);
                Box(assembly,"Door frame right",center+cellWidth/2-14,z+2,24,h-4,frontOffset,18);
                Box(assembly,"Door frame top",center,z+h-26,cellWidth-48,24,frontOffset,18);
                Box(assembly,"Door frame bottom",center,z+2,cellWidth-48,24,frontOffset,18);
            }
            else Box(assembly,"Hinged shutter",center,z+2,cellWidth-4,h-4,frontOffset,18);
        }
        for(int col=0;col<r.Columns;col++)
        {
            if(r.Design=="Upper cabinet + loft")
            {
                // The loft takes 30% of the height, capped at 600 mm. Example: 2400 gives a 600
                // loft over 1800, and 1000 gives 300 over 700.
                double loft=Math.Min(600,r.Height*.3);
                Section(col,"lower",r.Bottom,r.Height-loft,false,false);
                Section(col,"loft",r.Bottom+r.Height-loft,loft,false,false);
            }
            else Section(col,r.Design=="Loft"?"loft":"main",r.Bottom,r.Height,
                r.Design=="Glass crockery unit",r.Design=="Open shelves");
        }
        // Scene-level validation runs first, then the check that the new boxes stay inside the
        // marked volume.
        result.Validate();Validate(source,result,r);return result;
    }
    public static void Validate(Scene before,Scene after,MarkedStorageRequest r)
    {
        // Runs Check again on the original scene, which can trim r again before the bounds test.
        Check(before,r);WallAdditionEdit.Validate(before,after);var w=Face(before,r);double sheet=w.Area.SurfaceMm;
        // Rooms and cameras are compared by their JSON encoding, so any change to them fails.
        if(Json.Encode(before.Rooms)!=Json.Encode(after.Rooms)||Json.Encode(before.Cameras)!=Json.Encode(after.Cameras))
            throw new System.IO.IOException("Marked addition changed existing rooms or cameras.");
        var ids=before.Objects.Select(o=>o.Id).ToHashSet();
        // Only objects with new ids are tested. Each must stay within the marked box plus 1 mm on
        // every side.
        foreach(var o in after.Objects.Where(o=>!ids.Contains(o.Id)))
        {
            var b=Bounds(o,w);
            if(b[0]<r.Left-1||b[1]>r.Left+r.Width+1||b[2]<r.Bottom-1||b[3]>r.Bottom+r.Height+1||b[4]<sheet-1||b[5]>sheet+r.Depth+1)
                throw new System.IO.IOException("Generated objects exceeded the marked area. No model was applied.");
        }
    }
    public static string Instruction(Scene source,MarkedStorageRequest r)
    {
        Check(source,r);var w=Face(source,r);
        // Embeds the checked request and the face geometry. The surface value uses invariant
        // culture so the decimal separator is always a point.
        return "Add NEW storage only in the explicitly marked volume on wall face "+w.Id+
            ". User instructions: "+r.Notes+". Exact geometry constraints (internal millimeters): "+
            Json.Encode(r)+". Wall normal="+Json.Encode(w.Normal)+", surface="+
            w.Area.SurfaceMm.ToString(System.Globalization.CultureInfo.InvariantCulture)+
            ". Along coordinate u=x*normalY-y*normalX; depth coordinate n=x*normalX+y*normalY. "+
            "Use u in [left,left+width], z in [bottom,bottom+height], n in [surface,surface+depth]. "+
            "Group each cabinet assembly. Preserve ALL existing objects, walls, openings, rooms and cameras exactly. "+
            "Do not add anything outside the volume.";
    }
}
