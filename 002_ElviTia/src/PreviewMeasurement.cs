/*
 * Adds a two-point measuring tool over a WPF 3D preview. It draws the picked points, the hover
 * snap markers and the dimension lines on a 2D canvas laid over the viewport. Mouse moves go
 * through SnapPick to show a throttled hover marker. Clicks reach Pick, which fills the first and
 * then the second point, and Update formats the distance and calls Draw to repaint the whole
 * overlay. When Keep dimensions is on, each finished pair is pinned and saved to a JSON file. That
 * file is tied to the model by a stamp, so SetMesh must be called before measuring.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Threading.Tasks; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Media.Media3D; using System.Windows.Shapes; using Microsoft.Win32; namespace ElviTia;
/// <summary>
/// The measure toggle only turns on once a mesh and a millimetres-per-source-unit factor are both
/// known.
/// </summary>
public sealed class PreviewMeasurement
{
 private readonly Viewport3D viewport; private readonly PerspectiveCamera camera; private readonly Button toggle=new(){Content="Measure",Padding=new Thickness(10,5,10,5)}; private readonly TextBlock result=new(){TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(8,3,8,3)};
 /// <summary>
 /// sourceMm is the millimetres-per-source-unit factor, and null means the unit is not yet known.
 /// externalUnits marks a loaded mesh that came without that factor, so the settings dialog asks
 /// the user for one.
 /// </summary>
 private MeasurementPreferences preferences; private PreviewMesh? mesh; private double? sourceMm; private bool externalUnits; private string? externalUnitName; private PreviewSnapGeometry? snapGeometry; private MeasureHit? hover; private long lastHover; private readonly CheckBox snapToggle; private readonly ComboBox snapMode;
 /// <summary>
 /// first and second are the picked points in model space. Null first means nothing is picked, and
 /// a set second means the pair is complete. VisibilityFilter, when assigned, is invoked on every
 /// pick and yields a predicate passed to the pickers.
 /// </summary>
 private Point3D? first,second; private bool firstSnapped,secondSnapped; public bool Active{get;private set;} public DockPanel Controls{get;} = new(){Margin=new Thickness(10,0,10,6)}; public Canvas Overlay{get;}=new(){IsHitTestVisible=false,ClipToBounds=true}; public Func<Func<int,bool>>? VisibilityFilter{get;set;}
 private readonly Button keepButton=new(); private readonly CheckBox showDimensionToggle=new(){Content="3D dimensions",IsChecked=true,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(6)};
 /// <summary>
 /// pinned holds the kept dimensions, capped at 100. dimensionStamp is saved with them so they
 /// reload only for the same model.
 /// </summary>
 private bool autoKeep; private readonly List<PinnedDimension> pinned=[]; private string? dimensionFile; private string dimensionStamp=""; private double dimensionOffset=32; private bool showDimensions=true;
 /// <summary>
 /// Settings that cannot be read fall back to default preferences instead of failing construction.
 /// </summary>
 public PreviewMeasurement(Viewport3D viewport,PerspectiveCamera camera,string fallback){this.viewport=viewport;this.camera=camera;try{preferences=MeasurementSettings.Read(fallback);}catch{preferences=new();}
 snapToggle=new(){Content="Snap",Margin=new Thickness(8,4,3,4)}; snapMode=new(){ItemsSource=new[]{"All","Corner","Midpoint","Edge","Face centre"},Width=105,Margin=new Thickness(2,0,6,0)};
 // With no unit factor yet, clicking Measure opens the settings dialog instead of activating, so
 // the user can choose a unit first.
 var tools=new WrapPanel(); DockPanel.SetDock(tools,Dock.Top); Controls.Children.Add(tools); Controls.Children.Add(result); tools.Children.Add(toggle); toggle.Click += (_,_)=>{if(Active)Stop();else if(mesh==null)result.Text="Load a model preview first.";else if(sourceMm==null)Settings();else {Active=true;Update();}};
 var clear=new Button{Content="Clear",Padding=new Thickness(10,5,10,5)}; clear.Click += (_,_)=>Clear(); PreviewRibbon.Icon(clear,"Clear current measurement","\uE894"); tools.Children.Add(clear); var settings=new Button{Content="Measurement settings",Padding=new Thickness(10,5,10,5)}; settings.Click += (_,_)=>Settings(); PreviewRibbon.Icon(settings,"Measurement settings","\uE713"); tools.Children.Add(settings);
 // These initial values are set before the change handlers below are attached, so loading them
 // does not trigger a save.
 snapToggle.IsChecked=preferences.SnapToVertices; snapMode.SelectedItem=preferences.SnapMode; tools.Children.Add(snapToggle); tools.Children.Add(snapMode);
 // A failed save shows the error, but the in-memory preferences still change. Clearing hover drops
 // a marker found under the old snap mode.
 void ApplySnapSettings(){preferences.SnapToVertices=snapToggle.IsChecked==true;preferences.SnapMode=snapMode.SelectedItem as string ?? "All";hover=null;try{MeasurementSettings.Save(preferences);}catch(Exception ex){result.Text=ex.Message;}Draw();}
 snapToggle.Click += (_,_)=>ApplySnapSettings(); snapMode.SelectionChanged += (_,_)=>ApplySnapSettings();
 // Hover picking is skipped while any mouse button is held, which is while orbiting or dragging.
 // It is also throttled to one pick per 80 ms: a move 30 ms after the last pick is ignored.
 viewport.MouseMove += (_,e)=>{if(!Active||mesh==null||Mouse.LeftButton==MouseButtonState.Pressed||Mouse.RightButton==MouseButtonState.Pressed||Mouse.MiddleButton==MouseButtonState.Pressed)return;var now=Environment.TickCount64;if(now-lastHover<80)return;lastHover=now;hover=SnapPick(e.GetPosition(viewport));Draw();};
 // Pressing or scrolling clears the hover marker so it does not sit on a stale spot while the
 // camera moves. The wheel handler does not redraw.
 viewport.PreviewMouseDown += (_,_)=>{hover=null;Draw();}; viewport.PreviewMouseWheel += (_,_)=>hover=null; viewport.MouseLeave += (_,_)=>{hover=null;Draw();}; AddDimensionControls(tools); viewport.SizeChanged += (_,_)=>Draw(); Update();}
 /// <summary>
 /// With snapping off, the nearest surface point is picked directly. Otherwise the snap geometry is
 /// built once per mesh and cached until SetMesh clears it.
 /// </summary>
 private MeasureHit? SnapPick(Point pixel){if(mesh==null)return null;var filter=VisibilityFilter?.Invoke();if(!preferences.SnapToVertices)return PreviewRuler.Pick(mesh,camera,pixel,viewport.ActualWidth,viewport.ActualHeight,false,filter);snapGeometry??=PreviewSnapGeometry.Build(mesh);return snapGeometry.Pick(mesh,camera,pixel,viewport.ActualWidth,viewport.ActualHeight,preferences.SnapMode,filter);}
 /// <summary>
 /// A mesh given without a factor is flagged as needing external units. Loading a new mesh also
 /// drops any picked points and turns measuring off.
 /// </summary>
 public void SetMesh(PreviewMesh? value,double? millimetersPerSourceUnit,string? dimensionsFile=null){mesh=value;snapGeometry=null;hover=null;sourceMm=millimetersPerSourceUnit;externalUnits=value!=null&&millimetersPerSourceUnit==null;externalUnitName=null;first=second=null;Active=false;LoadDimensions(dimensionsFile);Update();}
 public void Stop(){Active=false;hover=null;Update();} public void Clear(){first=second=null;Update();}
 /// <summary>
 /// A miss leaves the current points untouched and only explains why nothing was picked.
 /// </summary>
 public void Pick(Point pixel){if(!Active||mesh==null||sourceMm==null)return;var hit=SnapPick(pixel);if(hit==null){result.Text=preferences.SnapToVertices?"No snap point nearby. Move closer to an edge/corner, change snap type, or switch Snap off for a surface point.":"Click a visible model surface.";return;}
 // A click after a completed pair starts a new pair. KeepCompleted may throw at the 100-pin limit
 // or on a save failure, and the message then replaces Update's status text.
 if(first==null||second!=null){first=hit.Point;firstSnapped=hit.Snapped;second=null;}else {second=hit.Point;secondSnapped=hit.Snapped;} try{KeepCompleted();Update();}catch(Exception ex){Update();result.Text=ex.Message;}}
 /// <summary>
 /// Returns an empty string until both points, a mesh and a unit factor exist.
 /// </summary>
 private string DistanceText()=>mesh==null||sourceMm==null||first==null||second==null?"":MeasurementSettings.Format(PreviewRuler.Millimeters(mesh,sourceMm.Value,first.Value,second.Value),preferences.Units,preferences.FractionDenominator);
 private void Update(){PreviewRibbon.Icon(toggle,Active?"Stop measuring (Esc)":"Measure two points","\uE80A");toggle.Background=Active?new SolidColorBrush(Color.FromRgb(182,221,201)):new SolidColorBrush(Color.FromRgb(229,238,233));viewport.Cursor=Active?Cursors.Cross:Cursors.Arrow;
 // The per-axis deltas are scaled by mesh.SourceExtent times the unit factor and shown as absolute
 // values, so direction is dropped. The "snapped points" note needs both points to be snapped.
 if(first is {} a && second is {} b && mesh!=null && sourceMm is {} m)
   {var scale=mesh.SourceExtent*m; string F(double x)=>MeasurementSettings.Format(Math.Abs(x)*scale,preferences.Units,preferences.FractionDenominator);var v=b-a;result.Text="Distance: "+DistanceText()+$"   |   X: {F(v.X)}   Y: {F(v.Y)}   Z: {F(v.Z)}"+(firstSnapped&&secondSnapped?" · snapped points":" · surface points");}
 else result.Text=!Active?"Measure two points on the model · "+preferences.Units:first==null?"Click the first point. Drag to orbit; wheel to zoom.":"Click the second point. You can orbit to reach the back/other side.";
 // While keeping is on, the status line is prefixed with the pinned count, for example "Keep
 // dimensions ON (3) - ".
 if(autoKeep)result.Text="Keep dimensions ON ("+pinned.Count+") - "+result.Text;
 Draw();}
 /// <summary>
 /// The overlay is rebuilt from scratch on every call. Pinned dimensions are added first, so the
 /// hover marker and the current points are drawn on top of them.
 /// </summary>
 public void Draw(){Overlay.Children.Clear();if(mesh==null)return;DrawPinnedDimensions();void Dot(Point p,string label){var e=new Ellipse{Width=10,Height=10,Fill=Brushes.Gold,Stroke=Brushes.Black,StrokeThickness=1};Canvas.SetLeft(e,p.X-5);Canvas.SetTop(e,p.Y-5);Overlay.Children.Add(e);var t=new TextBlock{Text=label,Foreground=Brushes.Black,Background=Brushes.Gold,Padding=new Thickness(3)};Canvas.SetLeft(t,p.X+7);Canvas.SetTop(t,p.Y+4);Overlay.Children.Add(t);}
  // Only snapped hovers get a marker, and only if the point projects onto the screen. Once a first
  // point exists, the label also shows the live distance from it.
  if(Active&&hover is {Snapped:true}h&&PreviewRuler.Project(h.Point,camera,viewport.ActualWidth,viewport.ActualHeight) is {} sp){var m=new Rectangle{Width=12,Height=12,Stroke=Brushes.LimeGreen,StrokeThickness=2,Fill=Brushes.White};Canvas.SetLeft(m,sp.X-6);Canvas.SetTop(m,sp.Y-6);Overlay.Children.Add(m);var t=new TextBlock{Text=h.SnapKind+(first==null||sourceMm==null?"":" - "+MeasurementSettings.Format(PreviewRuler.Millimeters(mesh,sourceMm.Value,first.Value,h.Point),preferences.Units,preferences.FractionDenominator)),Background=Brushes.White,Foreground=Brushes.DarkGreen,Padding=new Thickness(3)};Canvas.SetLeft(t,sp.X+12);Canvas.SetTop(t,sp.Y-22);Overlay.Children.Add(t);}
 // Points that fail to project get no dot, and the dimension line needs both ends on screen.
 Point? a=first is {} f?PreviewRuler.Project(f,camera,viewport.ActualWidth,viewport.ActualHeight):null,b=second is {} s?PreviewRuler.Project(s,camera,viewport.ActualWidth,viewport.ActualHeight):null;if(a is {} pa&&b is {} pb)DrawDimension(pa,pb,DistanceText(),dimensionOffset);if(a is {} pa2)Dot(pa2,"1");if(b is {} pb2)Dot(pb2,"2");}
 /// <summary>
 /// Fraction precision is enabled only while "Feet / Inches" is selected. The source-unit chooser
 /// appears only for a mesh loaded without a unit factor.
 /// </summary>
 private void Settings(){var owner=Window.GetWindow(Controls);var dialog=new Window{Title="Measurement settings",Owner=owner,Width=390,SizeToContent=SizeToContent.Height,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Brushes.White};var panel=new StackPanel{Margin=new Thickness(18)};dialog.Content=panel;panel.Children.Add(new TextBlock{Text="Show measurements in",FontWeight=FontWeights.SemiBold});var units=new ComboBox{ItemsSource=MeasurementSettings.Units,SelectedItem=preferences.Units,Margin=new Thickness(0,8,0,12)};panel.Children.Add(units);panel.Children.Add(new TextBlock{Text="Fraction precision (′ / ″)"});var fractions=new ComboBox{ItemsSource=MeasurementSettings.FractionChoices,SelectedValuePath="Key",DisplayMemberPath="Value",SelectedValue=preferences.FractionDenominator,Margin=new Thickness(0,6,0,12),IsEnabled=units.SelectedItem as string=="Feet / Inches"};panel.Children.Add(fractions);AutomationProperties.SetName(fractions,"Fraction precision");units.SelectionChanged+=(_,_)=>fractions.IsEnabled=units.SelectedItem as string=="Feet / Inches";var snap=new CheckBox{Content="Enable geometry snapping",IsChecked=preferences.SnapToVertices,Margin=new Thickness(0,0,0,12)};panel.Children.Add(snap);panel.Children.Add(new TextBlock{Text="Saved for future previews on this PC. Feet/inches use your selected fraction precision. This changes the measurement display only.",TextWrapping=TextWrapping.Wrap});ComboBox? external=null;if(mesh!=null&&externalUnits){panel.Children.Add(new TextBlock{Text="This STL does not contain units. One source unit equals:",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,4)});external=new ComboBox{ItemsSource=new[]{"Millimeters","Centimeters","Meters","Inches","Feet"},SelectedItem=externalUnitName};panel.Children.Add(external);}
 // The new preferences are saved before they are assigned, so a failed save leaves the current
 // ones in place. The snap mode is carried over unchanged. Choosing a source unit sets sourceMm,
 // but measuring is not activated here.
 var error=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Brushes.Firebrick};panel.Children.Add(error);var actions=new WrapPanel{Margin=new Thickness(0,12,0,0)};panel.Children.Add(actions);var save=new Button{Content="Save",IsDefault=true};var cancel=new Button{Content="Cancel",IsCancel=true};actions.Children.Add(save);actions.Children.Add(cancel);save.Click+=(_,_)=>{try{if(external!=null&&external.SelectedItem==null)throw new InvalidDataException("Select the units used when exporting this STL.");var next=new MeasurementPreferences{Units=(string)units.SelectedItem,SnapToVertices=snap.IsChecked==true,SnapMode=preferences.SnapMode,FractionDenominator=(int)fractions.SelectedValue};MeasurementSettings.Save(next);preferences=next;snapToggle.IsChecked=next.SnapToVertices;if(external?.SelectedItem is string u){externalUnitName=u;sourceMm=OutputUnits.For(u).MillimetersPerUnit;}dialog.DialogResult=true;Update();}catch(Exception ex){error.Text=ex.Message;}};
 DialogLayout.Show(dialog);}
 /// <summary>
 /// Builds the keep toggle, Remove last, the offset chooser, the show toggle and the PNG export,
 /// all appended to the toolbar panel.
 /// </summary>
 private void AddDimensionControls(Panel actions)
 {actions.Children.Add(keepButton);RefreshKeepButton();keepButton.Click += (_,_)=>{var old=autoKeep;autoKeep=!autoKeep;try{SaveDimensions();}catch(Exception ex){autoKeep=old;RefreshKeepButton();result.Text=ex.Message;return;}RefreshKeepButton();
  // If the save fails, the keep flag and button are reverted. Turning keeping on also shows the
  // dimensions, activates measuring when it can, and pins an already finished pair right away.
  try{if(autoKeep){showDimensionToggle.IsChecked=true;if(mesh!=null&&sourceMm!=null)Active=true;KeepCompleted();}Update();}catch(Exception ex){Update();result.Text=ex.Message;}};
  // The icon is picked from the title. Any exception thrown by an action is shown in the status
  // line rather than propagated.
  void AddActionButton(string title,Action run){var b=new Button{Content=title,Padding=new Thickness(7,5,7,5)};PreviewRibbon.Icon(b,title,title=="Keep dimension"?"\uE718":title=="Remove last"?"\uE74D":"\uE74E");b.Click+=(_,_)=>{try{run();}catch(Exception ex){result.Text=ex.Message;}};actions.Children.Add(b);}
  AddActionButton("Remove last",()=>{if(pinned.Count>0){pinned.RemoveAt(pinned.Count-1);SaveDimensions();Draw();}});
  // The offset sets the current dimension and later pins. Existing pins keep the offset stored
  // with them.
  var offset=new ComboBox{ItemsSource=new double[]{-96,-64,-32,0,32,64,96},SelectedItem=32.0,Width=65,ToolTip="Dimension offset from picked points (screen pixels)"};offset.SelectionChanged+=(_,_)=>{dimensionOffset=(double)offset.SelectedItem;Draw();};actions.Children.Add(offset);
  showDimensionToggle.Checked+=(_,_)=>{showDimensions=true;Draw();};showDimensionToggle.Unchecked+=(_,_)=>{showDimensions=false;Draw();};actions.Children.Add(showDimensionToggle);
  // Draw runs just before capture so the overlay is current. The image is rendered from the
  // overlay's parent element at 96 dpi and at least 1×1 pixels.
  AddActionButton("Export dimensioned view",()=>{if(mesh==null)throw new IOException("Load a model first.");var d=new SaveFileDialog{Filter="PNG image|*.png",FileName="Console3d-dimensions.png"};if(d.ShowDialog()!=true)return;Draw();var source=Overlay.Parent as FrameworkElement??throw new IOException("View unavailable.");var bitmap=new RenderTargetBitmap(Math.Max(1,(int)source.ActualWidth),Math.Max(1,(int)source.ActualHeight),96,96,PixelFormats.Pbgra32);bitmap.Render(source);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var stream=File.Create(d.FileName);encoder.Save(stream);result.Text="Dimensioned view exported.";});
 }
 /// <summary>
 /// The status is also set as the automation item status, so assistive tools can read On or Off.
 /// </summary>
 private void RefreshKeepButton(){PreviewRibbon.Icon(keepButton,autoKeep?"Keep dimensions: ON - every measurement stays visible. Click to turn off.":"Keep dimensions: OFF - click to keep every new measurement.","\uE718");keepButton.Background=new SolidColorBrush(autoKeep?Color.FromRgb(145,203,175):Color.FromRgb(229,238,233));AutomationProperties.SetItemStatus(keepButton,autoKeep?"On":"Off");}
 /// <summary>
 /// A pin is added only when keeping is on and both points exist. If saving fails, the new pin is
 /// removed before rethrowing, so memory and file agree. On success the pair is cleared for the
 /// next measurement.
 /// </summary>
 private void KeepCompleted()
 {if(!autoKeep||first is not Point3D a||second is not Point3D b)return;if(pinned.Count>=100)throw new IOException("100 dimensions kept. Remove an old dimension before adding another.");pinned.Add(new PinnedDimension{A=a,B=b,Offset=dimensionOffset});try{SaveDimensions();}catch{pinned.RemoveAt(pinned.Count-1);throw;}first=second=null;hover=null;}
 /// <summary>
 /// The model path is the dimensions path minus its suffix: "part.stl.dimensions.json" gives
 /// "part.stl". If that model file exists, it provides the stamp. Otherwise SourceExtent written in
 /// invariant culture is used. The keep flag is restored regardless, but pins load only on a
 /// matching stamp, and only those with finite values, up to 100.
 /// </summary>
 private void LoadDimensions(string? file){pinned.Clear();autoKeep=false;RefreshKeepButton();dimensionFile=file;dimensionStamp="";if(file==null||mesh==null)return;var source=file.EndsWith(".dimensions.json")?file[..^".dimensions.json".Length]:"";dimensionStamp=File.Exists(source)?WorkingModel.Stamp(source):mesh.SourceExtent.ToString(CultureInfo.InvariantCulture);if(!File.Exists(file))return;try{var document=Json.Read<PreviewDimensionDocument>(file);autoKeep=document.AutoKeep;RefreshKeepButton();if(document.MeshStamp==dimensionStamp)pinned.AddRange(document.Dimensions.Where(d=>double.IsFinite(d.A.X)&&double.IsFinite(d.A.Y)&&double.IsFinite(d.A.Z)&&double.IsFinite(d.B.X)&&double.IsFinite(d.B.Y)&&double.IsFinite(d.B.Z)&&double.IsFinite(d.Offset)).Take(100));}catch{result.Text="Saved dimensions could not be read.";}}
 /// <summary>
 /// Does nothing when no dimensions file was given. The list is copied into the document.
 /// </summary>
 private void SaveDimensions(){if(dimensionFile!=null)Json.Save(dimensionFile,new PreviewDimensionDocument{AutoKeep=autoKeep,MeshStamp=dimensionStamp,Dimensions=[.. pinned]});}
 /// <summary>
 /// Each pin is measured with the current unit factor and preferences, and drawn with its own
 /// stored offset. A pin is skipped when either end fails to project.
 /// </summary>
 private void DrawPinnedDimensions(){if(!showDimensions||mesh==null||sourceMm is not {} k)return;foreach(var d in pinned){var a=PreviewRuler.Project(d.A,camera,viewport.ActualWidth,viewport.ActualHeight);var b=PreviewRuler.Project(d.B,camera,viewport.ActualWidth,viewport.ActualHeight);if(a is {} p&&b is {} q)DrawDimension(p,q,MeasurementSettings.Format(PreviewRuler.Millimeters(mesh,k,d.A,d.B),preferences.Units,preferences.FractionDenominator),d.Offset);}}
 /// <summary>
 /// The offset is applied along the left-hand perpendicular of the segment. For a=(0,0), b=(100,0)
 /// and offset 32, v=(1,0), the normal is (0,1), and the dimension runs from (0,32) to (100,32)
 /// with its label centred near (50,32) and clamped into the viewport. Extension lines overshoot by
 /// 5 px, and arrowheads are 8 px long. Each line is drawn black and then white for contrast.
 /// Segments shorter than 1 px are skipped.
 /// </summary>
 private void DrawDimension(Point a,Point b,string text,double offset){void Line(Point p,Point q){Overlay.Children.Add(new Line{X1=p.X,Y1=p.Y,X2=q.X,Y2=q.Y,Stroke=Brushes.Black,StrokeThickness=3});Overlay.Children.Add(new Line{X1=p.X,Y1=p.Y,X2=q.X,Y2=q.Y,Stroke=Brushes.White,StrokeThickness=1.4});}Vector v=b-a;if(v.Length<1)return;v.Normalize();Vector normal=new(-v.Y,v.X);Point a2=a+normal*offset,b2=b+normal*offset;Line(a,a2+normal*5);Line(b,b2+normal*5);Line(a2,b2);Line(a2,a2+v*8+normal*3);Line(a2,a2+v*8-normal*3);Line(b2,b2-v*8+normal*3);Line(b2,b2-v*8-normal*3);var label=new TextBlock{Text=text,FontSize=14,Foreground=Brushes.Black,Background=Brushes.White,Padding=new Thickness(4,2,4,2)};label.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));Canvas.SetLeft(label,Math.Clamp((a2.X+b2.X)/2-label.DesiredSize.Width/2,0,Math.Max(0,viewport.ActualWidth-label.DesiredSize.Width)));Canvas.SetTop(label,Math.Clamp((a2.Y+b2.Y)/2-label.DesiredSize.Height/2,0,Math.Max(0,viewport.ActualHeight-label.DesiredSize.Height)));Overlay.Children.Add(label);}
}
