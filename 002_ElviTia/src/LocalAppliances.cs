/*
 * Turns appliance requests into scaled, rotated copies of four embedded JSON models and adds them
 * to a scene. Parts validates a request and maps each template part into world space. Create finds
 * the host, cuts a sink or hob opening, rejects overlaps and returns a validated copy.
 * ExpandInitial replaces "Local appliance:" box markers by building one request per marker and
 * calling Create for each in turn. Scenes are deep-copied through JSON, so scenes passed to Create
 * and ExpandInitial stay unchanged.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ElviTia;
public static class LocalAppliances
{
 /// <summary>
 /// Marker conventions that ExpandInitial parses: exact labels, sizes in mm, X/Y centre with Z at
 /// the bottom, and a sink marker that lies below the countertop.
 /// </summary>
 public const string PlanningRules="LOCAL READY APPLIANCES, initial Blender kitchen model only: the application supplies Sink, Hob, Chimney and Fridge geometry locally. If included by the user's scope/drawing, output exactly one box marker for each appliance instead of modeling its parts. Marker labels must be exactly 'Local appliance: Sink', 'Local appliance: Hob', 'Local appliance: Chimney', 'Local appliance: Fridge'. Marker size is width/depth/height in mm. Use default sizes Sink 600/500/220, Hob 600/500/60, Chimney 600/480/700, Fridge 700/700/1800 unless measured dimensions exist. Marker position uses the scene convention: X/Y centre, Z bottom. Sink marker occupies the volume BELOW the countertop; Hob marker bottom sits at countertop surface. Fridge/chimney marker bottom is appliance bottom. Rotation Z sets front toward local -Y. Respect the drawing's position and orientation, never assume kitchen centre. Keep cabinets hollow with no shelf/drawer or filler intersecting the sink bowl/hob casing. Keep the sink tap space clear up to 250 mm above its rear deck. Provide an intact rectangular countertop slab around sink/hob, with 20 mm perimeter clearance; local code cuts its opening. For L-shaped counters, use separate straight slabs. No duplicate appliance geometry, no manual countertop cutout strips. Align chimney over its hob with 700 mm gap above hob glass and no intersecting solid geometry. A window BEHIND the hob is allowed: keep the window and place the chimney in front of it on the room side without moving the hob; visual window occlusion does not require a question. If location, measured size or alignment is ambiguous, ask clarification; do not guess a position. Include only requested/drawn appliances, and keep outside-scope rooms excluded. Custom appliance shapes outside these four basic models require clarification rather than silently substituting a different design.";
 public static readonly string[]Kinds={"Sink","Hob","Chimney","Fridge"};

 /// <summary>
 /// Throws IOException for an unknown kind or a missing resource; the lowercased kind picks the
 /// embedded JSON.
 /// </summary>
 public static ApplianceModel Model(string kind)
 {
  if(!Kinds.Contains(kind))throw new IOException("Choose Sink, Hob, Chimney or Fridge.");
  using var s=typeof(LocalAppliances).Assembly.GetManifestResourceStream("Console3D.Appliances."+kind.ToLowerInvariant()+".json")??throw new IOException("The appliance library is missing. Reopen the complete app folder.");
  return JsonSerializer.Deserialize<ApplianceModel>(s,Json.Options)!;
 }
 /// <summary>
 /// Seeds a request with the model's default size and the host's X/Y and Z angle, then raises Z by
 /// the host height so the request starts on the host's top face.
 /// </summary>
 public static LocalApplianceRequest At(SceneObject host,string kind)
 {
  var r=new LocalApplianceRequest{Kind=kind,HostId=host.Id,Size=Model(kind).Size.ToArray(),Position=host.Position.ToArray(),Angle=host.Rotation[2]};
  r.Position[2]+=host.Size[2];return r;
 }
 static Scene Copy(Scene s)=>JsonSerializer.Deserialize<Scene>(Json.Encode(s),Json.Options)!;
 static SceneObject Copy(SceneObject s)=>JsonSerializer.Deserialize<SceneObject>(Json.Encode(s),Json.Options)!;
 /// <summary>
 /// Scales each template part's offset and size per axis by requested size over model size, rotates
 /// the X/Y offset by Angle around the request position, and adds Z unrotated. Example: with model
 /// width 600 and request width 900, a part X offset of 100 becomes 150; at 90° that part lands 150
 /// along +Y.
 /// </summary>
 public static List<SceneObject> Parts(LocalApplianceRequest r)
 {
  if(!Kinds.Contains(r.Kind)||r.Position?.Length!=3||r.Size?.Length!=3
   ||r.Position.Any(v=>!double.IsFinite(v)||Math.Abs(v)>900000)||r.Size.Any(v=>!double.IsFinite(v)||v<20||v>4000)
   ||!double.IsFinite(r.Angle)||Math.Abs(r.Angle)>360||!Regex.IsMatch(r.Id,@"^appliance_[a-zA-Z0-9_]{1,36}$"))
   throw new IOException("Invalid appliance size or placement.");
  // Fridge, the only kind left after the first check, takes the default bounds.
  double[]minimum=r.Kind switch{"Sink"=>new double[]{300,300,100},"Hob"=>new double[]{250,300,30},"Chimney"=>new double[]{300,250,150},_=>new double[]{400,400,800}},
  maximum=r.Kind switch{"Sink"=>new double[]{1200,800,350},"Hob"=>new double[]{1200,800,150},"Chimney"=>new double[]{1800,900,1800},_=>new double[]{1400,1200,2400}};
  if(Enumerable.Range(0,3).Any(i=>r.Size[i]<minimum[i]||r.Size[i]>maximum[i]))
   throw new IOException("This size is outside the basic "+r.Kind+" model range. Use a custom appliance design.");
  var m=Model(r.Kind);
  var a=r.Angle*Math.PI/180;
  double c=Math.Cos(a),s=Math.Sin(a);var parts=new List<SceneObject>();
  foreach(var source in m.Parts){
  var p=Copy(source);var raw=Enumerable.Range(0,3).Select(i=>source.Position[i]*r.Size[i]/m.Size[i]).ToArray();
  p.Position=new[]{r.Position[0]+raw[0]*c-raw[1]*s,r.Position[1]+raw[0]*s+raw[1]*c,r.Position[2]+raw[2]};
  p.Size=Enumerable.Range(0,3).Select(i=>Math.Max(1,source.Size[i]*r.Size[i]/m.Size[i])).ToArray();
  // Part ids of the form "<id>_<index>" are what Create's duplicate check looks for.
  p.Rotation=new[]{0,0,r.Angle};p.Id=r.Id+"_"+parts.Count;p.Category="furniture";p.AssemblyId=r.Id;p.AssemblyName=r.Kind+" · ready model";parts.Add(p);}
  return parts;
 }
 /// <summary>
 /// Maps a world point into the host frame: X/Y are rotated by minus the host angle, and Z is
 /// measured from the host's bottom.
 /// </summary>
 static double[] Local(SceneObject host,double[]p)
 {
  double a=host.Rotation[2]*Math.PI/180,c=Math.Cos(a),s=Math.Sin(a),difference0=p[0]-host.Position[0],difference1=p[1]-host.Position[1];
  return new[]{difference0*c+difference1*s,-difference0*s+difference1*c,p[2]-host.Position[2]};
 }
 public static bool IsSlab(SceneObject h)
  => CountertopDesign.IsCountertop(h)&&h.Kind=="box"&&h.Profile.Length==0&&h.PlanOutline.Length==0
   &&h.KitchenBayKey.Length==0&&Math.Abs(h.Rotation[0])<.001&&Math.Abs(h.Rotation[1])<.001
   &&h.Size[2]<=120;
 /// <summary>
 /// Needs the rotated footprint to leave 20 mm on every side and its bottom to lie within 2 mm of
 /// the slab top. Example: a 600×500 hob centred on a 1000×600 slab gives 300+20 ≤ 500 and 250+20 ≤
 /// 300, so it fits; turned 90°, its depth becomes 600 and 320 &gt; 300 fails.
 /// </summary>
 public static bool Fits(SceneObject h,LocalApplianceRequest r)
 {
  if(!IsSlab(h)) return false;
  var p=Local(h,r.Position);
  double a=(r.Angle-h.Rotation[2])*Math.PI/180,w=Math.Abs(Math.Cos(a))*r.Size[0]+Math.Abs(Math.Sin(a))*r.Size[1],d=Math.Abs(Math.Sin(a))*r.Size[0]+Math.Abs(Math.Cos(a))*r.Size[1];
  return Math.Abs(p[0])+w/2+20<=h.Size[0]/2&&Math.Abs(p[1])+d/2+20<=h.Size[1]/2&&Math.Abs(p[2]-h.Size[2])<2;
 }
 /// <summary>
 /// Replaces the host slab with up to four strips around a hole of 84%×70% of a sink's footprint or
 /// 94%×90% of a hob's, for example 504×350 for a 600×500 sink. The left and right strips span the
 /// full depth, the front and back strips only the hole's width, and strips under 1 mm are skipped.
 /// </summary>
 static void Cut(Scene scene,SceneObject host,LocalApplianceRequest r)
 {
  if(!Fits(host,r))throw new IOException("Select a solid rectangular countertop section with at least 20 mm space around the appliance. Existing or shaped cutouts need a separate fit review.");
  // The hole is cut axis-aligned in the slab frame, so the relative angle must be a multiple of
  // 90°.
  double difference=(r.Angle-host.Rotation[2])%180;
  if(Math.Abs(difference)>.001&&Math.Abs(Math.Abs(difference)-180)>.001&&Math.Abs(Math.Abs(difference)-90)>.001) throw new IOException("Align the appliance with the countertop before creating its opening.");
  double cut=r.Size[0]*(r.Kind=="Sink"?.84:.94),depth=r.Size[1]*(r.Kind=="Sink"?.7:.9);
  // At 90° the appliance's width runs along the slab's depth.
  if(Math.Abs(Math.Abs(difference)-90)<.001){var swap=depth;depth=cut;cut=swap;}
  var local=Local(host,r.Position);double left=-host.Size[0]/2,right=host.Size[0]/2,top=-host.Size[1]/2,bottom=host.Size[1]/2,crop_left=local[0]-cut/2,crop_right=local[0]+cut/2,crop_top=local[1]-depth/2,crop_bottom=local[1]+depth/2;
  scene.Objects.Remove(host);int part=0;
  void Strip(double x,double y,double width,double dpth)
  {if(width<1||dpth<1)return;var p=Copy(host);p.Id=r.Id+"_cut_"+part++;p.Label=host.Label+" cutout strip";p.Size=new[]{width,dpth,host.Size[2]};double angle=host.Rotation[2]*Math.PI/180;p.Position=new[]{host.Position[0]+x*Math.Cos(angle)-y*Math.Sin(angle),host.Position[1]+x*Math.Sin(angle)+y*Math.Cos(angle),host.Position[2]};scene.Objects.Add(p);}
  Strip((left+crop_left)/2,0,crop_left-left,bottom-top);
  Strip((crop_right+right)/2,0,right-crop_right,bottom-top);
  Strip((crop_left+crop_right)/2,(top+crop_top)/2,cut,crop_top-top);
  Strip((crop_left+crop_right)/2,(crop_bottom+bottom)/2,cut,bottom-crop_bottom);
 }
 /// <summary>
 /// Faces that touch within 0.5 mm do not count, and malformed arrays count as overlapping. Tilted
 /// boxes compare the axis-aligned bounds of their corners; otherwise the Z ranges are tested from
 /// the bottom up, then the footprints by separating axes along both boxes' edges.
 /// </summary>
 public static bool Overlaps(SceneObject a, SceneObject b)
 {
  if(a.Position.Length!=3||b.Position.Length!=3||a.Size.Length!=3||b.Size.Length!=3)return true;
  if(Math.Abs(a.Rotation[0])+Math.Abs(a.Rotation[1])+Math.Abs(b.Rotation[0])+Math.Abs(b.Rotation[1])>.001)
  {
   var pa=WallFaceSections.Corners(a).ToArray();var pb=WallFaceSections.Corners(b).ToArray();
   if(pa.Min(p=>p.X)<pb.Max(p=>p.X)-.5&&pa.Max(p=>p.X)>pb.Min(p=>p.X)+.5&&
      pa.Min(p=>p.Y)<pb.Max(p=>p.Y)-.5&&pa.Max(p=>p.Y)>pb.Min(p=>p.Y)+.5&&
      pa.Min(p=>p.Z)<pb.Max(p=>p.Z)-.5&&pa.Max(p=>p.Z)>pb.Min(p=>p.Z)+.5)return true;
   return false;
  }
  if(Math.Abs(a.Position[2]+a.Size[2]/2-(b.Position[2]+b.Size[2]/2))>=(a.Size[2]+b.Size[2])/2-.5)return false;
  double ar=a.Rotation[2]*Math.PI/180,br=b.Rotation[2]*Math.PI/180;
  // Example: unrotated 600-wide boxes at X 0 and X 600 give a distance of 600 ≥ 599.5, so they are
  // separate.
  foreach(var axis in new[]{ar,ar+Math.PI/2,br,br+Math.PI/2})
  {
   double distance=Math.Abs((a.Position[0]-b.Position[0])*Math.Cos(axis)+(a.Position[1]-b.Position[1])*Math.Sin(axis)),
    lengthA=(Math.Abs(Math.Cos(ar-axis))*a.Size[0]+Math.Abs(Math.Sin(ar-axis))*a.Size[1])/2,
    lengthB=(Math.Abs(Math.Cos(br-axis))*b.Size[0]+Math.Abs(Math.Sin(br-axis))*b.Size[1])/2;
   if(distance>=lengthA+lengthB-.5)return false;
  }
  return true;
 }
 public static Scene Create(Scene source, LocalApplianceRequest r)
 {
  var parts=Parts(r);var scene=Copy(source);
  if(scene.Objects.Any(o=>o.AssemblyId==r.Id||o.Id.StartsWith(r.Id+"_")))throw new IOException("This appliance is already placed.");
  if(r.Kind is "Sink" or "Hob")
  {
   var host=scene.Objects.SingleOrDefault(o=>o.Id==r.HostId)??throw new IOException("Select the countertop for this sink or hob.");
   // The slab is removed here, before the overlap loop, so the parts are tested against the cut
   // strips rather than the slab they sit in.
   Cut(scene,host,r);
  }
  if(r.Kind=="Chimney")
  {
   // The chimney must share the glass X/Y within 1 mm, be parallel to it, sit 600–900 mm above the
   // glass top and be at least as wide as the glass.
   var glass=scene.Objects.SingleOrDefault(o=>o.Id==r.HostId&&o.Label=="Hob glass")??throw new IOException("Select the glass top of a ready hob to align the chimney.");
   if(Math.Abs(r.Position[0]-glass.Position[0])>1||Math.Abs(r.Position[1]-glass.Position[1])>1
    ||Math.Abs(Math.Sin((r.Angle-glass.Rotation[2])*Math.PI/180))>.001)
    throw new IOException("The chimney must stay centred above the selected hob.");
   double gap=r.Position[2]-(glass.Position[2]+glass.Size[2]);
   if(gap<600||gap>900)throw new IOException("Use a chimney gap of 600–900 mm above the hob; check the manufacturer's required clearance.");
   if(r.Size[0]<glass.Size[0])throw new IOException("The chimney must be at least as wide as the hob.");
  }
  foreach(var p in parts)
   foreach(var o in scene.Objects)
    if(Overlaps(p,o))throw new IOException(r.Kind+" overlaps "+o.DisplayLabel+". Move it, change its size, or clear that space first.");
  scene.Objects.AddRange(parts);scene.Validate();return scene;
 }
 /// <summary>
 /// Without markers the same instance is returned; otherwise all markers are removed from the copy
 /// first, so they never count as overlaps.
 /// </summary>
 public static Scene ExpandInitial(Scene source)
 {
  var markers=source.Objects.Where(o=>o.Label.StartsWith("Local appliance:",StringComparison.Ordinal)).ToArray();
  if(markers.Length==0)return source;
  var target=Copy(source);target.Objects.RemoveAll(o=>o.Label.StartsWith("Local appliance:",StringComparison.Ordinal));
  // Chimneys go last so the "Hob glass" lookup sees objects placed by earlier Create calls.
  foreach(var marker in markers.OrderBy(m=>m.Label.EndsWith("Chimney")?1:0))
  {
   string kind=marker.Label["Local appliance:".Length..].Trim();
   var r=new LocalApplianceRequest{Kind=kind,Id="appliance_"+marker.Id[..Math.Min(32,marker.Id.Length)],Size=marker.Size.ToArray(),Position=marker.Position.ToArray(),Angle=marker.Rotation[2]};
   if(Math.Abs(marker.Rotation[0])+Math.Abs(marker.Rotation[1])>.001)throw new IOException("Please clarify: Appliance placement must be upright.");
   // A sink marker lies below the countertop, so Z is raised to the marker's top, the surface
   // height Fits expects.
   if(kind=="Sink")r.Position[2]+=r.Size[2];
   if(kind is "Sink" or "Hob")
   {
    var hosts=target.Objects.Where(o=>Fits(o,r)).ToArray();
    if(hosts.Length!=1)throw new IOException("Please clarify: The "+kind+" needs one clear rectangular countertop section. Confirm its position and size.");
    r.HostId=hosts[0].Id;
   }
   else if(kind=="Chimney")
   {
    var hosts=target.Objects.Where(o=>o.Label=="Hob glass"&&Math.Abs(o.Position[0]-r.Position[0])<1&&Math.Abs(o.Position[1]-r.Position[1])<1).ToArray();
    if(hosts.Length!=1)throw new IOException("Please clarify: Identify the hob directly under the chimney.");
    r.HostId=hosts[0].Id;
   }
   // Each Create returns a new scene; an IOException from any marker is rethrown with a "Please
   // clarify:" prefix and abandons the expansion.
   try{target=Create(target,r);}catch(IOException exception){throw new IOException("Please clarify: "+exception.Message,exception);}
  }
  return target;
 }
}
