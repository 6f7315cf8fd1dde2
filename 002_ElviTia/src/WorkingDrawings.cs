/*
 * Turns a scene and one wall face into drawing sheets for each named view, then writes them as
 * SVG, DXF and a printable HTML set. Load and Save keep the drawing document in the project
 * folder, normalising its number format on the way. Build selects parts overlapping the face's
 * depth slab, projects their clipped bounds into sheet coordinates in output units, and adds
 * dimensions, service routes and electrical symbols. Text alignment and label layout run last.
 * Export refreshes part details and reloads electrical data, builds every view, writes per-view
 * files, and appends assembly, detail, route and electrical schedules.
 */
namespace ElviTia;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
public static class WorkingDrawings
{public static readonly string[] Views={"Front elevation","Internal elevation","Plan","Section","Full floor plan"};
/// <summary>
/// Only imperial units get the feet/inch choices; every other unit allows just "Decimal".
/// </summary>
public static string[] FormatsFor(string units)=>units is "Inches" or "Feet"?["Feet / inches","Fractional inches"]:["Decimal"];
/// <summary>
/// A format not allowed for the units falls back to the first option, e.g. Millimeters with
/// "Fractional inches" becomes "Decimal", and Feet with "Decimal" becomes "Feet / inches".
/// </summary>
public static string NormalizeFormat(string units,string format)=>FormatsFor(units).Contains(format)?format:FormatsFor(units)[0];
/// <summary>
/// With no saved file, a fresh document is tied to the current run. Electrical is always reloaded
/// because it is never serialised.
/// </summary>
public static DrawingDocument Load(Project p){var d=File.Exists(p.Resolve("WorkingDrawings/details.json"))?Json.Read<DrawingDocument>(p.Resolve("WorkingDrawings/details.json")):new DrawingDocument{SourceRun=p.CurrentRun};d.Electrical=ElectricalLayout.Load(p);d.Settings.Format=NormalizeFormat(d.Settings.Units.Length>0?d.Settings.Units:ProjectUnits.ForProject(p),d.Settings.Format);return d;}
public static void Save(Project p,DrawingDocument d){d.Settings.Format=NormalizeFormat(d.Settings.Units.Length>0?d.Settings.Units:ProjectUnits.ForProject(p),d.Settings.Format);Directory.CreateDirectory(p.Resolve("WorkingDrawings"));Json.Save(p.Resolve("WorkingDrawings/details.json"),d);}
/// <summary>
/// Bounds indices are [0,1] along the face, [2,3] vertical and [4,5] in depth. A part qualifies
/// when it is not one of the face's own objects, not a wall, and strictly overlaps the face span
/// and the slab from the surface to surface + depth. Its far side must pass the surface by more
/// than 1 mm, so parts merely touching the wall plane are dropped.
/// </summary>
public static(SceneObject Object,double[] Bounds)[]Parts(Scene scene,WallFace face,double depth)=>scene.Objects.Where(o=>!face.ObjectIds.Contains(o.Id)&&o.WallCode.Length==0).Select(o=>(o,MarkedStorage.Bounds(o,face))).Where(x=>x.Item2[5]>face.Area.SurfaceMm+1&&x.Item2[4]<face.Area.SurfaceMm+depth&&x.Item2[1]>face.Area.StartMm&&x.Item2[0]<face.Area.EndMm&&x.Item2[3]>face.Area.BottomMm&&x.Item2[2]<face.Area.TopMm).ToArray();
/// <summary>
/// Finds or creates one detail per non-wall, non-architecture object and overwrites only Name and
/// Dimensions. Hand-entered material, appliance and note fields survive each refresh.
/// </summary>
public static void RefreshDetails(Scene scene,DrawingDocument d,string units){double mm=OutputUnits.For(units).MillimetersPerUnit;foreach(var o in scene.Objects.Where(o=>o.WallCode.Length==0&&o.Category!="architecture")){var detail=d.Details.FirstOrDefault(x=>x.ObjectId==o.Id);if(detail==null){detail=new DrawingDetail{ObjectId=o.Id};d.Details.Add(detail);}detail.Name=o.DisplayLabel;detail.Dimensions=string.Join(" × ",o.Size.Select(v=>TableDimension(v,units,d.Settings.FractionDenominator)));}}
/// <summary>
/// "Full floor plan" ignores face, depth and cut and is delegated entirely to FullPlan.
/// </summary>
public static DrawingSheet Build(Scene scene,WallFace face,string view,string units,double depth,double cut,DrawingDocument d)
{if(view=="Full floor plan")return FullPlan(scene,units,d);
// The cut is measured from the left of the drawing and may sit anywhere from 0 to the face width
// inclusive.
if(!Views.Contains(view)||!double.IsFinite(depth)||depth<=0||!double.IsFinite(cut)||cut<0||cut>face.Area.WidthMm)throw new IOException("Choose a valid view, depth and section position.");
// Section sheets are depth wide, plan sheets are depth tall, and elevations take the face span and
// height; dividing by millimetres-per-unit puts everything in output units. R draws a rectangle as
// four separate lines.
double mm=OutputUnits.For(units).MillimetersPerUnit;var a=face.Area;var sheet=new DrawingSheet{Title=face.Id+" · "+face.Name+" · "+view,Units=units,TextSize=d.Settings.TextSize,Width=(view=="Section"?depth:a.WidthMm)/mm,Height=(view=="Plan"?depth:a.TopMm-a.BottomMm)/mm};double size=Math.Max(sheet.Width,sheet.Height);void R(double x,double y,double w,double h,string layer="MODEL")=>sheet.Lines.AddRange(new[]{new DrawingLine(x,y,x+w,y,layer),new DrawingLine(x+w,y,x+w,y+h,layer),new DrawingLine(x+w,y+h,x,y+h,layer),new DrawingLine(x,y+h,x,y,layer)});
R(0,0,sheet.Width,sheet.Height,"BOUNDARY");var parts=Parts(scene,face,depth);
// Cover rectangles for closed exterior fronts use the same mirrored x as the part rectangles
// (distance back from EndMm), clipped to the face. The last value is the front's depth plane, used
// to decide what each cover hides.
var covers=parts.Where(p=>ElevationVisibility.IsExteriorFront(p.Object)).Select(p=>new ElevationCover(p.Object.Id,(a.EndMm-Math.Min(a.EndMm,p.Bounds[1]))/mm,(a.EndMm-Math.Max(a.StartMm,p.Bounds[0]))/mm,(Math.Max(a.BottomMm,p.Bounds[2])-a.BottomMm)/mm,(Math.Min(a.TopMm,p.Bounds[3])-a.BottomMm)/mm,p.Bounds[5]/mm)).ToArray();
// Internal elevations skip fronts and hardware and any label containing "basket woven". A section
// keeps only parts whose along-face range strictly contains the plane at EndMm − cut, e.g. EndMm
// 3000 and cut 500 put the plane at 2500. Sections map depth to x, plans map depth to y, and start
// remembers where this part's lines begin.
foreach(var(o,b)in parts){if(view=="Internal elevation"&&(ElevationVisibility.RemoveForInternal(o)||o.Label.Contains("basket woven",StringComparison.OrdinalIgnoreCase)))continue;double x0=Math.Max(a.StartMm,b[0]),x1=Math.Min(a.EndMm,b[1]),y0=Math.Max(a.BottomMm,b[2]),y1=Math.Min(a.TopMm,b[3]),d0=Math.Max(a.SurfaceMm,b[4]),d1=Math.Min(a.SurfaceMm+depth,b[5]);if(view=="Section"&&(a.EndMm-cut<b[0]||a.EndMm-cut>b[1]))continue;double x=(view=="Section"?d0-a.SurfaceMm:a.EndMm-x1)/mm,y=(view=="Plan"?d0-a.SurfaceMm:y0-a.BottomMm)/mm,w=(view=="Section"?d1-d0:x1-x0)/mm,h2=(view=="Plan"?d1-d0:y1-y0)/mm;int start=sheet.Lines.Count;R(x,y,w,h2,o.Kind=="asset"?"ASSET_ENVELOPE":"MODEL");
    // Front elevation swaps the four rectangle lines for only the segments the covers leave
    // visible, using this part's own front depth.
    if(view=="Front elevation"){var candidates=sheet.Lines.Skip(start).ToArray();sheet.Lines.RemoveRange(start,sheet.Lines.Count-start);foreach(var line in candidates)sheet.Lines.AddRange(ElevationVisibility.Visible(line,o.Id,b[5]/mm,covers));}}
// Dimensioned parts differ from drawn parts: sections reuse Parts minus internal-removed ones,
// optionally limited to selected ids, while other views defer to the cabinet-detail selection. The
// section filter here is inclusive at the plane edges.
var visible=(view=="Section"?Parts(scene,face,depth).Where(x=>!ElevationVisibility.RemoveForInternal(x.Object)&&(d.Settings.Dimensions!="Selected parts + overall"||d.Settings.SelectedIds.Contains(x.Object.Id))):DrawingCabinetDetails.Parts(scene,face,depth,d.Settings)).Where(x=>view!="Section"||a.EndMm-cut>=x.Bounds[0]&&a.EndMm-cut<=x.Bounds[1]).ToArray();
// Uses the same clipping and projection as the drawn rectangles, giving left, right, bottom and
// top in output units.
var bounds=visible.Select(x=>x.Bounds).Select(b=>new DimensionBounds((view=="Section"?Math.Max(a.SurfaceMm,b[4])-a.SurfaceMm:a.EndMm-Math.Min(a.EndMm,b[1]))/mm,(view=="Section"?Math.Min(a.SurfaceMm+depth,b[5])-a.SurfaceMm:a.EndMm-Math.Max(a.StartMm,b[0]))/mm,(view=="Plan"?Math.Max(a.SurfaceMm,b[4])-a.SurfaceMm:Math.Max(a.BottomMm,b[2])-a.BottomMm)/mm,(view=="Plan"?Math.Min(a.SurfaceMm+depth,b[5])-a.SurfaceMm:Math.Min(a.TopMm,b[3])-a.BottomMm)/mm)).ToArray();
// Parts sharing an AssemblyId merge into one reference box, e.g. carcasses spanning 0–300 and
// 300–600 become 0–600; parts without an assembly stand alone.
var referenceBounds=visible.Zip(bounds,(part,bound)=>(part.Object,bound)).GroupBy(x=>x.Object.AssemblyId.Length>0?x.Object.AssemblyId:x.Object.Id).Select(g=>new DimensionBounds(g.Min(x=>x.bound.Left),g.Max(x=>x.bound.Right),g.Min(x=>x.bound.Bottom),g.Max(x=>x.bound.Top))).ToArray();
// When service dimensioning is active, ordinary part dimensions are left off entirely.
if(!ServiceDrawingDimensions.Active(d.Settings)){if(view=="Plan")PlanDrawingDimensions.Add(sheet,bounds,d.Settings,mm);else OuterDrawingDimensions.Add(sheet,bounds,d.Settings,mm,referenceBounds);}
if(!ServiceDrawingDimensions.Active(d.Settings)&&new[]{"Front elevation","Internal elevation"}.Contains(view))DrawingCabinetDetails.AddReferences(sheet,scene,face,depth,d.Settings,mm);
// Route points are divided by millimetres-per-unit and used directly as sheet coordinates. Each
// route is a polyline labelled at its first point, and a bad point throws before any later route
// is drawn.
if(new[]{"Front elevation","Internal elevation"}.Contains(view))foreach(var r in d.Routes.Where(r=>r.FaceId==face.Id)){if(r.Points.Any(p=>p.Length!=2||p.Any(v=>!double.IsFinite(v))))throw new IOException("Invalid service route coordinates.");for(int i=1;i<r.Points.Count;i++)sheet.Lines.Add(new(r.Points[i-1][0]/mm,r.Points[i-1][1]/mm,r.Points[i][0]/mm,r.Points[i][1]/mm,"SERVICES"));if(r.Points.Count>0)sheet.Texts.Add(new(r.Points[0][0]/mm,r.Points[0][1]/mm,$"{r.Name} · {r.Service} · {r.Verification}","SERVICES",0));}
if(new[]{"Front elevation","Internal elevation"}.Contains(view))foreach(var e in d.Electrical.Where(b=>b.FaceId==face.Id))ElectricalLayout.Symbol(sheet,e,e.X/mm,e.Height/mm,mm,0);
// Plan view has no height axis, so boards sit on a fixed 43 mm offset from the wall surface.
if(view=="Plan")foreach(var e in d.Electrical.Where(b=>b.FaceId==face.Id))ElectricalLayout.Symbol(sheet,e,e.X/mm,43/mm,mm,0);
// An object's along-face coordinate comes from rotating its position by the face normal, then
// mirroring from EndMm. Its y is the depth along the normal in plan, or Position[2] plus half
// Size[2] in elevation.
if(d.Settings.Dimensions=="Electrical"&&new[]{"Plan","Front elevation","Internal elevation"}.Contains(view))ElectricalPlanner.Links(sheet,scene,d.Electrical.Where(b=>b.FaceId==face.Id),b=>(b.X/mm,view=="Plan"?43/mm:b.Height/mm),o=>((a.EndMm-(o.Position[0]*face.Normal[1]-o.Position[1]*face.Normal[0]))/mm,view=="Plan"?(o.Position[0]*face.Normal[0]+o.Position[1]*face.Normal[1]-a.SurfaceMm)/mm:(o.Position[2]+o.Size[2]/2-a.BottomMm)/mm));
ServiceDrawingDimensions.Add(sheet,d,face,view,mm);
DrawingTextAlignment.Apply(sheet,d.Settings);
// Alignment and layout run after all text is added so they see every label. The key combines view,
// face, depth and cut, with round-trip invariant formatting so it is the same in every culture.
DrawingLabelLayout.Apply(sheet,d.Settings,view+"|"+face.NameKey+"|"+face.Id+"|"+depth.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+"|"+cut.ToString("R",System.Globalization.CultureInfo.InvariantCulture));return sheet;}
/// <summary>
/// Drops a leading zero-feet part, e.g. 300 mm in Feet / inches reads "11 13/16″" instead of "0′ 11
/// 13/16″".
/// </summary>
public static string DimensionLabel(double mm,string units,string format,int denominator=16){var value=Format(mm,units,format,denominator);return value.StartsWith("0′ ",StringComparison.Ordinal)?value[3..]:value;}
/// <summary>
/// Imperial values round to the nearest 1/den inch and then reduce the fraction. For example 1000
/// mm at 16ths is 39.37 in → 630 sixteenths → 3 ft, 54 left → 3 in and 6/16, reduced to 3/8, giving
/// "3′ 3 3/8″". Decimal output is rounded to two places with a unit suffix.
/// </summary>
public static string Format(double mm,string units,string format,int denominator=16){format=NormalizeFormat(units,format);if(format=="Feet / inches"||format=="Fractional inches"){int den=new[]{1,2,4,8,16,32,64}.Contains(denominator)?denominator:16;long q=(long)Math.Round(mm/25.4*den,MidpointRounding.AwayFromZero);long ft=format=="Feet / inches"?q/(12*den):0;long rest=q-ft*12*den,inch=rest/den,num=rest%den,d=den;while(num>0&&num%2==0){num/=2;d/=2;}return(format=="Feet / inches"?ft+"′ ":"")+inch+(num>0?" "+num+"/"+d:"")+"″";}return N(Math.Round(mm/OutputUnits.For(units).MillimetersPerUnit,2))+" "+(units=="Millimeters"?"mm":units=="Centimeters"?"cm":units=="Meters"?"m":units=="Feet"?"′":"″");}
/// <summary>
/// Drops ceilings and floor slabs or finishes (case-insensitive label match), and throws if nothing
/// remains. The minimum corner becomes the origin, so every plan coordinate is non-negative.
/// </summary>
public static DrawingSheet FullPlan(Scene scene,string units,DrawingDocument d)
{double mm=OutputUnits.For(units).MillimetersPerUnit;var objects=scene.Objects.Where(o=>!Regex.IsMatch(o.Label,"(?i)ceiling|floor slab|floor finish")).Select(o=>(o,Corners:WallFaceSections.Corners(o))).ToArray();if(objects.Length==0)throw new IOException("No plan geometry available.");double x0=objects.Min(p=>p.Corners.Min(c=>c.X)),y0=objects.Min(p=>p.Corners.Min(c=>c.Y));var s=new DrawingSheet{Title="Full floor plan · all walls and furniture footprints",Units=units,TextSize=d.Settings.TextSize,Width=(objects.Max(p=>p.Corners.Max(c=>c.X))-x0)/mm,Height=(objects.Max(p=>p.Corners.Max(c=>c.Y))-y0)/mm};
// Each footprint is closed through corners 0, 4, 6, 2 back to 0. Wall objects go on WALLS, and
// selected parts get a width × depth label at their minimum corner.
foreach(var p in objects){var o=p.o;var c=p.Corners;var edges=new[]{0,4,6,2,0};for(int i=1;i<edges.Length;i++)s.Lines.Add(new DrawingLine((c[edges[i-1]].X-x0)/mm,(c[edges[i-1]].Y-y0)/mm,(c[edges[i]].X-x0)/mm,(c[edges[i]].Y-y0)/mm,o.WallCode.Length>0?"WALLS":"MODEL"));if(d.Settings.Dimensions=="Selected parts + overall"&&d.Settings.SelectedIds.Contains(o.Id))s.Texts.Add(new DrawingText((c.Min(v=>v.X)-x0)/mm,(c.Min(v=>v.Y)-y0)/mm,Format(o.Size[0],units,d.Settings.Format,d.Settings.FractionDenominator)+" × "+Format(o.Size[1],units,d.Settings.Format,d.Settings.FractionDenominator),"DIMENSIONS",0));}
// The depth passed is the larger sheet side in millimetres, so each face's slab reaches across the
// whole plan; parts seen from several faces are kept once by Id.
var cabinetParts=WallFaces.All(scene).Where(face=>face.Area!=null).SelectMany(face=>DrawingCabinetDetails.Parts(scene,face,Math.Max(s.Width,s.Height)*mm,d.Settings)).Select(p=>p.Item1).DistinctBy(o=>o.Id).ToArray();
var partSource=d.Settings.Dimensions=="Selected parts + overall"?objects.Select(p=>p.o).Where(o=>d.Settings.SelectedIds.Contains(o.Id)).ToArray():cabinetParts;
// Walls and architecture are never dimensioned, even when selected.
var bounds=partSource.Where(o=>o.WallCode.Length==0&&o.Category!="architecture").Select(o=>WallFaceSections.Corners(o)).Select(c=>new DimensionBounds((c.Min(v=>v.X)-x0)/mm,(c.Max(v=>v.X)-x0)/mm,(c.Min(v=>v.Y)-y0)/mm,(c.Max(v=>v.Y)-y0)/mm)).ToArray();
if(!ServiceDrawingDimensions.Active(d.Settings)&&bounds.Length>0)PlanDrawingDimensions.Add(s,bounds,d.Settings,mm,PlanInteriorBounds.Resolve(scene,x0,y0,mm,bounds));
// Boards on faces without an area are skipped. The symbol is rotated to the wall direction derived
// from the face normal.
foreach(var board in d.Electrical){var f=WallFaces.All(scene).FirstOrDefault(w=>w.Id==board.FaceId&&w.Area!=null);if(f is null)continue;var p=ElectricalLayout.Position(board,f);ElectricalLayout.Symbol(s,board,(p.X-x0)/mm,(p.Y-y0)/mm,mm,Math.Atan2(f.Normal[0],-f.Normal[1]));}
if(d.Settings.Dimensions=="Electrical"){var boards=d.Electrical.Where(b=>WallFaces.All(scene).Any(w=>w.Id==b.FaceId&&w.Area!=null)).ToArray();ElectricalPlanner.Links(s,scene,boards,b=>{var p=ElectricalLayout.Position(b,WallFaces.All(scene).First(w=>w.Id==b.FaceId));return((p.X-x0)/mm,(p.Y-y0)/mm);},o=>((o.Position[0]-x0)/mm,(o.Position[1]-y0)/mm));}
// In service mode every face with an area adds its service dimensions, offset by the plan origin.
if(ServiceDrawingDimensions.Active(d.Settings))foreach(var f in WallFaces.All(scene).Where(w=>w.Area!=null))ServiceDrawingDimensions.Add(s,d,f,"Full floor plan",mm,x0,y0);
DrawingTextAlignment.Apply(s,d.Settings);
DrawingLabelLayout.Apply(s,d.Settings,"Full floor plan");return s;}
/// <summary>
/// Invariant culture with at most four decimals, trailing zeros dropped, e.g. 12.50000 → "12.5".
/// </summary>
static string N(double v)=>v.ToString("0.####",System.Globalization.CultureInfo.InvariantCulture);
/// <summary>
/// The viewBox grows by the sheet margins, and y is flipped as Height − y because SVG y grows
/// downward. Line colour follows layer, and stroke width is one twelfth of the label height.
/// </summary>
public static string Svg(DrawingSheet s){double t=s.LabelHeight;var b=new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"{N(-s.LeftMargin)} {N(-s.TopMargin)} {N(s.Width+s.LeftMargin+s.RightMargin)} {N(s.Height+s.TopMargin+s.BottomMargin)}\"><rect x=\"{N(-s.LeftMargin)}\" y=\"{N(-s.TopMargin)}\" width=\"{N(s.Width+s.LeftMargin+s.RightMargin)}\" height=\"{N(s.Height+s.TopMargin+s.BottomMargin)}\" fill=\"white\"/>");foreach(var l in s.Lines)b.Append($"<line x1=\"{N(l.X1)}\" y1=\"{N(s.Height-l.Y1)}\" x2=\"{N(l.X2)}\" y2=\"{N(s.Height-l.Y2)}\" stroke=\"{(l.Layer=="ELECTRICAL"?"#007f78":l.Layer=="SERVICES"?"#bf3030":l.Layer=="DIMENSIONS"?"#236a90":"#555")}\" stroke-width=\"{N(t/12)}\"/>");
// Labels are centred on their point, and a white stroke painted under the fill gives a halo over
// lines. Values are HTML-encoded.
foreach(var text in s.Texts)b.Append($"<text x=\"{N(text.X)}\" y=\"{N(s.Height-text.Y)}\" transform=\"rotate({N(-text.Angle)} {N(text.X)} {N(s.Height-text.Y)})\" dominant-baseline=\"middle\" font-size=\"{N(t)}\" text-anchor=\"middle\" paint-order=\"stroke\" stroke=\"white\" stroke-width=\"{N(t/4)}\" font-family=\"Arial\">{WebUtility.HtmlEncode(text.Value)}</text>");
return b.Append("</svg>").ToString();}
public static string Dxf(DrawingSheet s)
{var b=new StringBuilder();void P(int code,object value){b.Append(code).Append('\n').Append(value).Append('\n');}
// The header states an AC1015 drawing and sets $INSUNITS to the units' CAD code.
P(0,"SECTION");P(2,"HEADER");P(9,"$ACADVER");P(1,"AC1015");P(9,"$INSUNITS");P(70,OutputUnits.For(s.Units).CadCode);P(0,"ENDSEC");
P(0,"SECTION");P(2,"ENTITIES");foreach(var l in s.Lines){P(0,"LINE");P(8,l.Layer);P(10,N(l.X1));P(20,N(l.Y1));P(30,0);P(11,N(l.X2));P(21,N(l.Y2));P(31,0);}
// Horizontal 1 and vertical 2 centre the text on the second point, which repeats the first.
// Characters above 127 become \U+XXXX escapes, and line breaks turn into spaces because TEXT is
// single-line.
foreach(var t in s.Texts){P(0,"TEXT");P(8,t.Layer);P(10,N(t.X));P(20,N(t.Y));P(30,0);P(40,N(s.LabelHeight));P(50,N(t.Angle));P(72,1);P(73,2);P(11,N(t.X));P(21,N(t.Y));P(31,0);P(1,string.Concat(t.Value.Select(c=>c<=127?c.ToString():"\\U+"+((int)c).ToString("X4"))).Replace("\r"," ").Replace("\n"," "));}
P(0,"ENDSEC");P(0,"EOF");return b.ToString();}
public sealed record AssemblyRow(int Item,string Name,string Width,string Height,string Depth);
/// <summary>
/// Imperial units go through DrawingSizeText; every other unit uses decimal output, for which the
/// precision argument has no effect.
/// </summary>
public static string TableDimension(double mm,string units,int precision)=>units=="Inches"||units=="Feet"?DrawingSizeText.Format(mm,units,precision):Format(mm,units,"Decimal",precision);
/// <summary>
/// Only parts with an AssemblyId are listed. Sizes come from unclipped bounds across each group,
/// and items are numbered 1, 2, … in group order.
/// </summary>
public static AssemblyRow[] Assemblies(Scene scene,WallFace face,string units,double depth,int precision=16)
{double mm=OutputUnits.For(units).MillimetersPerUnit;int item=0;return Parts(scene,face,depth).Where(x=>x.Object.AssemblyId.Length>0).GroupBy(x=>x.Object.AssemblyId).Select(g=>new AssemblyRow(++item,CustomerCopy.Clean(g.First().Object.AssemblyName),TableDimension(g.Max(x=>x.Bounds[1])-g.Min(x=>x.Bounds[0]),units,precision),TableDimension(g.Max(x=>x.Bounds[3])-g.Min(x=>x.Bounds[2]),units,precision),TableDimension(g.Max(x=>x.Bounds[5])-g.Min(x=>x.Bounds[4]),units,precision))).ToArray();}
/// <summary>
/// The export folder name adds six random hex characters to the timestamp, so two exports in the
/// same second do not collide.
/// </summary>
public static string Export(Project p,Scene scene,WallFace face,DrawingDocument d,string units,double depth,double cut)
{string H(string v)=>WebUtility.HtmlEncode(v);RefreshDetails(scene,d,units);d.Electrical=ElectricalLayout.Load(p);var folder=p.Resolve("WorkingDrawings/Exports/"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..6]);Directory.CreateDirectory(folder);
var html=new StringBuilder("<!doctype html><meta charset=utf-8><title>Console 3D working drawings (Beta)</title><style>body{font:13px Arial;margin:24px}.titleblock{display:grid;grid-template-columns:1fr 1fr 1fr;border:1px solid #333;margin-top:3mm;font-size:11px;min-height:25mm}.titleblock>div{padding:2mm;border-right:1px solid #333;white-space:pre-wrap;overflow-wrap:anywhere}svg{width:100%;height:190mm}section{break-after:page;border:1px solid #333;padding:5mm;box-sizing:border-box}h1{font-size:18px;margin:0}h2{font-size:15px;margin:4px 0}p{margin:4px 0;font-size:11px}table{border-collapse:collapse;width:100%}td,th{border:1px solid #999;padding:5px;overflow-wrap:anywhere}tr{break-inside:avoid}@media print{@page{size:A3 landscape;margin:12mm}button{display:none}body{margin:0}}</style><button onclick='print()'>Print / Save as PDF</button>");
// A4 is made by text-replacing the page size and SVG height in the stylesheet above.
if(d.Settings.Paper=="A4")html.Replace("A3 landscape","A4 landscape").Replace("height:190mm","height:105mm");
// Every view in Views is built with the same face, depth and cut; an IOException from Build stops
// the export.
int sheetNumber=0;foreach(var view in Views){var sheet=Build(scene,face,view,units,depth,cut,d);
var name=view.Replace(' ','-');File.WriteAllText(Path.Combine(folder,name+".svg"),Svg(sheet));File.WriteAllText(Path.Combine(folder,name+".dxf"),Dxf(sheet));
// Sheet numbers passed to the title-block template start at 1 and follow the order of Views.
html.Append("<section><h1>"+H(p.Name)+"</h1><h2>"+H(sheet.Title)+"</h2><p>Revision "+H(d.Revision)+" · "+H(units)+" · Model "+H(p.CurrentRun)+" · Section from left: "+H(N(cut/OutputUnits.For(units).MillimetersPerUnit))+" · "+H(DateTime.Now.ToString("dd MMM yyyy"))+" · Fit to sheet / NTS. Dimensions govern.</p>"+Svg(sheet)+"<p>Projected model envelopes; front elevation hides edges behind closed fronts; internal elevation removes fronts and hardware. Section shows intersecting part envelopes. Imported assets show bounding envelopes, not joinery detail.</p>"+d.Template.Html(p.Name,sheet.Title,d.Revision,units,++sheetNumber)+"</section>");}
html.Append("<h2>Assembly dimensions ("+H(units)+")</h2><table><tr><th>Item</th><th>Assembly</th><th>Width</th><th>Height</th><th>Depth</th></tr>");
foreach(var r in Assemblies(scene,face,units,depth,d.Settings.FractionDenominator))html.Append("<tr><td>"+r.Item+"</td><td>"+H(r.Name)+"</td><td>"+r.Width+"</td><td>"+r.Height+"</td><td>"+r.Depth+"</td></tr>");html.Append("</table>");
html.Append("<h2>Cabinet / furniture size details</h2><table><tr><th>Reference</th><th>Dimensions</th></tr>");foreach(var r in DrawingCabinetDetails.Notes(scene,face,depth,units,d.Settings))html.Append("<tr><td>"+H(r.Reference)+"</td><td>"+H(r.Dimensions)+"</td></tr>");html.Append("</table>");
html.Append("<h2>Materials, components and appliance provisions</h2><p>Model dimensions use "+H(units)+". Include units in manually entered thickness and clearance notes; these notes are not automatically converted. Blank specification = not supplied. Confirm appliance openings and ventilation against the chosen appliance installation details before fabrication.</p><table><tr><th>Part / ID</th><th>Model X × Y × Z</th><th>Material / ply thickness</th><th>Appliance / required opening / clearance</th><th>Notes</th></tr>");
// Only details for parts that fall within this face's depth slab are listed.
var ids=Parts(scene,face,depth).Select(x=>x.Object.Id).ToHashSet();foreach(var x in d.Details.Where(x=>ids.Contains(x.ObjectId)))html.Append("<tr><td>"+H(x.Name)+"<br>"+H(x.ObjectId)+"</td><td>"+H(x.Dimensions)+"</td><td>"+H(x.Material+" / "+x.PlyThickness)+"</td><td>"+H(x.ApplianceModel+" / "+x.RequiredOpening+" / "+x.VentilationClearance)+"</td><td>"+H(x.Notes)+"</td></tr>");
html.Append("</table><h2>Service routes</h2><table><tr><th>Route</th><th>Specification</th><th>Status</th><th>Points: from left / height above wall base</th></tr>");double mm=OutputUnits.For(units).MillimetersPerUnit;foreach(var r in d.Routes.Where(x=>x.FaceId==face.Id))html.Append("<tr><td>"+H(r.Name+" / "+r.Service)+"</td><td>"+H(r.Specification)+"</td><td>"+H(r.Verification)+"</td><td>"+H(string.Join("; ",r.Points.Select(v=>N(v[0]/mm)+", "+N(v[1]/mm))))+"</td></tr>");
// The snapshot saved beside the HTML carries the refreshed details; its Electrical list is ignored
// by JSON. The HTML path is returned.
html.Append("</table><p>"+H(d.Notes)+"</p>");html.Append(ElectricalPlanner.ScheduleHtml(d.Electrical));File.WriteAllText(Path.Combine(folder,"Drawing-set.html"),html.ToString());Json.Save(Path.Combine(folder,"details.json"),d);return Path.Combine(folder,"Drawing-set.html");}
}
