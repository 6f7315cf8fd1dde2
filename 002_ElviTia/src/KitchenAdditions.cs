/*
 * Adds kitchen units to a copy of the scene as new furniture parts: a loft above a window or a
 * cover around a chimney duct, while sink-side partitions go to SinkSidePartition. Hosts resolves
 * and checks the selection, and WindowFacing can choose which way a loft faces. Bounds measures
 * objects in a frame turned to that facing. Create lays out sides, panels, shutters and handles
 * from those bounds, then fails if any new part overlaps an existing object.
 */
namespace ElviTia;
using System.Windows;using System.Windows.Media.Media3D;
using System.Text.RegularExpressions;
using System.IO;

public static class KitchenAdditions
{
  public static SceneObject[] Hosts(Scene scene,string id,string kind)
  {
    if(kind=="Sink side partition")return [SinkSidePartition.Counter(scene,id)];
    var host=scene.Objects.SingleOrDefault(o=>o.Id==id)??throw new IOException("Select the window or chimney duct again.");
    if(kind=="Window loft")
    {
      var ids=PreviewSelection.Group(scene,id);
      var group=scene.Objects.Where(o=>ids.Contains(o.Id)&&o.WallCode.Length==0).ToArray();
      // A loft takes the window's whole preview group, minus objects that have a wall code. It is
      // refused when the host text lacks "window" or the group contains an asset.
      if(!Regex.IsMatch(host.Label+" "+host.AssemblyName+" "+host.Id,"window",RegexOptions.IgnoreCase)||group.Any(o=>o.Kind=="asset"))throw new IOException("Select a modeled window for the loft.");
      return group;
    }
    if(kind=="Chimney cover"&&host.Kind=="box"&&Regex.IsMatch(host.Label+" "+host.Id,"duct|flue|chimney",RegexOptions.IgnoreCase)&&!Regex.IsMatch(host.Label,"hood|canopy|hob",RegexOptions.IgnoreCase))return [host];
    throw new IOException("Select the vertical chimney duct, not the hood or hob. The hood stays exposed.");
  }
  public static double[] Bounds(IEnumerable<SceneObject> parts,double facing)
  {
    // u points along the facing and n is u turned 90 degrees. The result is [min u, max u, min n,
    // max n, min z, max z] over all corners of all parts.
    double a=facing*Math.PI/180,ux=Math.Cos(a),uy=Math.Sin(a),nx=-uy,ny=ux;var c=parts.SelectMany(WallFaceSections.Corners).ToArray();
    return [c.Min(p=>p.X*ux+p.Y*uy),c.Max(p=>p.X*ux+p.Y*uy),c.Min(p=>p.X*nx+p.Y*ny),c.Max(p=>p.X*nx+p.Y*ny),c.Min(p=>p.Z),c.Max(p=>p.Z)];
  }
  public static double WindowFacing(Scene scene,string id)
  {
    var hosts=Hosts(scene,id,"Window loft");
    // Each host's yaw and that yaw plus 90 are tried, and the angle with the smallest
    // depth-to-length ratio is kept, so u follows the window's long side.
    double facing=hosts.SelectMany(o=>new[]{o.Rotation[2],o.Rotation[2]+90}).Distinct().OrderBy(a=>{double[] b=Bounds(hosts,a);return(b[3]-b[2])/Math.Max(1,b[1]-b[0]);}).First(),a=facing*Math.PI/180;
    double[] box=Bounds(hosts,facing);
    double ux=Math.Cos(a),uy=Math.Sin(a),nx=-uy,ny=ux;
    double cx=(box[0]+box[1])/2*Math.Cos(a)+(box[2]+box[3])/2*(-Math.Sin(a));
    double cy=(box[0]+box[1])/2*Math.Sin(a)+(box[2]+box[3])/2*Math.Cos(a);
    // The room side is found from the nearest room centre, or else the average of the other
    // furniture positions, or else the camera targets.
    var target=scene.Rooms.Where(r=>r.Center.Length>=2).Select(r=>r.Center).OrderBy(c=>Math.Pow(c[0]-cx,2)+Math.Pow(c[1]-cy,2)).Take(1).ToArray();
    if(target.Length==0)target=scene.Objects.Where(o=>!hosts.Any(h=>h.Id==o.Id)&&o.Category=="furniture"&&o.Position.Length==3).Select(o=>o.Position).ToArray();
    if(target.Length==0)target=scene.Cameras.Where(c=>c.Target.Length>=2).Select(c=>c.Target).ToArray();
    if(target.Length==0)throw new IOException("Room direction could not be detected for this window.");
    double signed=((target.Average(c=>c[0])-cx)*nx)+((target.Average(c=>c[1])-cy)*ny);
    // When that reference point lies within one unit of the window line, the nearest camera
    // position decides the side instead.
    if(Math.Abs(signed)<1&&scene.Cameras.Count>0){Camera camera=scene.Cameras.OrderBy(c=>Math.Pow(c.Position[0]-cx,2)+Math.Pow(c.Position[1]-cy,2)).First();signed=(camera.Position[0]-cx)*nx+(camera.Position[1]-cy)*ny;}
    if(Math.Abs(signed)<1)throw new IOException("Window interior direction is unclear. Add the room boundary before placing this loft.");
    // The facing is kept when the room lies on the +n side and flipped otherwise. The double
    // modulo maps negative angles into 0 to 360, so -90+180 gives 90.
    return ((signed>0?facing:facing+180)%360+360)%360;
  }
  /// <summary>
  /// Matches an upright box with no X or Y tilt, taller than its footprint. Its label must not name
  /// a hood, hob, cabinet or shelf, and its text must name a duct, a flue or an upper chimney part.
  /// </summary>
  static bool UpperChimneyPassThrough(SceneObject o)
  {
    if(o.Kind!="box"||o.Size.Length!=3||o.Rotation.Length!=3||
      Math.Abs(o.Rotation[0])>.001||Math.Abs(o.Rotation[1])>.001||o.Size[2]<=Math.Max(o.Size[0],o.Size[1]))return false;
    string text=o.Label+" "+o.Id;
    if(Regex.IsMatch(o.Label,@"(?i)\b(hood|canopy|hob|cabinet|shutter|shelf)\b"))return false;
    return Regex.IsMatch(text,@"(?i)\b(duct|flue)\b|chimney.*(enclosure|upper|stack|shaft)|(upper|vertical).*chimney");
  }
  public static Scene Create(Scene source,LocalKitchenRequest r)
  {
    if(r.Addition=="Sink side partition")return SinkSidePartition.Create(source,r);
    // The request is copied so that the caller's facing value is left unchanged.
    if(r.AutoWindowFacing){r=r.Copy();r.Facing=WindowFacing(source,r.FrontId);}
    var hosts=Hosts(source,r.FrontId,r.Addition);
    if(!double.IsFinite(r.Facing)||!double.IsFinite(r.Gap)||r.Gap<10||r.Gap>500||!double.IsFinite(r.Width)||r.Width<200||r.Width>3000||!double.IsFinite(r.Height)||r.Height<150||r.Height>1500||!double.IsFinite(r.Depth)||r.Depth<100||r.Depth>800||r.Count<1||r.Count>6)throw new IOException("Enter valid dimensions, 1–6 shutters and a 10–500 mm gap.");
    double[] b=Bounds(hosts,r.Facing);
    double cx=(b[0]+b[1])/2,back=b[3],baseZ=b[5]+r.Gap,width=r.Width,height=r.Height,depth=r.Depth;
    bool cover=r.Addition=="Chimney cover";
    if(cover)
    {
      // A cover wraps the duct. Its 18-unit sides sit a gap clear of each face, and it reaches
      // from the duct's back face to a gap plus one panel in front, over the duct's full height.
      // For example, a duct 400 wide with a gap of 20 gives a width of 400+40+36 = 476.
      width=b[1]-b[0]+2*r.Gap+36;height=b[5]-b[4];depth=b[3]-b[2]+r.Gap+18;back=b[2];baseZ=b[4];
      if(height<150||height>3000||width>3000||depth>1000)throw new IOException("Selected duct dimensions are outside the cover limits.");
    }
    {double a=r.Facing*Math.PI/180,ux=Math.Cos(a),uy=Math.Sin(a),nx=-uy,ny=ux;var result=OpeningGeometry.Copy(source);int i=0;
      // x runs along the facing and y along its normal from the back plane. The shared counter i
      // gives each part the next id suffix.
      void part(string label,double x,double y,double bottom,double width,double depth,double height)=>result.Objects.Add(new SceneObject{Id=r.Id+"_"+i++,AssemblyId=r.Id,AssemblyName=r.Addition,Label=r.Addition+" "+label,Category="furniture",Position=[(cx+x)*ux+(back+y)*nx,(cx+x)*uy+(back+y)*ny,baseZ+bottom],Size=[width,depth,height],Rotation=[0,0,r.Facing],Color=[230,226,215]});
      part("left side",-width/2+9,depth/2,0,18,depth,height);part("right side",width/2-9,depth/2,0,18,depth,height);
      if(!cover){part("bottom",0,depth/2,0,width-36,depth,18);part("top",0,depth/2,height-18,width-36,depth,18);}
      // Shutters split the width inside the two sides and sit 9 units in front of the carcass,
      // with 3-unit gaps. For example, width 936 with 2 shutters gives 450 each, centred at -225
      // and 225.
      for(int n=0;n<r.Count;n++){double w=(width-36)/r.Count,x=-(width-36)/2+w*(n+.5);part("shutter",x,depth+9,2,w-3,18,height-4);part("handle",x,depth+24,35,Math.Min(120,w-20),10,8);}
      foreach(var added in result.Objects.Where(o=>o.AssemblyId==r.Id).ToArray()){
        var p=Bounds(new[]{added},r.Facing);
        foreach(var old in source.Objects)
        {
          if(r.Addition=="Window loft"&&UpperChimneyPassThrough(old))continue;
          var q=Bounds(new[]{old},r.Facing);
          // Parts clash only when their ranges overlap by more than one unit on all three axes, so
          // faces that merely touch are allowed.
          if(Enumerable.Range(0,3).All(axis=>Math.Min(p[axis*2+1],q[axis*2+1])-Math.Max(p[axis*2],q[axis*2])>1))throw new IOException("New "+r.Addition+" overlaps "+old.Label+". Change dimensions, gap or facing.");
        }
      }
      result.Validate();return result;}
  }
}
