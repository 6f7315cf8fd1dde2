/*
 * Builds the working-drawings window and draws the current sheet on a canvas. The constructor
 * takes a working scene from the source scene, loads the saved drawing document and any shared
 * sheet format, then lays out a ribbon, a canvas with a sidebar, and tabs for cabinet dimensions,
 * materials and the sheet format. Most control handlers write their choice into document.Settings
 * and call Render. Render rebuilds the sheet for the selected wall and view, refreshes the detail
 * grids and calls PaintDrawing. PaintDrawing maps sheet coordinates, with y pointing up and
 * lengths in drawing units, to canvas pixels, and keeps scale, ox and oy for the click handlers in
 * the other partial files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
namespace ElviTia;
public sealed partial class WorkingDrawingsWindow : WorkspaceDocumentWindow {
    /// <summary>
    /// draftBase holds the scene as it was before the first staged draft edit, draftEdits holds the
    /// staged requests in order, and draftSelection holds the id of the part clicked in linked
    /// mode. refreshingDimensionTargets stops the target list's SelectionChanged handler while
    /// RefreshDimensionTargets refills that list.
    /// </summary>
    bool refreshingDimensionTargets;Scene? draftBase;readonly List<DrawingResizeRequest> draftEdits=new();string? draftSelection;
    /// <summary>
    /// draftScope feeds the drag handles and the typed-size box in DrawDraftHandles. draftEdge is
    /// used only as the fixed edge for a typed width, because each drag handle fixes its own
    /// opposite edge.
    /// </summary>
    readonly ComboBox draftScope=new(){ItemsSource=new[]{"Shutter only","Cabinet"},SelectedIndex=0,Width=120},draftEdge=new(){ItemsSource=new[]{"Left","Right","Centre"},SelectedIndex=0,Width=95,ToolTip="Fixed edge for typed width. Dragging fixes the opposite edge."};
    readonly CheckBox draftNeighbours=new(){Content="Adjust neighbours",VerticalAlignment=VerticalAlignment.Center,Margin=new(6)};
    readonly Button draftApply=new(){Content="Apply all changes to 3D"};readonly TextBlock draftCount=new(){VerticalAlignment=VerticalAlignment.Center,Margin=new(6)};
    /// <summary>
    /// linkedBusy is true while an awaited model update or export runs. Handlers and Closing check
    /// it first. drawingRoot is the panel that SetDrawingEnabled disables during that time.
    /// </summary>
    Popup? inlineResize;bool linkedBusy;ListBox? dimensionTargets;readonly CheckBox linkedMode=new(){Content="Edit dimensions in 2D",Margin=new(8),VerticalAlignment=VerticalAlignment.Center};FrameworkElement? drawingRoot;
    /// <summary>
    /// Scene lengths are in millimetres and units is the display unit. factor is millimetres per
    /// display unit: Value and Parse multiply by it, and sheet coordinates divide by it.
    /// </summary>
    readonly Project project;Scene scene;readonly DrawingDocument document;string units;double factor;readonly Canvas canvas=new(){Background=Brushes.White};
    readonly ComboBox walls=new(){Width=240,DisplayMemberPath="Id"},views=new(){Width=155,ItemsSource=WorkingDrawings.Views,SelectedIndex=0};
    readonly TextBox depth=new(){Width=70},cut=new(){Width=70},revision=new(){Width=60},notes=new(){AcceptsReturn=true,Height=70,TextWrapping=TextWrapping.Wrap};
    readonly TextBlock titleBlock=new(){TextWrapping=TextWrapping.Wrap,FontSize=12,Padding=new(8)},status=new(){TextWrapping=TextWrapping.Wrap};
    readonly DataGrid details=new(){AutoGenerateColumns=true,CanUserAddRows=false,CanUserDeleteRows=false},cabinetSizeNotes=new(){AutoGenerateColumns=true,IsReadOnly=true,CanUserAddRows=false},assemblies=new(){AutoGenerateColumns=true,IsReadOnly=true,CanUserAddRows=false};
    readonly ListBox routes=new(){DisplayMemberPath="Name",Height=90};readonly TextBox routeName=new(),spec=new(),points=new(){AcceptsReturn=true,Height=80,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    readonly ComboBox service=new(){ItemsSource=new[]{"Electrical","Data","Lighting","Plumbing","Other"},SelectedIndex=0},verified=new(){ItemsSource=new[]{"Proposed","Verified on site"},SelectedIndex=0};
    /// <summary>
    /// PaintDrawing sets scale (pixels per sheet unit) and ox/oy (the pixel origin of the sheet)
    /// for the mouse handlers that map clicks back to the sheet. sceneRun is the project run that
    /// the working scene was read from.
    /// </summary>
    readonly CheckBox draw=new(){Content="Click drawing to add route points"};double scale=1,ox,oy;DrawingSheet? sheet;string sceneRun="";
    /// <summary>
    /// Units start from the project. A non-empty unit saved with the document overrides them on the
    /// next line.
    /// </summary>
    public WorkingDrawingsWindow(Project p,Scene source){project=p;sceneRun=p.CurrentRun!;scene=OpeningGeometry.Copy(source);units=ProjectUnits.ForProject(p);factor=OutputUnits.For(units).MillimetersPerUnit;
     // When a shared default template exists, it replaces the document's template and paper size.
     // Details are refreshed here, before any UI exists, so the detail rows match this scene in
     // the chosen units.
     document=WorkingDrawings.Load(p);var sharedFormat=DrawingTemplate.LoadDefault();if(sharedFormat!=null){document.Template=sharedFormat;document.Settings.Paper=sharedFormat.Paper;}if(document.Settings.Units.Length>0){units=document.Settings.Units;factor=OutputUnits.For(units).MillimetersPerUnit;}WorkingDrawings.RefreshDetails(scene,document,units);
     Title="Console 3D · 2D Working Drawings (Beta)";Width=1250;Height=850;MaxHeight=SystemParameters.WorkArea.Height-30;MaxWidth=SystemParameters.WorkArea.Width-30;WindowStartupLocation=WindowStartupLocation.CenterOwner;
    var root=new DockPanel{Margin=new(12)};Content=root;var proposedLabel=new TextBlock{Text="2D Working Drawings (Beta)",ToolTip="Full version coming soon",FontSize=12,Foreground=new SolidColorBrush(Color.FromRgb(65,90,80)),Margin=new(6,0,0,6)};DockPanel.SetDock(proposedLabel,Dock.Top);root.Children.Add(proposedLabel);drawingRoot=root;
    // The inline resize popup is not hidden together with the root, so it is closed explicitly
    // when the root becomes hidden.
    root.IsVisibleChanged+=(_,_)=>{if(!root.IsVisible&&inlineResize!=null)inlineResize.IsOpen=false;};
    var ribbon=new PreviewRibbon(new[]{"View","Edit","Dimensions","Electrical","Print","Output"},56);DockPanel.SetDock(ribbon,Dock.Top);root.Children.Add(ribbon);root.Background=new SolidColorBrush(Color.FromRgb(245,248,246));
    // activeFields is the sidebar section that Field appends to, and it is reassigned later.
    // syncingFormat is true while RefreshFormatChoices swaps the format list.
    StackPanel activeFields;ComboBox formatChoice;bool syncingFormat;
    void Add(string tab,string label,UIElement control){ribbon.Label(tab,label);ribbon.Add(tab,control);}
    void Field(string label,UIElement control){activeFields.Children.Add(new TextBlock{Text=label,Margin=new(0,8,0,3),TextWrapping=TextWrapping.Wrap});activeFields.Children.Add(control);}
    void Tool(string tab,string label,FrameworkElement control,double width=145){var group=new StackPanel{Width=width,Margin=new(4)};group.Children.Add(new TextBlock{Text=label,FontSize=11,Margin=new(2,0,2,3)});control.ToolTip=label;control.Margin=new(0);group.Children.Add(control);ribbon.Add(tab,group);}
    void Command(Panel panel,string label,Action action){var b=new Button{Content=label,Margin=new(4),Padding=new(10,5,10,5)};b.Click+=(_,_)=>Try(action);panel.Children.Add(b);}
    // The stored format is normalised for the current units before the list is replaced, so
    // SelectedItem matches an entry. The flag stops the SelectionChanged handler from saving and
    // rendering during the swap.
    void RefreshFormatChoices(){syncingFormat=true;try{document.Settings.Format=WorkingDrawings.NormalizeFormat(units,document.Settings.Format);formatChoice.ItemsSource=WorkingDrawings.FormatsFor(units);formatChoice.SelectedItem=document.Settings.Format;}finally{syncingFormat=false;}}
    // The default depth is 900 mm shown in display units. In inches (factor 25.4), 900/25.4 gives
    // 35.43. Value converts depth and cut back to millimetres.
    Add("View","Wall",walls);views.ToolTip="Choose front, internal, plan or section view";ribbon.Add("View",views);depth.Text=(900/factor).ToString("0.##",CultureInfo.InvariantCulture);depth.ToolTip="Drawing depth in the selected drawing units";Add("View","Depth",depth);Add("View","Section offset",cut);InitializeDrawingNavigation(ribbon);
    ribbon.Command("Dimensions","Reset label positions in this view","\uE777",()=>Try(ResetDimensionLabels));
    ribbon.Command("View","Refresh drawing","\uE72C",()=>Try(Render));
    // AddLinkedEditing fills a temporary panel. Its children are detached before being moved to
    // the Edit tab, because a WPF element can have only one parent. Three buttons, matched by
    // caption, are given ribbon icons.
    var linked=new WrapPanel();AddLinkedEditing(linked);var linkedChildren=linked.Children.Cast<UIElement>().ToArray();linked.Children.Clear();foreach(var item in linkedChildren){if(item is Button b&&b.Content is string caption&&(caption=="Undo model edit"||caption=="Reload model"||caption=="Complete cabinet interiors")){PreviewRibbon.Icon(b,caption,caption.StartsWith("Undo")?"\uE7A7":caption.StartsWith("Reload")?"\uE72C":"\uE8A5");}ribbon.Add("Edit",item);}AddDataExports(ribbon);
    // Export saves first, then opens the produced sheet with the shell so Windows picks the
    // viewer.
    revision.Text=document.Revision;Add("Output","Revision",revision);ribbon.Command("Output","Save drawing details","\uE74E",()=>Try(Save));ribbon.Command("Print","Sheet preview / Print / Export PDF, SVG and DXF","\uE749",()=>Try(()=>{Save();Process.Start(new ProcessStartInfo(WorkingDrawings.Export(project,scene,Face,document,units,Value(depth),Value(cut)))
     {UseShellExecute=true});status.Text="Drawing set exported. Use Print / Save as PDF in the opened sheet. SVG and DXF files are beside it.";}));
    // The bottom-docked notices are added before the tabs, because the last DockPanel child fills
    // whatever space is left.
    var risk=new TextBlock{Text="AI can make mistakes. Verify all dimensions and site conditions before any type of execution.",FontSize=11,Foreground=new SolidColorBrush(Color.FromRgb(85,98,94)),TextWrapping=TextWrapping.Wrap,Margin=new(0,4,0,2)};DockPanel.SetDock(risk,Dock.Bottom);root.Children.Add(risk);DockPanel.SetDock(status,Dock.Bottom);root.Children.Add(status);
    // Added last so that it takes the remaining space between the ribbon and the bottom notices.
    var tabs=new TabControl();root.Children.Add(tabs);
    var drawingTab=new DockPanel();tabs.Items.Add(new TabItem{Header="Drawing",Content=drawingTab});
    // The sidebar docks to the right inside the Drawing tab. The canvas area, added next, fills
    // the rest.
    var sidebar=new StackPanel{Width=275,Margin=new(10)};var scroll=new ScrollViewer{Content=sidebar,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};DockPanel.SetDock(scroll,Dock.Right);drawingTab.Children.Add(scroll);
    var drawingArea=new DockPanel();var toolbar=new Border{BorderBrush=Brushes.DimGray,BorderThickness=new(1),Child=titleBlock};DockPanel.SetDock(toolbar,Dock.Bottom);drawingArea.Children.Add(toolbar);drawingArea.Children.Add(canvas);drawingTab.Children.Add(new Border{BorderBrush=Brushes.Gray,BorderThickness=new(1),Child=drawingArea});
    // Sidebar is grouped into expandable sections.
    var dimensionsBox=new StackPanel();var notesBox=new StackPanel();
    sidebar.Children.Add(new Expander{Header="Dimension selection",IsExpanded=true,Content=dimensionsBox,Margin=new(0,5,0,8)});
    sidebar.Children.Add(new Expander{Header="Verification & notes",Content=notesBox,Margin=new(0,5,0,8)});
    activeFields=dimensionsBox;
    // The selected value is the Key of FractionChoices. A denominator of 1 in inches or feet also
    // switches the format to feet and inches.
    var unitChoice=new ComboBox{ItemsSource=new[]{"Millimeters","Centimeters","Meters","Inches","Feet"},SelectedItem=units};formatChoice=new ComboBox();syncingFormat=false;RefreshFormatChoices();var fractionChoice=new ComboBox{ItemsSource=MeasurementSettings.FractionChoices,SelectedValuePath="Key",DisplayMemberPath="Value",SelectedValue=document.Settings.FractionDenominator};Tool("Dimensions","Precision (display only)",fractionChoice,195);fractionChoice.SelectionChanged+=(_,_)=>Try(()=>{document.Settings.FractionDenominator=(int)fractionChoice.SelectedValue!;if(document.Settings.FractionDenominator==1&&units is "Inches"or"Feet")formatChoice.SelectedItem="Feet / inches";Render();});
    var dimensionChoice=new ComboBox{ItemsSource=new[]{"None","Overall only","Cabinets + overall","Selected parts + overall","Electrical","Plumbing"},SelectedItem=document.Settings.Dimensions};var textAlignment=new ComboBox{ItemsSource=DrawingTextAlignment.Options,SelectedItem=document.Settings.TextAlignment};Tool("Dimensions","Text alignment",textAlignment,195);textAlignment.SelectionChanged+=(_,_)=>Try(()=>{document.Settings.TextAlignment=(string)textAlignment.SelectedItem!;Render();});
    var textChoice=new ComboBox{ItemsSource=new double[]{10,12,14,16,18,22},SelectedItem=document.Settings.TextSize};var layoutChoice=new ComboBox{ItemsSource=new[]{"Single outer row","Double outer rows","Triple outer rows"},SelectedItem=document.Settings.DimensionLayout};var spacingChoice=new ComboBox{ItemsSource=new double[]{2.5,3,4,5,6},SelectedItem=document.Settings.RowSpacing};
    Tool("Dimensions","Rows",layoutChoice,175);Tool("Dimensions","Row spacing",spacingChoice,85);layoutChoice.SelectionChanged+=(_,_)=>Try(()=>{document.Settings.DimensionLayout=(string)layoutChoice.SelectedItem!;Render();});spacingChoice.SelectionChanged+=(_,_)=>Try(()=>{document.Settings.RowSpacing=(double)spacingChoice.SelectedItem!;Render();});
    var minimumChoice=new ComboBox{ItemsSource=new double[]{0,5,10,25,50},SelectedItem=document.Settings.MinimumDetailMm};
    Tool("Dimensions","Min. detail mm (0 = all)",minimumChoice,140);minimumChoice.SelectionChanged+=(_,_)=>Try(()=>{document.Settings.MinimumDetailMm=(double)minimumChoice.SelectedItem!;Render();});
    var paperChoice=new ComboBox{ItemsSource=new[]{"A3","A4"},SelectedItem=document.Settings.Paper};Tool("Dimensions","Units",unitChoice,110);Tool("Dimensions","Format",formatChoice,140);Field("Dimensions to show",dimensionChoice);dimensionChoice.ToolTip="Electrical / Plumbing: point distance from the wall left edge and height above wall base. Add plumbing points as Plumbing service routes.";Tool("Dimensions","Text size",textChoice,80);Tool("Print","Paper size",paperChoice,100);
    // Selection is multiple so that several parts can be dimensioned together. Its items are
    // DrawingDimensionTarget rows that RefreshDimensionTargets fills.
    var targets=new ListBox{Height=230,SelectionMode=SelectionMode.Multiple,DisplayMemberPath="DisplayLabel"};dimensionTargets=targets;ScrollViewer.SetHorizontalScrollBarVisibility(targets,ScrollBarVisibility.Disabled);
    var labelTemplate=new FrameworkElementFactory(typeof(TextBlock));labelTemplate.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding("DisplayLabel"));labelTemplate.SetValue(TextBlock.TextWrappingProperty,TextWrapping.Wrap);labelTemplate.SetValue(FrameworkElement.MarginProperty,new Thickness(3,4,3,4));labelTemplate.SetValue(FrameworkElement.MaxWidthProperty,245.0);
    // WPF does not allow both DisplayMemberPath and ItemTemplate, so the path is cleared before
    // the wrapping template is set.
    targets.DisplayMemberPath="";targets.ItemTemplate=new DataTemplate{VisualTree=labelTemplate};
    // The list is shown only while the dimension mode is "Selected parts + overall". The
    // dimensionChoice handler toggles it.
    var targetSection=new StackPanel{Visibility=document.Settings.Dimensions=="Selected parts + overall"?Visibility.Visible:Visibility.Collapsed};targetSection.Children.Add(new TextBlock{Text="Main items on selected wall",Margin=new(0,8,0,3)});targetSection.Children.Add(targets);dimensionsBox.Children.Add(targetSection);
    targets.ToolTip="Select cabinet fronts or appliances on this wall. Internal panels and small fittings are omitted. Choose Selected parts + overall to dimension these items.";
    // Ids not shown in the list, for example parts on other walls, are kept. Ids in the list are
    // replaced by the current selection. Stored {A,B,X} with the list showing A,B,C and selection
    // B,C gives {X,B,C}.
    targets.SelectionChanged+=(_,_)=>{if(refreshingDimensionTargets)return;Try(()=>{var visible=targets.Items.Cast<DrawingDimensionTarget>().Select(o=>o.Id).ToHashSet();document.Settings.SelectedIds=document.Settings.SelectedIds.Where(id=>!visible.Contains(id)).Concat(targets.SelectedItems.Cast<DrawingDimensionTarget>().Select(o=>o.Id)).Distinct().ToList();Render();});};
    // Depth, cut and route points are read into millimetres with the old factor before units and
    // factor change, then written back in the new unit. Point "100, 50" in millimetres becomes
    // "10, 5" in centimetres. A malformed point line throws before units change.
    unitChoice.SelectionChanged+=(_,_)=>Try(()=>{double d=Value(depth),c=Value(cut);var oldPoints=points.Text.Split('\n',StringSplitOptions.RemoveEmptyEntries).Select(l=>l.Trim().Split(',')).Select(v=>v.Length==2?new[]{Parse(v[0]),Parse(v[1])}:throw new IOException("Save or clear invalid route points before changing units.")).ToArray();units=(string)unitChoice.SelectedItem!;factor=OutputUnits.For(units).MillimetersPerUnit;document.Settings.Units=units;RefreshFormatChoices();DimensionNumberBox.Set(depth,d/factor);DimensionNumberBox.Set(cut,c/factor);points.Text=string.Join(Environment.NewLine,oldPoints.Select(v=>(v[0]/factor).ToString("0.########",CultureInfo.InvariantCulture)+", "+(v[1]/factor).ToString("0.########",CultureInfo.InvariantCulture)));WorkingDrawings.RefreshDetails(scene,document,units);Render();});
    // Skips changes caused by RefreshFormatChoices, and a null selection while the ItemsSource is
    // being replaced.
    formatChoice.SelectionChanged+=(_,_)=>{if(syncingFormat||formatChoice.SelectedItem is not string selectedFormat)return;Try(()=>{document.Settings.Format=WorkingDrawings.NormalizeFormat(units,selectedFormat);Render();});};
    dimensionChoice.SelectionChanged+=(_,_)=>Try(()=>{document.Settings.Dimensions=(string)dimensionChoice.SelectedItem!;targetSection.Visibility=document.Settings.Dimensions=="Selected parts + overall"?Visibility.Visible:Visibility.Collapsed;Render();});
    textChoice.SelectionChanged+=(_,_)=>Try(()=>{document.Settings.TextSize=(double)textChoice.SelectedItem!;Render();});
    // Paper only updates the setting. It is used when the template is saved and when the sheet is
    // exported.
    paperChoice.SelectionChanged+=(_,_)=>document.Settings.Paper=(string)paperChoice.SelectedItem!;
    // Architectural service route planning.
    activeFields=notesBox;ribbon.Command("Electrical","Suggestions / switch schedule","\uE713",()=>Try(()=>{new ElectricalPlannerWindow(project,scene){Owner=DialogOwner}.ShowDialog();Render();}));routes.Height=65;points.Height=60;Tool("Electrical","Wall routes",routes,145);Tool("Electrical","Route name",routeName,145);Tool("Electrical","Service",service,110);Tool("Electrical","Cable / pipe",spec,145);Field("Verification",verified);Tool("Electrical","Points: left, height",points,145);draw.Content="Pick route points";draw.ToolTip="Click drawing to add route points; coordinates use selected drawing units";ribbon.Add("Electrical",draw);
    // Save route parses "x, y" lines in display units into millimetres. It needs 2 to 200 points,
    // with x inside the wall width and y inside TopMm minus BottomMm. On a 3000 mm wall, x = 3100
    // is refused. It edits the selected route, or adds a new one for this face, then saves and
    // renders.
    var routeCommand=new StackPanel();ribbon.Add("Electrical",routeCommand);Command(routeCommand,"New route",()=>{routes.SelectedItem=null;routeName.Text="Cable route";spec.Clear();points.Clear();verified.SelectedIndex=0;});Command(routeCommand,"Save route",()=>{var p=points.Text.Split('\n',StringSplitOptions.RemoveEmptyEntries).Select(line=>line.Trim().Split(',')).Select(v=>v.Length==2?new[]{Parse(v[0]),Parse(v[1])}:throw new IOException("Each route point needs x,y.")).ToList();if(p.Count<2||p.Count>200||p.Any(v=>v[0]<0||v[0]>Face.Area.WidthMm||v[1]<0||v[1]>Face.Area.TopMm-Face.Area.BottomMm))throw new IOException("Add 2–200 points inside this wall.");if(string.IsNullOrWhiteSpace(routeName.Text))throw new IOException("Enter a route name.");var route=routes.SelectedItem as ServiceRoute;if(route==null){route=new ServiceRoute{FaceId=Face.Id};document.Routes.Add(route);}route.Name=routeName.Text.Trim();route.Service=(string)service.SelectedItem!;route.Specification=spec.Text;route.Verification=(string)verified.SelectedItem!;route.Points=p;RefreshRoutes();Save();Render();});Command(routeCommand,"Delete selected route",()=>{if(routes.SelectedItem is ServiceRoute route){document.Routes.Remove(route);RefreshRoutes();Save();Render();}});
    // Every route command button becomes a small icon button, with the icon chosen by its caption
    // prefix.
    foreach(var button in routeCommand.Children.Cast<Button>()){var t=button.Content.ToString()!;PreviewRibbon.Icon(button,t,t.StartsWith("New")?"\uE710":t.StartsWith("Save")?"\uE74E":"\uE74D");button.Width=30;button.Height=28;button.Padding=new(4);button.Margin=new(2);}
Field("Drawing notes",notes);notes.Text=document.Notes;
    // Shows the selected route, converting its millimetre points to display units with at most two
    // decimals.
    routes.SelectionChanged+=(_,_)=>{if(routes.SelectedItem is not ServiceRoute route)return;routeName.Text=route.Name;spec.Text=route.Specification;service.SelectedItem=route.Service;verified.SelectedItem=route.Verification;points.Text=string.Join(Environment.NewLine,route.Points.Select(v=>(v[0]/factor).ToString("0.##",CultureInfo.InvariantCulture)+", "+(v[1]/factor).ToString("0.##",CultureInfo.InvariantCulture)));};
    // The two label rows size to their text, and the two grids share the remaining height equally.
    var cabinetTab=new Grid();
    cabinetTab.RowDefinitions.Add(new(){Height=GridLength.Auto});cabinetTab.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)});
    cabinetTab.RowDefinitions.Add(new(){Height=GridLength.Auto});cabinetTab.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)});
    cabinetTab.Children.Add(new TextBlock{Text="Assembly dimensions",Margin=new(8),FontWeight=FontWeights.SemiBold});
    Grid.SetRow(assemblies,1);cabinetTab.Children.Add(assemblies);
    var cabinetSizeLabel=new TextBlock{Text="Cabinet / furniture size details - references match the drawing",Margin=new(8),FontWeight=FontWeights.SemiBold};
    Grid.SetRow(cabinetSizeLabel,2);cabinetTab.Children.Add(cabinetSizeLabel);
    Grid.SetRow(cabinetSizeNotes,3);cabinetTab.Children.Add(cabinetSizeNotes);
    tabs.Items.Add(new TabItem{Header="Cabinet dimensions",Content=cabinetTab});
    // The model-derived columns are locked. The other generated columns stay editable as free
    // notes.
    details.AutoGeneratingColumn+=(_,e)=>{if(e.PropertyName is "ObjectId" or "Name" or "Dimensions")e.Column.IsReadOnly=true;};var detailPanel=new DockPanel();var detailNote=new TextBlock{Text="Actual model part dimensions are read-only. Fill material, ply thickness (include units in your notes), appliance model, required opening and ventilation clearances. Blank values remain unspecified. These notes do not resize the model.",TextWrapping=TextWrapping.Wrap,Margin=new(8)};DockPanel.SetDock(detailNote,Dock.Top);detailPanel.Children.Add(detailNote);detailPanel.Children.Add(details);tabs.Items.Add(new TabItem{Header="Materials & appliances",Content=detailPanel});
    var templatePanel=new StackPanel{Margin=new(20),MaxWidth=700,HorizontalAlignment=HorizontalAlignment.Left};templatePanel.Children.Add(new TextBlock{Text="Drawing format · reusable architect title block",FontSize=20});
    templatePanel.Children.Add(new TextBlock{Text="Save once as your default to use this format in every project on this Windows profile. Project name, view, revision and date are filled automatically.",TextWrapping=TextWrapping.Wrap,Margin=new(0,10,0,12)});
    // Each box writes its value to the template on every keystroke and re-renders, so the title
    // block updates as the user types. limit caps the length of the text.
    void Setting(string name,string value,Action<string> update,int limit=100){templatePanel.Children.Add(new TextBlock{Text=name,Margin=new(0,6,0,2)});var box=new TextBox{Text=value,MaxLength=limit,MinWidth=600};box.TextChanged+=(_,_)=>{update(box.Text);Try(Render);};templatePanel.Children.Add(box);}
    Setting("Company / studio name",document.Template.Company,v=>document.Template.Company=v);Setting("Architect name / registration",document.Template.Architect,v=>document.Template.Architect=v);Setting("Address",document.Template.Address,v=>document.Template.Address=v,180);Setting("Phone / email / website",document.Template.Contact,v=>document.Template.Contact=v,160);Setting("Drawn by",document.Template.DrawnBy,v=>document.Template.DrawnBy=v);Setting("Checked by",document.Template.CheckedBy,v=>document.Template.CheckedBy=v);Setting("Footer note",document.Template.Footer,v=>document.Template.Footer=v,180);
    void TemplateCommand(string label,Action action){var b=new Button{Content=label,Margin=new(4),Padding=new(10,5,10,5)};b.Click+=(_,_)=>Try(action);templatePanel.Children.Add(b);}
    // The current paper size is copied into the template before it is stored as the default for
    // later projects.
    TemplateCommand("Save format for all drawings",()=>{Save();document.Template.Paper=document.Settings.Paper;document.Template.SaveDefault();status.Text="Console 3D drawing format saved. It will apply when opening drawing editors in any project.";});
    tabs.Items.Add(new TabItem{Header="Sheet format",Content=new ScrollViewer{Content=templatePanel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
    // Only faces with an Area are listed. Choosing a wall sets the section offset to half its
    // width in display units, reloads that face's routes and resets zoom and pan. Canvas resizes
    // re-render so the sheet refits.
    walls.ItemsSource=WallFaces.All(scene).Where(f=>f.Area!=null).ToArray();walls.SelectionChanged+=(_,_)=>Try(()=>{cut.Text=(Face.Area.WidthMm/2/factor).ToString("0.##",CultureInfo.InvariantCulture);RefreshRoutes();ResetDrawingNavigation();Render();});views.SelectionChanged+=(_,_)=>Try(()=>{ResetDrawingNavigation();Render();});canvas.SizeChanged+=(_,_)=>Try(Render);
    // Route picking works only in the first two views. The y value is flipped because the sheet's
    // y axis points up, and both values snap to 0.25 in, 5 mm or 0.01 otherwise. In millimetres, a
    // click at 123.4 is stored as 125. Clicks outside the sheet are ignored.
    canvas.MouseLeftButtonDown+=(_,e)=>{if(draw.IsChecked!=true||sheet==null||views.SelectedIndex>1)return;var point=e.GetPosition(canvas);double step=units=="Inches"?.25:units=="Millimeters"?5:.01;double x=Math.Round((point.X-ox)/scale/step)*step,y=Math.Round((sheet.Height-(point.Y-oy)/scale)/step)*step;if(x<0||y<0||x>sheet.Width||y>sheet.Height)return;points.Text+=(points.Text.Trim().Length>0?Environment.NewLine:"")+x.ToString("0.##",CultureInfo.InvariantCulture)+", "+y.ToString("0.##",CultureInfo.InvariantCulture);};
    // Setting the index raises the walls SelectionChanged handler, which performs the first
    // render.
    walls.SelectedIndex=0;status.Text=document.SourceRun!=project.CurrentRun?"Model changed since these annotations were saved. Review routes and specifications against this model before exporting.":"Console 3D working drawings (Beta) · Choose wall, view and details. Service routes are user-defined.";
    // Closing is blocked while a model update runs. A pending draft needs confirmation, and if the
    // user accepts, the scene goes back to draftBase. If the optional save fails, the close is
    // cancelled and the message is shown.
    Closing+=(_,e)=>{if(linkedBusy){e.Cancel=true;return;}if(draftEdits.Count>0&&!DraftDiscardDialog.Confirm(DialogOwner)){e.Cancel=true;return;}if(draftEdits.Count>0&&draftBase!=null){scene=OpeningGeometry.Copy(draftBase);draftEdits.Clear();draftBase=null;WorkingDrawings.RefreshDetails(scene,document,units);}if(ThemedMessageBox.Show(DialogOwner,"Save working drawing details before closing?","Console 3D",MessageBoxButton.YesNo,MessageBoxImage.None)==MessageBoxResult.Yes){try{Save();}catch(Exception ex){status.Text=ex.Message;e.Cancel=true;}}};}
    /// <summary>
    /// Reads invariant-culture numbers and rejects NaN and infinity. The result is in millimetres.
    /// </summary>
    double Parse(string t){if(!double.TryParse(t,NumberStyles.Float,CultureInfo.InvariantCulture,out double n)||!double.IsFinite(n))throw new IOException("Invalid route coordinate.");return n*factor;}
    /// <summary>
    /// Every UI action goes through this, so its exception appears in the status line instead of
    /// escaping the handler.
    /// </summary>
    void Try(Action action){try{action();}catch(Exception ex){status.Text=ex.Message;}}
    /// <summary>
    /// Lists only the routes that belong to the selected wall face.
    /// </summary>
    void RefreshRoutes(){routes.ItemsSource=document.Routes.Where(x=>x.FaceId==Face.Id).ToArray();}
    /// <summary>
    /// Refuses to save when the model run has changed since loading. The pending cell and row edits
    /// are committed first so typed grid values reach document.Details. SourceRun records which run
    /// these notes describe.
    /// </summary>
    void Save(){if(project.CurrentRun!=sceneRun)throw new IOException("Model changed while this drawing was open. Close and reopen working drawings.");details.CommitEdit(DataGridEditingUnit.Cell,true);details.CommitEdit(DataGridEditingUnit.Row,true);document.Revision=revision.Text;document.Notes=notes.Text;document.SourceRun=project.CurrentRun!;WorkingDrawings.Save(project,document);status.Text="Console 3D drawing details saved.";}
    /// <summary>
    /// Electrical layout is reloaded on every render, and any open popup closes because its
    /// position would be stale. Nothing is drawn until both a wall and a view are selected.
    /// </summary>
    void Render(){document.Electrical=ElectricalLayout.Load(project);inlineResize?.IsOpen=false;if(walls.SelectedItem==null||views.SelectedItem==null)return;if(sceneRun.Length==0)sceneRun=project.CurrentRun!;RefreshDimensionTargets();
        // Pending draft edits are announced at the top of the title block.
        sheet=WorkingDrawings.Build(scene,Face,(string)views.SelectedItem!,units,Value(depth),Value(cut),document);titleBlock.Text=(draftEdits.Count>0?"DRAFT - "+draftEdits.Count+" pending edits\n":"")+document.Template.Caption(project.Name,sheet.Title,revision.Text,units);PaintDrawing();
        // The full floor plan treats every object as visible. Other views use only the parts found
        // within the drawing depth of this face.
        var visible=(views.SelectedItem as string)=="Full floor plan"?scene.Objects.Select(x=>x.Id).ToHashSet():WorkingDrawings.Parts(scene,Face,Value(depth)).Select(x=>x.Item1.Id).ToHashSet();
        WorkingDrawings.RefreshDetails(scene,document,units);details.ItemsSource=document.Details.Where(x=>visible.Contains(x.ObjectId)).ToArray();assemblies.ItemsSource=WorkingDrawings.Assemblies(scene,Face,units,Value(depth),document.Settings.FractionDenominator);cabinetSizeNotes.ItemsSource=DrawingCabinetDetails.Notes(scene,Face,Value(depth),units,document.Settings);}
    /// <summary>
    /// Scale is the smaller of the width and height fits of sheet plus margins, with the canvas
    /// size floored at 1 px and the scale at 0.001. A 1000×600 canvas and a 3000+200 by 2000+200
    /// sheet give min(0.3125, 0.2727) = 0.2727.
    /// </summary>
    void PaintDrawing(){if(sheet==null)return;canvas.Children.Clear();scale=Math.Max(0.001,Math.Min(Math.Max(1,canvas.ActualWidth)/(sheet.Width+sheet.LeftMargin+sheet.RightMargin),Math.Max(1,canvas.ActualHeight)/(sheet.Height+sheet.TopMargin+sheet.BottomMargin)));
        // Zoom multiplies the fitted scale, and pan shifts the origin in pixels.
        scale*=drawingZoom;ox=sheet.LeftMargin*scale+drawingPan.X;oy=sheet.TopMargin*scale+drawingPan.Y;
        // Canvas y is oy + (Height − y)·scale, which turns the upward sheet axis into the downward
        // screen axis. Colour follows the layer, and service lines are twice as thick.
        foreach(var l in sheet.Lines)canvas.Children.Add(new Line{X1=ox+l.X1*scale,Y1=oy+(sheet.Height-l.Y1)*scale,X2=ox+l.X2*scale,Y2=oy+(sheet.Height-l.Y2)*scale,Stroke=l.Layer=="ELECTRICAL"?Brushes.Teal:l.Layer=="SERVICES"?Brushes.Firebrick:(l.Layer=="DIMENSIONS"||l.Layer=="SERVICE_DIMENSIONS")?Brushes.SteelBlue:Brushes.Gray,StrokeThickness=l.Layer=="SERVICES"?2:1});
        // Each label is measured and then centred on its point. The angle is negated because
        // screen y points down. Font size follows scale, with a minimum of 1.
        foreach(var t in sheet.Texts){var element=new TextBlock{Text=t.Value,FontSize=Math.Max(1,sheet.LabelHeight*scale),LayoutTransform=new RotateTransform(-t.Angle),Foreground=Brushes.Black,Background=Brushes.White};element.Measure(new(double.PositiveInfinity,double.PositiveInfinity));Canvas.SetLeft(element,ox+t.X*scale-element.DesiredSize.Width/2);Canvas.SetTop(element,oy+(sheet.Height-t.Y)*scale-element.DesiredSize.Height/2);ConnectDimensionLabel(element,t);canvas.Children.Add(element);}
        // Draft handles are drawn last so they sit above the drawing.
        DrawDraftHandles();}
}
