/*
 * Builds a dropped ceiling for one saved room and returns it as a new copy of the scene. Every
 * position is worked out in the room's own frame, with the centre at zero and the axes turned by
 * the room rotation, and it is converted back to the world only when a part is added. Create first
 * finds the ceiling plane and any objects near it. It then lays out panel rectangles for the
 * chosen design, cuts the object footprints out of them and places the pendant, fans and
 * downlights in that order. Each new part is tagged with the room id, so running it again replaces
 * the old ceiling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElviTia;

public static class LocalCeilingLibrary
{
    public static readonly string[] RoomTypes = {"Kitchen", "Bedroom", "Living room"};
    public static readonly string[][] Names =
    {
        new[]{"Plain recessed","Slim border","Double border","Parallel strips","Cross channels","Centre island","Twin islands","Tray with inset","Square grid","Dining feature"},
        new[]{"Plain calm","Soft perimeter","Double tray","Bed-axis strips","Cross feature","Floating centre","Twin panels","Inset frame","Balanced grid","Centre canopy"},
        new[]{"Plain modern","Wide perimeter","Layered border","Long linear","Cross zoning","Large island","Twin fan islands","Inset rectangle","Coffered grid","Dining zone canopy"}
    };

    /// <summary>
    /// Fails when the room id is missing, and SingleOrDefault also throws if two rooms share the
    /// id.
    /// </summary>
    public static CameraRoom Room(Scene scene,CeilingRequest r) => scene.Rooms.SingleOrDefault(x=>x.Id==r.RoomId) ?? throw new IOException("Room boundaries are missing. Select a room with saved dimensions.");
    /// <summary>
    /// Picks out an existing ceiling slab that does not belong to any generated ceiling: a box
    /// named "ceiling" at least 1500 mm across in plan and under 500 mm thick, excluding fans,
    /// lights and their fittings.
    /// </summary>
    static bool Ceiling(SceneObject o)=>o.CeilingRoomId.Length==0 && Regex.IsMatch(o.Label+" "+o.Id,"ceiling",RegexOptions.IgnoreCase) && o.Kind=="box" && Math.Min(o.Size[0],o.Size[1])>=1500 && o.Size[2]<500 && !Regex.IsMatch(o.Label,"fan|light|pendant|rod|cable",RegexOptions.IgnoreCase);
    /// <summary>
    /// Callers read the result as [minX, maxX, minY, maxY, bottom, top], with plan values relative
    /// to the room centre after it is turned by the room angle.
    /// </summary>
    public static double[] Bounds(SceneObject o,CameraRoom room)
    {
        var g=KitchenAdditions.Bounds([o],room.Rotation);
        double a=room.Rotation*Math.PI/180,cx=room.Center[0]*Math.Cos(a)+room.Center[1]*Math.Sin(a),cy=-room.Center[0]*Math.Sin(a)+room.Center[1]*Math.Cos(a);
        return new[]{g[0]-cx,g[1]-cx,g[2]-cy,g[3]-cy,g[4],g[5]};
    }
    /// <summary>
    /// The lowest slab whose plan covers the room centre and whose bottom is more than 1500 mm
    /// above the room centre height gives the plane. If there is no such slab, the plane falls back
    /// to centre height plus room height.
    /// </summary>
    public static double Plane(Scene scene,CameraRoom room)
    {
        var ceilings=scene.Objects.Where(Ceiling).Where(o=>{double[] b=Bounds(o,room);return b[0]<=0&&b[1]>=0&&b[2]<=0&&b[3]>=0&&b[4]>room.Center[2]+1500;}).Select(o=>o.Position[2]).ToArray();
        return ceilings.Length==0?room.Center[2]+room.Height:ceilings.Min();
    }
    static bool Within(double[] b,CameraRoom room)=>b[1]>-room.Width/2&&b[0]<room.Width/2&&b[3]>-room.Depth/2&&b[2]<room.Depth/2;
    /// <summary>
    /// Returns the objects the dropped ceiling would run into: they overlap the room in plan, reach
    /// up to within the drop plus 20 mm of the plane, and start below it. For example, with a plane
    /// at 2800 and a 100 mm drop, a top at 2680 or higher counts.
    /// </summary>
    public static SceneObject[] Contacts(Scene scene,CeilingRequest r)
    {
        CameraRoom room=Room(scene,r);double plane=Plane(scene,room);
        return scene.Objects.Where(o=>o.CeilingRoomId!=r.RoomId&&!Ceiling(o)&&o.WallCode.Length==0&&!(o.Category=="architecture"&&Regex.IsMatch(o.Label,"wall|floor",RegexOptions.IgnoreCase))).Where(o=>{double[] b=Bounds(o,room);return Within(b,room)&&b[5]>=plane-r.Drop-20&&b[4]<plane;}).ToArray();
    }
    /// <summary>
    /// Subtracts cut from region. A region that does not overlap is returned whole. Otherwise up to
    /// four pieces are returned: left and right strips at full depth, then bands above and below
    /// the overlap. Cutting (0,0,1000,1000) by (400,400,200,200) gives (0,0,400,1000),
    /// (600,0,400,1000), (400,0,200,400) and (400,600,200,400). Slivers under 20 mm are dropped.
    /// </summary>
    public static IEnumerable<CeilingRegion> Cut(CeilingRegion region,CeilingRegion cut)
    {
        var x1=Math.Max(region.X,cut.X);var x2=Math.Min(region.X+region.Width,cut.X+cut.Width);
        var y1=Math.Max(region.Y,cut.Y);var y2=Math.Min(region.Y+region.Depth,cut.Y+cut.Depth);
        if(x1>=x2||y1>=y2){yield return region;yield break;}
        foreach(var p in new[]{
            new CeilingRegion(region.X,region.Y,x1-region.X,region.Depth),
            new CeilingRegion(x2,region.Y,region.X+region.Width-x2,region.Depth),
            new CeilingRegion(x1,region.Y,x2-x1,y1-region.Y),
            new CeilingRegion(x1,y2,x2-x1,region.Y+region.Depth-y2)})
            if(p.Width>=20&&p.Depth>=20)yield return p;
    }
    public static Scene Create(Scene source,CeilingRequest r)
    {
        var room=Room(source,r);room.Validate();
        if(!RoomTypes.Contains(r.RoomType)||r.Design<0||r.Design>9||r.Fans<0||r.Fans>2||r.Lights<0||r.Lights>16||!double.IsFinite(r.Drop)||r.Drop<40||r.Drop>300||Math.Min(room.Width,room.Depth)<1500||Math.Max(room.Width,room.Depth)>15000)
            throw new IOException("Choose a supported room, design, 0–2 fans, 0–16 lights and 40–300 mm drop.");
        // w and d leave a 50 mm margin on each wall side. The panels hang at baseZ, which is the
        // drop below the plane.
        double plane=Plane(source,room),baseZ=plane-r.Drop,w=room.Width-100,d=room.Depth-100;
        if(baseZ-room.Center[2]<2200)throw new IOException("This ceiling drop leaves less than 2200 mm clear room height. Reduce the drop.");
        // Removes the room's earlier generated parts from the copy, so that regenerating does not
        // stack ceilings.
        var result=OpeningGeometry.Copy(source); result.Objects.RemoveAll(o=>o.CeilingRoomId==room.Id);
        // Each contact footprint is grown by 50 mm on every side before it is cut out of the
        // panels.
        var contacts=Contacts(source,r).Select(o=>{double[] b=Bounds(o,room);return new CeilingRegion(b[0]-50,b[2]-50,b[1]-b[0]+100,b[3]-b[2]+100);}).ToArray();
        var regions=new List<CeilingRegion>();
        void Add(double x,double y,double width,double depth){if(width>20&&depth>20)regions.Add(new(x,y,width,depth));}
        // Four bands inset from the ceiling edge. The front and back bands run the full width, and
        // the side bands fit between them.
        void Border(double inset,double band){double x=-w/2+inset,y=-d/2+inset,ww=w-2*inset,dd=d-2*inset;
            Add(x,y,ww,band);Add(x,y+dd-band,ww,band);Add(x,y+band,band,dd-2*band);Add(x+ww-band,y+band,band,dd-2*band);}
        double borderWidth=r.RoomType=="Living room"?350:r.RoomType=="Bedroom"?280:220;
        switch(r.Design)
        {
            case 0:Add(-w/2,-d/2,w,d);break;
            case 1:Border(0,borderWidth);break;
            case 2:Border(0,borderWidth*.55);Border(borderWidth+100,borderWidth*.4);break;
            // Three 140 mm strips centred at x = −w/4, 0 and w/4.
            case 3:for(int i=-1;i<=1;i++)Add(i*w/4-70,-d/2,140,d);break;
            case 4:Add(-w/2,-90,w,180);Add(-90,-d/2,180,d);break;
            case 5:Add(-w*.3,-d*.3,w*.6,d*.6);break;
            case 6:Add(-w*.36,-d*.32,w*.3,d*.64);Add(w*.06,-d*.32,w*.3,d*.64);break;
            case 7:Border(0,borderWidth);Border(Math.Min(w,d)*.22,120);break;
            case 8:Border(0,120);for(int i=-1;i<=1;i++){Add(i*w/4-45,-d/2,90,d);Add(-w/2,i*d/4-45,w,90);}break;
            default:Border(0,150);Add(-w*.3,-d*.22,w*.6,d*.44);break;
        }
        int index=0; double angle=room.Rotation*Math.PI/180;
        void Panel(string label,string group,double x,double y,double z,double width,double depth,double height,string kind="box",double[] color=null)
        {
            result.Objects.Add(new SceneObject{Id=$"{r.Id}_{index++}",CeilingRoomId=room.Id,AssemblyId=r.Id+"_"+group,AssemblyName=label.StartsWith("Ceiling fan")?"Ceiling fan":label,Label=label,Category=label.Contains("light")||label.Contains("pendant")?"lighting_fixture":"furniture",Kind=kind,
                Position=new[]{room.Center[0]+x*Math.Cos(angle)-y*Math.Sin(angle),room.Center[1]+x*Math.Sin(angle)+y*Math.Cos(angle),z},Size=new[]{width,depth,height},Rotation=new[]{0,0,room.Rotation},Color=color??new double[]{236,232,221}});
        }
        // Each region is cut by every contact in turn, so one panel can break into many pieces.
        regions=regions.ToArray().SelectMany(region=>contacts.Aggregate(new[]{region},(acc,cut)=>acc.SelectMany(p=>Cut(p,cut)).ToArray())).ToList();
        foreach(var region in regions)Panel("Local ceiling panel","panels",region.X+region.Width/2,region.Y+region.Depth/2,baseZ,region.Width,region.Depth,25);
        // Treats the fitting as a square of half-size radius. The fitting must stay inside the
        // ceiling and must not overlap any object other than this room's new parts or slabs within
        // the bottom–top height band.
        bool Inside(double x,double y,double radius,double bottom,double top)
        {
            if(Math.Abs(x)+radius>w/2||Math.Abs(y)+radius>d/2)return false;
            return !result.Objects.Where(o=>o.CeilingRoomId!=room.Id&&!Ceiling(o)).Any(o=>{double[] b=Bounds(o,room);return b[0]<x+radius&&b[1]>x-radius&&b[2]<y+radius&&b[3]>y-radius&&b[4]<top&&b[5]>bottom;});
        }
        var occupied=new List<(double X,double Y,double R)>();
        if(r.TableId.Length>0)
        {
            var table=source.Objects.SingleOrDefault(o=>o.Id==r.TableId)??throw new IOException("Selected dining table is missing.");
            if(!Regex.IsMatch(table.Label+" "+table.AssemblyName,"dining|dinning",RegexOptions.IgnoreCase))throw new IOException("Choose the dining tabletop.");
            // The pendant emitter sits 750 mm above the tabletop and needs 200 mm below the panels
            // and a 160 mm clear square.
            double[] b=Bounds(table,room);double cx=(b[0]+b[1])/2,cy=(b[2]+b[3])/2,top=b[5]+750;
            if(top+200>=baseZ||!Inside(cx,cy,160,top,baseZ))throw new IOException("No clear space for the pendant above this tabletop.");
            Panel("Ceiling pendant cable","pendant",cx,cy,top+100,8,8,plane-top-100,"box");
            Panel("Ceiling pendant emitter","pendant",cx,cy,top,300,300,100,"cylinder",new double[]{250,229,181});
            occupied.Add((cx,cy,250));
        }
        var candidates=new List<(double X,double Y)>();
        // A 5×5 grid spaced w/6 and d/6 around the centre, so it reaches ±w/3.
        for(int y=0;y<5;y++)for(int x=0;x<5;x++)candidates.Add((((x-2)*w/6),(y-2)*d/6));
        // A fan needs a 650 mm clear square from 450 mm below the panels up to the plane, and a
        // gap from every placed item of its radius plus 750 mm.
        Func<(double X,double Y),bool> clear=p=>Inside(p.X,p.Y,650,baseZ-450,plane)&&!occupied.Any(o=>Math.Sqrt(Math.Pow(p.X-o.X,2)+Math.Pow(p.Y-o.Y,2))<o.R+650+100);
        for(int i=0;i<r.Fans;i++)
        {
            // One fan aims for the centre, and two fans aim for x = ±w/4. The nearest clear grid
            // point by |dx|+|dy| is taken.
            double preferred=r.Fans==2?(i==0?-w/4:w/4):0;
            var found=candidates.OrderBy(c=>Math.Abs(c.X-preferred)+Math.Abs(c.Y)).Where(clear).ToArray();
            // This also enforces 2100 mm between the room centre height and the lowest part of the
            // fan sweep.
            if(found.Length==0||baseZ-450<room.Center[2]+2100)throw new IOException("Not enough clear space for the requested fans. Reduce the fan count or ceiling drop.");
            var p=found[0];
            occupied.Add((p.X,p.Y,650));
            Panel("Ceiling fan rod","fan"+i,p.X,p.Y,baseZ-330,20,20,plane-baseZ+330,"cylinder",new double[]{70,70,65});
            Panel("Ceiling fan motor","fan"+i,p.X,p.Y,baseZ-390,180,180,70,"cylinder",new double[]{95,85,70});
            Panel("Ceiling fan blades","fan"+i,p.X,p.Y,baseZ-400,1200,100,12);
            Panel("Ceiling fan blades","fan"+i,p.X,p.Y,baseZ-415,100,1200,12);
        }
        var lightCandidates=new List<(double X,double Y)>();
        // A 7×7 grid spaced w/8 and d/8 around the centre.
        for(int y=0;y<7;y++)for(int x=0;x<7;x++)lightCandidates.Add((((x-3)*w/8),(y-3)*d/8));
        bool ClearForLight((double X,double Y)p)=>Inside(p.X,p.Y,75,baseZ-40,plane)&&!occupied.Any(o=>Math.Sqrt(Math.Pow(p.X-o.X,2)+Math.Pow(p.Y-o.Y,2))<o.R+90+100);
        for(int i=0;i<r.Lights;i++)
        {
            // Takes the clear point farthest from every placed item by squared distance. With
            // nothing placed yet, it takes the point with the largest |x|+|y|, which is a corner.
            var found=lightCandidates.Where(ClearForLight).OrderByDescending(c=>occupied.Count==0?Math.Abs(c.X)+Math.Abs(c.Y):occupied.Min(o=>Math.Pow(c.X-o.X,2)+Math.Pow(c.Y-o.Y,2))).ToArray();
            if(found.Length==0)throw new IOException("Not enough clear positions for all lights. Reduce the light count.");
            var p=found[0];
            occupied.Add((p.X,p.Y,90));
            // A light over a panel is set into the panel; otherwise it is mounted at the main
            // plane.
            bool recessed=result.Objects.Where(o=>o.CeilingRoomId==room.Id&&o.Label=="Local ceiling panel").Any(o=>{var b=Bounds(o,room);return p.X>=b[0]&&p.X<=b[1]&&p.Y>=b[2]&&p.Y<=b[3];});
            Panel("Ceiling downlight emitter","light"+i,p.X,p.Y,(recessed?baseZ:plane)-15,90,90,15,"cylinder",new double[]{255,242,208});
        }
        // Fails when cuts and clearances left no generated part at all.
        if(!result.Objects.Any(o=>o.CeilingRoomId==room.Id))throw new IOException("This room has no clear ceiling area for the chosen design.");
        result.Validate();return result;
    }
}
