/*
 * Turns a furniture object into 2D plan strokes. Type sorts the object by keywords in its id and
 * label, and Seats and Caption derive a sofa's seat count and caption. Create either returns the
 * object's own detail lines or draws boxes and lines in a local frame centred on the object. World
 * maps each of those local points into plan coordinates using the object's position and Z
 * rotation.
 */
namespace ElviTia;
using System.Windows;
using System.Text.RegularExpressions;

public sealed record PlanStroke(Point[] Points,bool Closed);
public static class FurniturePlanDetails
{
  public const int Version=1;
  /// <summary>
  /// The checks run in order, so text mentioning both sofa and table counts as a sofa. An empty
  /// result means no symbol is drawn.
  /// </summary>
  public static string Type(SceneObject o){var t=(o.Id+" "+o.Label).ToLowerInvariant();return t.Contains("sofa")||t.Contains("सोफा")?"sofa":(t.Contains("lcd")||t.Contains("tv_unit")||t.Contains("tv unit")||t.Contains("media"))?"lcd":(t.Contains("chair")||t.Contains("चेयर"))?"chair":(t.Contains("table")||t.Contains("टेबल"))?"table":"";}
  /// <summary>
  /// Without a count in the label, the seat count is the width minus two arms of min(180, 10% of
  /// width), divided by 600 per seat. For example, width 2000 gives (2000-360)/600 = 2.73, which
  /// rounds to 3 and is then kept within 1 to 8.
  /// </summary>
  public static int Seats(SceneObject o){var m=Regex.Match(o.Label,@"(?i)\b([1-8])[- ]*(?:seat(?:er|s)?|सीटर)");return m.Success?int.Parse(m.Groups[1].Value):Math.Clamp((int)Math.Round((o.Size[0]-Math.Min(180,o.Size[0]*.1)*2)/600),1,8);}
  public static string Caption(SceneObject o)=>Type(o)=="sofa"?"sofa "+Seats(o).ToString()+" seats"+(Regex.IsMatch(o.Label,@"(?i)\b[1-8][- ]*seat")?"":" (suggested)"):o.Id;
  public static Point World(SceneObject o,double x,double y){double a=o.Rotation[2]*Math.PI/180;return new Point(o.Position[0]+x*Math.Cos(a)-y*Math.Sin(a),o.Position[1]+x*Math.Sin(a)+y*Math.Cos(a));}
  public static IReadOnlyList<PlanStroke> Create(SceneObject o)
  {
    // Any outline or detail data replaces the generated symbol. Only the detail lines come back,
    // as open strokes, so an object with an outline but no details yields nothing.
    if(o.PlanOutline.Length>0||o.PlanDetails.Length>0)return o.PlanDetails.Select(line=>new PlanStroke(CadAgentGeometry.World(o,line),false)).ToArray();
    var result=new List<PlanStroke>();
    void Box(double x,double y,double width,double depth)
    {
      if(width<=0||depth<=0)return;
      result.Add(new PlanStroke([World(o,x,y),World(o,x+width,y),World(o,x+width,y+depth),World(o,x,y+depth)],true));
    }
    void Line(double x,double y,double xx,double yy)=>result.Add(new PlanStroke([World(o,x,y),World(o,xx,yy)],false));
    double w=o.Size[0],d=o.Size[1],inset=Math.Min(30,Math.Min(w,d)*.04),left=-w/2,right=w/2,bottom=-d/2,top=d/2;
    switch(Type(o))
    {
      case "sofa":
        // The arms and backrest are each capped at 180 units. Each seat gets an equal share of the
        // width between the arms, drawn as a cushion box and a back pad box.
        double arm=Math.Min(180,w*.1),backDepth=Math.Min(180,d*.2),armWidth=Math.Min(20,w*.01),seat=(w-2*arm)/Seats(o);
        Box(left,bottom,arm,d-backDepth);Box(right-arm,bottom,arm,d-backDepth);Box(left,top-backDepth,w,backDepth);
        for(int i=0;i<Seats(o);i++)
        {
          Box(left+arm+i*seat+armWidth/2,bottom+armWidth,seat-armWidth,d-backDepth-2*armWidth);
          Box(left+arm+i*seat+armWidth/2,top-backDepth+armWidth,seat-armWidth,backDepth-2*armWidth);
        }
        break;
      case "lcd":
        Box(left+inset,bottom+inset,w-2*inset,d-2*inset);
        var match=Regex.Match(o.Label,@"(?i)\b([1-8])[- ]*modules?\b");
        // A label such as "3 modules" sets the count. Otherwise width/550 is rounded and kept
        // within 2 to 6, so a width of 1650 gives 3.
        int modules=match.Success?int.Parse(match.Groups[1].Value):Math.Clamp((int)Math.Round(w/550),2,6);
        for(int i=1;i<modules;i++)Line(left+w*i/modules,bottom+inset,left+w*i/modules,top-inset);
        for(int i=0;i<modules;i++){double cx=left+w*(i+.5)/modules,fit=Math.Min(60,w/modules*.15);Line(cx-fit,bottom+2*inset,cx+fit,bottom+2*inset);}
        Line(left+inset,top-2*inset,right-inset,top-2*inset);break;
      case "chair":
        double back=Math.Min(100,d*.2);
        Box(left+inset,bottom+inset,w-2*inset,d-back-2*inset);
        Box(left+inset,top-back,w-2*inset,back-inset);break;
      case "table" when o.Kind=="cylinder":
        result.Add(new PlanStroke(Enumerable.Range(0,48).Select(i=>World(o,Math.Cos(i*Math.PI/24)*(w/2-inset),Math.Sin(i*Math.PI/24)*(d/2-inset))).ToArray(),true));break;
      case "table":Box(left+inset,bottom+inset,w-2*inset,d-2*inset);break;
      default:break;
    }
    return result;
  }
}
