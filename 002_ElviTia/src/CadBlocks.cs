/*
 * Validates and fingerprints the plan outlines of scene objects, reads a parenthesised CAD entity
 * listing into 2D preview segments in millimetres, and supplies camera frame and lens math for the
 * 3D view. Validate rejects outline or detail points that are out of range, an outline with no
 * area, and an outline whose edges cross. Changes widens the base object diff so that objects
 * whose label or plan geometry changed are rebuilt instead of kept. Read splits the listing into
 * main entities and named block definitions; EmitLine then draws each main entity and recurses
 * into inserts, passing each insert's mapping down as the transform for the block's children.
 * CameraLens keeps a shift value on a perspective camera and, when it is non-zero, replaces the
 * camera with a matrix camera whose projection is offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ElviTia;

public sealed record CadBuildReceipt(string Geometry, string ModelStamp, string BaseStamp);
public static class CadAgentGeometry {
 public static string Fingerprint(Scene s) {
  return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(CompactPlanning.Encode(new { s.Objects, s.CadBlockEdits }))));
 }
 public static void Validate(SceneObject o) {
  // Each point must be a finite XY pair inside [-0.5,0.5], and there must be between minimum and
  // 256 points.
  static void Points(double[][] pts, int minimum){ if(pts==null || pts.Length<minimum || pts.Length>256 || pts.Any(p=>p==null||p.Length!=2||p.Any(q=>!double.IsFinite(q)||q<-.5||q>.5))) throw new InvalidDataException("Plan points must be normalized XY pairs inside [-0.5,0.5]."); }
  // Z part of (s−r)×(t−r); its sign tells which side of the line r→s the point t lies on.
  static double Cross(double[] r,double[] s,double[] t) => (s[0]-r[0])*(t[1]-r[1])-(s[1]-r[1])*(t[0]-r[0]);
  if(o.PlanOutline==null || o.PlanDetails==null || o.PlanOutline.Length>256 || o.PlanDetails.Length>256) throw new InvalidDataException("Invalid plan geometry.");
  // An empty outline is allowed. Otherwise the shoelace sum gives twice the signed area: for
  // (0,0),(0.5,0),(0,0.5) it is 0+0.25+0 = 0.25, which passes.
  if(o.PlanOutline.Length!=0) { Points(o.PlanOutline,3); double area=0; for(int i=0;i<o.PlanOutline.Length;i++){var a=o.PlanOutline[i];var b=o.PlanOutline[(i+1)%o.PlanOutline.Length];area+=a[0]*b[1]-b[0]*a[1];} if(Math.Abs(area)<.00000001) throw new InvalidDataException("Plan outline has zero area."); }
  foreach(var detail in o.PlanDetails) Points(detail,2);
  var outline=o.PlanOutline;
  // Edges that share a vertex are skipped, including the last edge and the first edge, which meet
  // where the outline wraps.
  for(int i=0;i<outline.Length;i++)for(int j=i+1;j<outline.Length;j++){ if(j==i+1||(i==0&&j==outline.Length-1))continue;
   var a=outline[i];var b=outline[(i+1)%outline.Length];var c=outline[j];var d=outline[(j+1)%outline.Length];
   // Both products must be strictly negative, so touching or collinear edges give zero and are not
   // rejected.
   if(Cross(a,b,c)*Cross(a,b,d)<0&&Cross(c,d,a)*Cross(c,d,b)<0)throw new InvalidDataException("Plan outline crosses itself.");
  }
 }
 /// <summary>
 /// Normalized points are scaled by the object's Size before FurniturePlanDetails.World maps them.
 /// </summary>
 public static Point[] World(SceneObject o,double[][] points)=>points.Select(p=>FurniturePlanDetails.World(o,p[0]*o.Size[0],p[1]*o.Size[1])).ToArray();
 public static ObjectChanges Changes(Scene? previous,Scene next){
  var result=ObjectChanges.Create(previous,next);
  if(previous!=null){
   // Arrays are compared through their JSON text, so equal contents count as unchanged. Objects
   // that have no old match are left as ObjectChanges.Create put them.
   var changed=next.Objects.Where(o=>previous.Objects.Any(old=>old.Id==o.Id&&(old.Label!=o.Label||Json.Encode(old.PlanOutline)!=Json.Encode(o.PlanOutline)||Json.Encode(old.PlanDetails)!=Json.Encode(o.PlanDetails)))).Select(o=>o.Id).ToArray();
   result.KeepIds=result.KeepIds.Except(changed).ToArray();result.BuildIds=result.BuildIds.Union(changed).ToArray();
  }
  return result;
 }
}

/// <summary>
/// Reads the lines, circles, arcs, polylines and nested block inserts of a CAD
/// listing into 2D preview segments in millimetres. Entities it cannot draw
/// (other entity types, tilted extrusions, missing blocks, array inserts,
/// sampled blocks and too deep nesting) are counted in <see cref="Unsupported"/>.
/// </summary>
public sealed class CadPreviewGeometry {
 /// <summary>
 /// Matches numbers such as "42", ".5" and "-1.5e3".
 /// </summary>
 const string Num = @"[-+]?(?:\d*\.)?\d+(?:[eE][-+]?\d+)?";
 public int Unsupported { get; private set; }

 static double Parse(string n) => double.Parse(n, CultureInfo.InvariantCulture);

 static string Text(string s, int c) {
  // Reads the quoted string of a "(c . "…")" pair, or "" when it is absent.
  var match = Regex.Match(s, @"\(" + c + @" \. ""([^""]*)""\)");
  return match.Success ? match.Groups[1].Value : "";
 }

 static double Value(string s, int c, double fallback = 0) {
  var match = Regex.Match(s, @"\(" + c + @" \. (" + Num + @")\)");
  return match.Success ? Parse(match.Groups[1].Value) : fallback;
 }

 static Point PointAt(string s, int c) {
  // Reads X and Y after the code and ignores any Z. Returns (0,0) when the code is absent.
  var match = Regex.Match(s, @"\(" + c + @"\s+(" + Num + @")\s+(" + Num + @")");
  return match.Success ? new Point(Parse(match.Groups[1].Value), Parse(match.Groups[2].Value)) : default;
 }

 public static CadPreviewGeometry Read(string cad, OutputUnits units) {
  var result = new CadPreviewGeometry();
  var main = new List<string>();
  // Block names are matched without regard to case, and a later BLOCK with the same name replaces
  // the earlier one.
  var blocks = new Dictionary<string, (Point Base, List<string> Lines)>(StringComparer.OrdinalIgnoreCase);
  // Entity lines before the "BLOCK DEFINITIONS" header are main entities. After it, each BLOCK
  // line opens a definition with its base point, and the lines that follow, except ENDBLK, are
  // added to it.
  string? current = null; bool inBlocks = false;
  foreach (var raw in cad.Split('\n')) {
   var trimmed = raw.Trim();
   if (trimmed.StartsWith("BLOCK DEFINITIONS", StringComparison.Ordinal)) inBlocks = true;
   else if (trimmed.StartsWith("AAI_BLOCK_SAMPLED", StringComparison.Ordinal)) result.Unsupported++;
   else if (trimmed.StartsWith("((", StringComparison.Ordinal)) {
    var kind = Text(trimmed, 0);
    if (!inBlocks) main.Add(trimmed);
    else if (kind == "BLOCK") { current = Text(trimmed, 2); blocks[current] = (PointAt(trimmed, 10), []); }
    else if (current != null && kind != "ENDBLK") blocks[current].Lines.Add(trimmed);
   }
  }
  foreach (var line in main) EmitLine(line, units, result, blocks, p => Transform(p, units), 0);
  return result;
 }

 /// <summary>
 /// With a factor of 10, the point (1.5, 2) becomes (15, 20).
 /// </summary>
 static Point Transform(Point p, OutputUnits units)
  => new(p.X * units.MillimetersPerUnit, p.Y * units.MillimetersPerUnit);

 static void EmitLine(string line, OutputUnits units, CadPreviewGeometry result, Dictionary<string,(Point Base,List<string> Lines)> blocks, Func<Point, Point> transform, int depth) {
  // Depth beyond 12 or the 200,000-segment cap stops recursion, and the entity is counted instead
  // of drawn.
  if (depth > 12 || result.Segments.Count >= 200_000) { result.Unsupported++; return; }
  if (Text(line,8).StartsWith("AAI_2D_", StringComparison.Ordinal)) return;
  var normal=Regex.Match(line,@"\(210\s+("+Num+@")\s+("+Num+@")\s+("+Num+@")");
  // A missing extrusion normal is accepted. Any normal other than (0,0,1), within 1e-8, counts as
  // unsupported.
  if (normal.Success && (Math.Abs(Parse(normal.Groups[1].Value))+Math.Abs(Parse(normal.Groups[2].Value))>1e-8 || Math.Abs(Parse(normal.Groups[3].Value)-1)>1e-8)) { result.Unsupported++; return; }
  var type=Text(line,0);
  // Segments with a non-finite coordinate, or beyond the cap, are dropped silently.
  void Add(Point a,Point b){ if(result.Segments.Count<200_000 && double.IsFinite(a.X)&&double.IsFinite(a.Y)&&double.IsFinite(b.X)&&double.IsFinite(b.Y)) result.Segments.Add((a,b)); }
  // Uses about 24 pieces per radian, clamped to 2..192, so a full circle gets 151. Every point is
  // transformed, which keeps scaled inserts correct.
  void CircleSegments(Point c,double r,double start,double sweep){ var n=Math.Clamp((int)Math.Ceiling(Math.Abs(sweep)*24),2,192); var prev=transform(new Point(c.X+r*Math.Cos(start),c.Y+r*Math.Sin(start))); for(int i=1;i<=n;i++){ var a=start+sweep*i/n; var p=transform(new Point(c.X+r*Math.Cos(a),c.Y+r*Math.Sin(a))); Add(prev,p); prev=p; } }
  if (type=="LINE") Add(transform(PointAt(line,10)),transform(PointAt(line,11)));
  else if (type=="CIRCLE") CircleSegments(PointAt(line,10),Value(line,40),0,Math.PI*2);
  else if (type=="ARC") { double a=Value(line,50),b=Value(line,51); var sweep=b-a; while(sweep<=0)sweep+=Math.PI*2; CircleSegments(PointAt(line,10),Value(line,40),a,sweep); }
  else if (type=="LWPOLYLINE") {
   var pts=new List<(Point P,double Bulge)>();
   // A code-42 bulge is attached to the vertex read just before it.
   foreach(Match m in Regex.Matches(line,@"\((10|42) (?:\. )?([^)]*)\)")) {
    if(m.Groups[1].Value=="10"){ var nums=Regex.Matches(m.Groups[2].Value,Num); if(nums.Count>=2)pts.Add((new Point(Parse(nums[0].Value),Parse(nums[1].Value)),0)); }
    else if(pts.Count>0) pts[^1]=(pts[^1].P,Parse(m.Groups[2].Value));
   }
   // If bit 1 of code 70 is set, the polyline is closed and the last vertex joins the first.
   // Otherwise there are count−1 edges.
   int count=pts.Count, stop=((int)Value(line,70)&1)!=0?count:count-1;
   for(int i=0;i<stop;i++){ var a=pts[i]; var b=pts[(i+1)%count].P; double dx=b.X-a.P.X,dy=b.Y-a.P.Y,chord=Math.Sqrt(dx*dx+dy*dy);
    // The bulge gives sweep = 4·atan(bulge) and radius = chord(1+b²)/(4|b|). With bulge 1 and
    // chord 2, sag is 0, the radius is 1, the centre is the chord midpoint, and the sweep is π.
    if(Math.Abs(a.Bulge)<1e-9 || chord<1e-9)Add(transform(a.P),transform(b));else{ double sag=chord*(1-a.Bulge*a.Bulge)/(4*a.Bulge); var center=new Point((a.P.X+b.X)/2-dy/chord*sag,(a.P.Y+b.Y)/2+dx/chord*sag); double r=chord*(1+a.Bulge*a.Bulge)/(4*Math.Abs(a.Bulge)); double start=Math.Atan2(a.P.Y-center.Y,a.P.X-center.X),sweep=4*Math.Atan(a.Bulge); CircleSegments(center,r,start,sweep); }
   }
  }
  else if (type=="INSERT") {
   // An insert of an unknown block draws nothing and is counted.
   if(!blocks.TryGetValue(Text(line,2),out var definition)){result.Unsupported++;return;}
   var origin=PointAt(line,10); double rotation=Value(line,50),sx=Value(line,41,1),sy=Value(line,42,1);
   // A point is offset from the block base, scaled, rotated, moved to the insert origin, and then
   // mapped by the parent transform, so nested inserts compose outward.
   Point map(Point pt){ var lx=(pt.X-definition.Base.X)*sx; var ly=(pt.Y-definition.Base.Y)*sy; return transform(new Point(origin.X+lx*Math.Cos(rotation)-ly*Math.Sin(rotation),origin.Y+lx*Math.Sin(rotation)+ly*Math.Cos(rotation)));}
   foreach(var child in definition.Lines) EmitLine(child,units,result,blocks,map,depth+1);
   // Column or row counts above 1 are drawn once only, and the insert is counted as unsupported.
   if(Value(line,70,1)>1 || Value(line,71,1)>1) result.Unsupported++;
  }
  else if (type!="ENDBLK" && type!="SEQEND") result.Unsupported++;
 }
 public List<(Point A, Point B)> Segments { get; } = [];
}

/// <summary>
/// Built-in camera frame aspect ratios and their pixel sizes.
/// </summary>
public static class CameraFrame {
 public static readonly string[] Options = ["9:16", "1:1", "3:4", "4:3", "16:9"];
 /// <summary>
 /// Unknown names fall back to 4:3.
 /// </summary>
 public static double Aspect(string name) => name switch { "9:16" => .5625, "1:1" => 1, "3:4" => .75, "16:9" => 1.7777777777777777, _ => 1.3333333333333333 };
 public static string Name(double aspect) => Options.FirstOrDefault(n => Math.Abs(Aspect(n) - aspect) < 1e-6) ?? "4:3";
 /// <summary>
 /// Returns the largest rectangle of the given aspect inside the box. For 1000×500 at 16:9, 1000
 /// &gt; 888.9, so the result is (888.9, 500).
 /// </summary>
 public static (double Width, double Height) Fit(double width, double height, double aspect) { width = Math.Max(0, width); height = Math.Max(0, height); return width > height * aspect ? (height * aspect, height) : (width, width / aspect); }
 /// <summary>
 /// The longer side gets the longest value: 9:16 gives (1080, 1920).
 /// </summary>
 public static (int Width, int Height) Pixels(double aspect, int longest = 1920) => aspect >= 1 ? (longest, (int)Math.Round(longest / aspect)) : ((int)Math.Round(longest * aspect), longest);
}

public static class CameraLens {
 public static readonly DependencyProperty ShiftProperty = DependencyProperty.RegisterAttached("Shift", typeof(double), typeof(CameraLens), new(0.0));
 public static double Shift(System.Windows.Media.Media3D.PerspectiveCamera c) => (double)c.GetValue(ShiftProperty);
 public static void Set(System.Windows.Media.Media3D.PerspectiveCamera c, double value) => c.SetValue(ShiftProperty, value);
 public static System.Windows.Media.Media3D.Camera Projection(System.Windows.Media.Media3D.PerspectiveCamera c, double aspect) {
  // With zero shift, the original perspective camera is used unchanged.
  if (Shift(c) == 0) return c;
  var forward = -c.LookDirection; forward.Normalize(); var right = Vector3D.CrossProduct(c.UpDirection, forward); right.Normalize(); var up = Vector3D.CrossProduct(forward, right);
  // View matrix in the row-vector form used by Media3D: the camera basis makes up the columns, and
  // the translation is minus the dot of each axis with the position.
  var t = (Vector3D)c.Position; Matrix3D world = new(right.X,up.X,forward.X,0,right.Y,up.Y,forward.Y,0,right.Z,up.Z,forward.Z,0,-Vector3D.DotProduct(right,t),-Vector3D.DotProduct(up,t),-Vector3D.DotProduct(forward,t),1);
  // 1/tan(half field of view) scales X. WPF's FieldOfView is horizontal and in degrees, so Y is
  // scaled by this value times aspect.
  var tan = 1 / Math.Tan(c.FieldOfView * Math.PI / 360); var near = c.NearPlaneDistance; var far = c.FarPlaneDistance; var shift = Shift(c);
  // The shift term sits in the z row of the Y column, so after the divide by −z every point moves
  // vertically by the same 2·shift·aspect in normalized units, without turning the view.
  Matrix3D projection = new(tan,0,0,0, 0,tan*aspect,0,0, 0,2*shift*aspect,far/(near-far),-1, 0,0,near*far/(near-far),0);
  return new System.Windows.Media.Media3D.MatrixCamera(world,projection);
 }
}
