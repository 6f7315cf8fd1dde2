/*
 * Lets the user place and aim a 360° camera inside a chosen room, then save it or render a
 * panorama from it. A 3D viewport shows the preview mesh from the camera's eye, and a side canvas
 * draws the room plan with furniture footprints and the camera marker. Dragging on the viewport
 * changes yaw and pitch, while dragging or clicking on the plan moves the camera, and every such
 * change goes through Update. Update rebuilds the plan and repositions the 3D camera. The window
 * shares mutable view and room state, and Update sets the plan mapping (scale, ox, oy) that
 * MoveViewTo reads back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Text.Json;

namespace ElviTia;

public sealed class PanoramaCameraWindow:Window
{
 /// <summary>
 /// UpDirection is +Z, so the scene is treated as Z-up. The near plane is tiny because Update
 /// normalises camera positions by the mesh extent.
 /// </summary>
 readonly PerspectiveCamera camera=new PerspectiveCamera{FieldOfView=80,NearPlaneDistance=.0001,FarPlaneDistance=1000,UpDirection=new Vector3D(0,0,1)};
 readonly CancellationTokenSource cancel=new();readonly Canvas plan=new Canvas{Background=new SolidColorBrush(Color.FromRgb(240,246,242)),ClipToBounds=true,MinHeight=220};
 readonly TextBlock info=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(8)};readonly Project project;readonly Scene scene;readonly PreviewMesh mesh;readonly double units;
 readonly Model3DGroup world=new Model3DGroup();readonly ComboBox rooms=new ComboBox{DisplayMemberPath="Name",Margin=new Thickness(8)};
 readonly Border surface;readonly string run;readonly DockPanel root=new DockPanel{Background=new SolidColorBrush(Color.FromRgb(245,248,246))};
 /// <summary>
 /// room stays unset until the first rooms selection. scale is plan pixels per millimetre, and ox,
 /// oy are the plan's pixel centre, which is where the room centre is drawn.
 /// </summary>
 PanoramaView view=new PanoramaView();CameraRoom room=null!;Point last;bool looking,moving;double scale,ox,oy;
 public PanoramaCameraWindow(Project project,Scene scene,PreviewMesh mesh,double units,string run){
  this.project=project;this.scene=scene;this.mesh=mesh;this.units=units;this.run=run;Title="360° room view";Width=1150;Height=740;MinWidth=720;MinHeight=520;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  Content=root;StackPanel bar=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(8)};DockPanel.SetDock(bar,Dock.Top);root.Children.Add(bar);
  bar.Children.Add(new TextBlock{Text="360° preview · Drag to look around. Scroll to zoom.",VerticalAlignment=VerticalAlignment.Center});Button save=new Button{Content="Save camera",Margin=new Thickness(14,0,0,0),Padding=new Thickness(12,6,12,6)};bar.Children.Add(save);save.Click+=(_,_)=>Save();
  DockPanel side=new DockPanel{Width=280,Margin=new Thickness(8)};DockPanel.SetDock(side,Dock.Right);root.Children.Add(side);
  StackPanel controls=new StackPanel();DockPanel.SetDock(controls,Dock.Top);side.Children.Add(controls);
  controls.Children.Add(new TextBlock{Text="Move camera in room plan",FontWeight=FontWeights.Bold,Margin=new Thickness(8)});controls.Children.Add(rooms);controls.Children.Add(new TextBlock{Text="Drag the green camera or click in the plan. Changes are saved when you click Save camera.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(8)});
  // view.X and view.Y are offsets from the room centre, so zero puts the camera at the centre.
  Button cen=new Button{Content="Move to room centre",Margin=new Thickness(8)};controls.Children.Add(cen);cen.Click+=(_,_)=>{view.X=view.Y=0;Update();};
  WrapPanel nudges=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Center};controls.Children.Add(nudges);
  // Each button shifts the camera 100 mm in room-local axes, clamped to the room. The up arrow
  // adds to Y because the plan draws Y upward.
  foreach((string symbol,double x,double y)in new[]{("←",-100.0,0.0),("↑",0.0,100.0),("↓",0.0,-100.0),("→",100.0,0.0)}){Button b=new Button{Content=symbol,Width=48,Height=32,ToolTip="Move camera 100 mm"};b.Click+=(_,_)=>{Point p=PanoramaCameras.Clamp(room,view.X+x,view.Y+y);view.X=p.X;view.Y=p.Y;Update();};nudges.Children.Add(b);}
  DockPanel.SetDock(info,Dock.Bottom);side.Children.Add(info);side.Children.Add(plan);
  Viewport3D viewport=new Viewport3D{Camera=camera};surface=new Border{Background=Brushes.White,Child=viewport};root.Children.Add(surface);
  world.Children.Add(new AmbientLight(Color.FromRgb(170,170,170)));world.Children.Add(new DirectionalLight(Colors.White,new Vector3D(-1,1,-2)));
  // Builds one model per colour group when colours exist, otherwise one grey model. BackMaterial
  // keeps faces visible when they are seen from inside the room.
  if(mesh.Colors.Count>0)foreach(var(geometry,color)in mesh.Colors)AddMeshModel(geometry,color);else AddMeshModel(mesh.Geometry,Color.FromRgb(205,210,205));
  viewport.Children.Add(new ModelVisual3D{Content=world});
  // Each pixel of drag turns the view 0.3°. For example, a 100 px drag to the right lowers yaw by
  // 30°. The % keeps yaw within ±360. Pitch is held to ±89° so LookDirection never lines up with
  // the +Z UpDirection.
  surface.MouseLeftButtonDown+=(_,e)=>{looking=true;last=e.GetPosition(surface);surface.CaptureMouse();};surface.MouseMove+=(_,e)=>{if(!looking)return;Point p=e.GetPosition(surface);view.Yaw=(view.Yaw-(p.X-last.X)*.3)%360;view.Pitch=Math.Clamp(view.Pitch+(p.Y-last.Y)*.3,-89,89);last=p;Update();};surface.MouseLeftButtonUp+=(_,_)=>{looking=false;surface.ReleaseMouseCapture();};surface.LostMouseCapture+=(_,_)=>looking=false;
  // One wheel notch (Delta 120) narrows the field of view by 5°, within a range of 30° to 110°.
  surface.MouseWheel+=(_,e)=>{camera.FieldOfView=Math.Clamp(camera.FieldOfView-e.Delta/120.0*5,30,110);e.Handled=true;};
  // Capturing the mouse keeps a drag working after the pointer leaves the canvas. A resize redraws
  // the plan only once a room is set.
  plan.MouseLeftButtonDown+=(_,e)=>{moving=true;plan.CaptureMouse();MoveViewTo(e.GetPosition(plan));};plan.MouseMove+=(_,e)=>{if(moving)MoveViewTo(e.GetPosition(plan));};plan.MouseLeftButtonUp+=(_,_)=>{moving=false;plan.ReleaseMouseCapture();};plan.LostMouseCapture+=(_,_)=>moving=false;plan.SizeChanged+=(_,_)=>{if(room!=null)Update();};
  // Loads the saved view for the room, or a default that faces along the room's rotation. The
  // position is then clamped into the room. Setting SelectedIndex after ItemsSource fires this
  // handler, which is what first sets room.
  rooms.SelectionChanged+=(_,_)=>{if(rooms.SelectedItem is not CameraRoom r)return;room=r;view=PanoramaCameras.Read(project).FirstOrDefault(v=>v.RoomId==room.Id)??new PanoramaView{RoomId=room.Id,Yaw=room.Rotation};view.Validate();Point p=PanoramaCameras.Clamp(room,view.X,view.Y);view.X=p.X;view.Y=p.Y;Update();};rooms.ItemsSource=scene.Rooms;rooms.SelectedIndex=0;
  Button render=new Button{Content="Render 360°",IsDefault=true,Margin=new Thickness(10,0,0,0),Padding=new Thickness(12,6,12,6)};bar.Children.Add(render);Closed+=(_,_)=>cancel.Cancel();
  // Serialising and deserialising the view snapshots it, so edits made during the awaited render
  // do not change the camera being rendered. The whole window is disabled until the render
  // finishes. A cancellation caused by closing the window is ignored silently.
  render.Click+=async(_,_)=>{root.IsEnabled=false;try{PanoramaView v=JsonSerializer.Deserialize<PanoramaView>(Json.Encode(view),Json.Options)!;PanoramaCameras.Save(project,v);info.Text="Rendering the full room panorama…";PanoramaRenderRecord result=await PanoramaRenders.Render(project,run,room,v,cancel.Token,2048,32);info.Text="360 render saved. Also available under Render → 360 panoramas.";PanoramaRenders.Open(project,result,this);}catch(OperationCanceledException){}catch(Exception ex){info.Text=ex.Message;}finally{root.IsEnabled=true;}};
  // Ends the constructor before the local helper.
  return;
  void AddMeshModel(MeshGeometry3D geometry,Color color){var material=new DiffuseMaterial(new SolidColorBrush(color));world.Children.Add(new GeometryModel3D(geometry,material){BackMaterial=material});}
 }
 void Save()
 {
  // Refuses to save if the project's current run differs from the run this window was opened with.
  try{if(project.CurrentRun!=run)throw new IOException("The model changed. Reopen the 360 preview before saving.");PanoramaCameras.Save(project,view);info.Text="360 camera saved. Reopen 360° camera to use it again.";}
  catch(Exception ex){info.Text=ex.Message;}
 }
 void MoveViewTo(Point p)
 {
  // scale is zero until Update first runs, so clicks made before then are ignored.
  if(scale<=0)return;
  // Inverts the plan mapping and flips Y. For example, with scale 0.1 and ox 100, a click at x 150
  // gives 500 mm.
  Point a=PanoramaCameras.Clamp(room,(p.X-ox)/scale,(oy-p.Y)/scale);view.X=a.X;view.Y=a.Y;Update();
 }
 void DrawPlanObjects()
 {
  // The negated room rotation turns world offsets into the room's own frame.
  double r=-room.Rotation*Math.PI/180;foreach(SceneObject o in scene.Objects)
  {
   // Skips objects with malformed arrays or a zero footprint. It also skips objects that lie
   // entirely above a point 100 below the room's top, or entirely below a point 50 above its base.
   if(o.Position.Length!=3||o.Size.Length!=3||o.Rotation.Length!=3||o.Size[0]<=0||o.Size[1]<=0||o.Position[2]>=room.Center[2]+room.Height-100||o.Position[2]+o.Size[2]<=room.Center[2]+50)continue;
   double x=o.Position[0]-room.Center[0],y=o.Position[1]-room.Center[1],lx=x*Math.Cos(r)-y*Math.Sin(r),ly=x*Math.Sin(r)+y*Math.Cos(r);
   // Only objects whose centre falls within the room's half-extents are drawn.
   if(Math.Abs(lx)>room.Width/2||Math.Abs(ly)>room.Depth/2)continue;
   Polygon footprint=new Polygon{Fill=new SolidColorBrush(Color.FromArgb(50,80,100,90)),Stroke=Brushes.DarkGray,StrokeThickness=.6,IsHitTestVisible=false};
   // The object's yaw is taken relative to the room, because the plan is drawn unrotated.
   double angle=(o.Rotation[2]-room.Rotation)*Math.PI/180;
   foreach((int sx,int sy)in new[]{(-1,-1),(1,-1),(1,1),(-1,1)})
   {
    // Rotates each corner of the half-size box. For example, a 1000×500 object at angle 0 puts
    // corner (1,1) at (lx+500, ly+250).
    double px=lx+sx*o.Size[0]/2*Math.Cos(angle)-sy*o.Size[1]/2*Math.Sin(angle),py=ly+sx*o.Size[0]/2*Math.Sin(angle)+sy*o.Size[1]/2*Math.Cos(angle);
    footprint.Points.Add(new Point(ox+px*scale,oy-py*scale));
   }
   // Clipping to the room rectangle stops footprints that overhang a wall from drawing outside it.
   footprint.Clip=new RectangleGeometry(new Rect(ox-room.Width*scale/2,oy-room.Depth*scale/2,room.Width*scale,room.Depth*scale));plan.Children.Add(footprint);
  }
 }
 void Update()
 {
  // Converts the eye position from millimetres to model units, then into the mesh's normalised
  // space by subtracting SourceCenter and dividing by SourceExtent.
  Point3D eye=PanoramaCameras.Eye(room,view.X,view.Y);Vector3D p=(new Point3D(eye.X/units,eye.Y/units,eye.Z/units)-mesh.SourceCenter)/mesh.SourceExtent;camera.Position=new Point3D(p.X,p.Y,p.Z);
  // Fits the room into the plan with a 14 px margin on each side. For example, a 308×248 canvas
  // and a 4000×3000 room give min(280/4000, 220/3000) = 0.07.
  camera.LookDirection=PanoramaCameras.Direction(view.Yaw,view.Pitch);plan.Children.Clear();scale=Math.Max(.00001,Math.Min(Math.Max(1,plan.ActualWidth-28)/room.Width,Math.Max(1,plan.ActualHeight-28)/room.Depth));ox=plan.ActualWidth/2;oy=plan.ActualHeight/2;
  Rectangle rectangle=new Rectangle{Width=room.Width*scale,Height=room.Depth*scale,Stroke=Brushes.SlateGray,StrokeThickness=2};Canvas.SetLeft(rectangle,ox-rectangle.Width/2);Canvas.SetTop(rectangle,oy-rectangle.Height/2);plan.Children.Add(rectangle);
  DrawPlanObjects();
  // The heading is taken relative to the room, since the plan shows room-local axes. The screen Y
  // is subtracted because canvas Y grows downward.
  double x=ox+view.X*scale,y=oy-view.Y*scale,a=(view.Yaw-room.Rotation)*Math.PI/180;
  plan.Children.Add(new Line{X1=x,Y1=y,X2=x+28*Math.Cos(a),Y2=y-28*Math.Sin(a),Stroke=Brushes.Teal,StrokeThickness=3});
  Ellipse marker=new Ellipse{Width=16,Height=16,Fill=Brushes.Teal,Stroke=Brushes.White,StrokeThickness=2};Canvas.SetLeft(marker,x-8);Canvas.SetTop(marker,y-8);plan.Children.Add(marker);
  info.Text=$"Camera height: {room.EyeHeight:0} mm\nPosition from centre: {view.X:0}, {view.Y:0} mm\nMove to a clear spot if furniture blocks the view.\nLocal 3D preview · no AI credits used.";
 }
}
/// <summary>
/// Holds a finished panorama: its name, image, the run it came from, and the camera view used.
/// </summary>
public sealed class PanoramaRenderRecord{public string Name{get;set;}="";public string Image{get;set;}="";public string Run{get;set;}="";public PanoramaView Camera{get;set;}=new PanoramaView();}
