/*
 * Paints a schematic PNG of a scene's non-asset objects as shaded boxes, rotated to one camera's
 * heading, projected obliquely and scaled to fit a titled 1200×850 canvas.
 */
using System.Security.Cryptography;
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace ElviTia;
public static class ScenePreview {
 public static void Save(Scene scene,string output,int viewIndex,string modeler="AUTOCAD 3D"){
  // Only the camera's XY offset from its target sets the heading. A camera at (10,0) aimed at the
  // origin gives angle 0.
  var cam=scene.Cameras[viewIndex];double angle=Math.Atan2(cam.Position[1]-cam.Target[1],cam.Position[0]-cam.Target[0]);
  // Rotates the point into that heading, then projects it; subtracting Z from screen Y lifts
  // taller points upward.
  Point P(double x,double y,double z){double x2=Math.Cos(angle)*x+Math.Sin(angle)*y,y2=-Math.Sin(angle)*x+Math.Cos(angle)*y;return new((x2-y2)*.8,(x2+y2)*.4-z*.7);}
  // Corner bits: bit 0 picks the ±X half-width, bit 1 picks ±Y, and bit 2 picks the bottom
  // (Position Z) or the top. Corners then turn by Rotation[2] degrees.
  Point[] B(SceneObject o){var p=o.Position;var s=o.Size;double a=o.Rotation[2]*Math.PI/180;var c=new Point[8];for(int i=0;i<8;i++){double x=(i&1)==0?-s[0]/2:s[0]/2,y=(i&2)==0?-s[1]/2:s[1]/2;double rx=x*Math.Cos(a)-y*Math.Sin(a),ry=x*Math.Sin(a)+y*Math.Cos(a);c[i]=P(p[0]+rx,p[1]+ry,p[2]+((i&4)==0?0:s[2]));}return c;}
  // Boxes are drawn in ascending X+Y+Z of their positions, so later boxes paint over earlier ones;
  // a scene with only assets throws.
  var boxes=scene.Objects.Where(x=>x.Kind!="asset").OrderBy(x=>x.Position[0]+x.Position[1]+x.Position[2]).Select(x=>(O:x,P:B(x))).ToList();var all=boxes.SelectMany(x=>x.P).ToList();if(all.Count==0)throw new InvalidDataException("No primitive geometry for AutoCAD preview.");
  // Spans under 1 count as 1, so a degenerate extent cannot divide by zero.
  double minX=all.Min(p=>p.X),maxX=all.Max(p=>p.X),minY=all.Min(p=>p.Y),maxY=all.Max(p=>p.Y);double scale=Math.Min(1050/ Math.Max(1,maxX-minX), 690/Math.Max(1,maxY-minY));
  var visual=new DrawingVisual();using(var dc=visual.RenderOpen()){
   dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(246,248,245)),null,new Rect(0,0,1200,850));Typeface font=new("Segoe UI");FormattedText title=new($"{modeler} · SCHEMATIC GEOMETRY PREVIEW",CultureInfo.InvariantCulture,FlowDirection.LeftToRight,font,19,Brushes.DarkSlateGray,1);
   dc.DrawText(title,new(34,25));FormattedText sub=new("Open the saved native model to verify actual solids, colors and dimensions.",CultureInfo.InvariantCulture,FlowDirection.LeftToRight,font,13,Brushes.Gray,1);dc.DrawText(sub,new(36,58));
   Point SC(Point p)=>new(75+(p.X-minX)*scale,100+(p.Y-minY)*scale);
   void Face(Point[] points,int[] indices,Color color){var g=new StreamGeometry();using(var ctx=g.Open()){ctx.BeginFigure(SC(points[indices[0]]),true,true);foreach(int i in indices.Skip(1))ctx.LineTo(SC(points[i]),true,false);}g.Freeze();dc.DrawGeometry(new SolidColorBrush(color),new Pen(new SolidColorBrush(Color.FromRgb(96,108,103)),1),g);}
   // Only three faces per box are drawn: the −Y side at 72% colour, the +X side at 85% and the top
   // at full.
   foreach(var item in boxes){var c=item.O.Color;Color Shade(double factor)=>Color.FromRgb((byte)Math.Clamp(c[0]*factor,0,255),(byte)Math.Clamp(c[1]*factor,0,255),(byte)Math.Clamp(c[2]*factor,0,255));Face(item.P,new[]{0,1,5,4},Shade(.72));Face(item.P,new[]{1,3,7,5},Shade(.85));Face(item.P,new[]{4,5,7,6},Shade(1));}
  }
  // Creates the output folder first, and any existing file is replaced.
  var bmp=new RenderTargetBitmap(1200,850,96,96,PixelFormats.Pbgra32);bmp.Render(visual);PngBitmapEncoder enc=new();enc.Frames.Add(BitmapFrame.Create(bmp));Directory.CreateDirectory(Path.GetDirectoryName(output)!);using FileStream f=File.Create(output);enc.Save(f);
 }
}
