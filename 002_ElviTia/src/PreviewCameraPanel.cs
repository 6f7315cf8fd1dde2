/*
 * Builds a side panel that lists the project's visible preview cameras for the current run. Each
 * row has a view button, a save icon, a collapsible settings host and a hidden rename editor.
 * Viewing, saving, adding, hidden objects and the panorama are raised as events for the host
 * window to handle. Delete, restore and rename call PreviewCameras directly and then update the
 * panel. Reload rebuilds every row and the id-keyed dictionaries, then reapplies the selection
 * through Select; the fields selected and expanded carry state between clicks.
 */
using System; using System.Collections.Generic; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
namespace ElviTia;
public sealed class PreviewCameraPanel : DockPanel {
    /// <summary>
    /// Id of the row whose settings host holds SettingsContent, or null while every host is
    /// collapsed.
    /// </summary>
    private string expanded;
    private readonly Project project;
    /// <summary>
    /// Passed to PreviewCameras.ReadScene on every Reload; SetRun replaces it and rebuilds.
    /// </summary>
    private string run;
    /// <summary>
    /// Survives Reload, so the same camera is highlighted again after a rebuild. If that id is no
    /// longer listed, no row matches and every save icon stays disabled.
    /// </summary>
    private string selected;
    private readonly StackPanel rows=new();
    /// <summary>
    /// These three maps are keyed by camera id and cleared by each Reload. If two entries shared an
    /// id, only the last row would be reachable through them.
    /// </summary>
    private readonly Dictionary<string,StackPanel> settingsHosts=[];
    private readonly Dictionary<string,Button> viewButtons=[];
    private readonly Dictionary<string,Button> saveButtons=[];
    /// <summary>
    /// Shows the camera count after a reload, and the message of any exception caught in this
    /// panel.
    /// </summary>
    private readonly TextBlock message=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(6)};
    public PreviewCameraPanel(Project project,string run){this.project=project;this.run=run;Margin=new Thickness(6);
        var header=new StackPanel();DockPanel.SetDock(header,Dock.Top);Children.Add(header);
        header.Children.Add(new TextBlock{Text="Camera views",FontSize=17,FontWeight=FontWeights.SemiBold});
        header.Children.Add(new TextBlock{Text="Click a camera for settings. Save with the adjacent icon. Right-click to rename or delete.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,6)});
        var panorama=new Button{Content="360° camera · Open room view",Margin=new Thickness(0,4,0,8),Padding=new Thickness(8),
            ToolTip="Look all around the room and move the camera in plan"};
        header.Children.Add(panorama);panorama.Click+=(_,_)=>PanoramaRequested?.Invoke();
        var create=new StackPanel{Margin=new Thickness(0,6,0,0)};StackPanel toolbar=new(){Orientation=Orientation.Horizontal};create.Children.Add(toolbar);
        // Explicit icons keep camera actions compact.
        Button CreateToolButton(string label,string path){var b=new Button{Width=32,Height=32,Padding=new Thickness(7),Margin=new Thickness(0,0,6,0),ToolTip=label,
            Content=new Path{Data=Geometry.Parse(path),Stroke=new SolidColorBrush(Color.FromRgb(37,91,79)),StrokeThickness=1.7,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,StrokeLineJoin=PenLineJoin.Round,Stretch=Stretch.Uniform,Width=18,Height=18}};
            // The button's only content is an icon path, so the label is also set as its
            // automation name.
            System.Windows.Automation.AutomationProperties.SetName(b,label);toolbar.Children.Add(b);return b;}
        var add=CreateToolButton("Add camera — save current angle","M 2,7 L 6,7 L 8,4 L 14,4 L 16,7 L 20,7 L 20,19 L 2,19 Z M 13,13 A 4,4 0 1 1 5,13 A 4,4 0 1 1 13,13 M 18,1 L 18,5 M 16,3 L 20,3");
        var createBox=new StackPanel{Visibility=Visibility.Collapsed};var name=new TextBox{MaxLength=120,ToolTip="New camera name"};
        createBox.Children.Add(name);
        // The box closes only when an AddRequested handler returns true. With no handler, the ??
        // false keeps it open so the name can be edited and retried.
        void ConfirmAdd(){if(AddRequested?.Invoke(name.Text)??false)createBox.Visibility=Visibility.Collapsed;}
        // Each opening resets the name to the default and selects it, so typing replaces it.
        add.Click+=(_,_)=>{name.Text="My camera";createBox.Visibility=Visibility.Visible;name.Focus();name.SelectAll();};
        var actions=new StackPanel{Orientation=Orientation.Horizontal};var confirm=new Button{Content="Add current view"};var cancel=new Button{Content="Cancel"};
        actions.Children.Add(confirm);actions.Children.Add(cancel);createBox.Children.Add(actions);create.Children.Add(createBox);confirm.Click+=(_,_)=>ConfirmAdd();
        // Enter and Escape are marked handled so they don't reach the surrounding controls.
        cancel.Click+=(_,_)=>createBox.Visibility=Visibility.Collapsed;name.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){ConfirmAdd();e.Handled=true;}else if(e.Key==Key.Escape){createBox.Visibility=Visibility.Collapsed;e.Handled=true;}};
        CreateToolButton("Hidden objects in this camera","M 2,10 Q 10,0 18,10 Q 10,20 2,10 M 13,10 A 3,3 0 1 1 7,10 A 3,3 0 1 1 13,10 M 2,2 L 18,18").Click+=(_,_)=>HiddenRequested?.Invoke();
        CreateToolButton("Restore deleted cameras","M 3,8 A 8,8 0 1 1 3,15 M 3,2 L 3,8 L 9,8").Click+=(_,_)=>{try{PreviewCameras.Restore(project);Reload();}catch(Exception ex){message.Text=ex.Message;}};
        // Bottom-docked children must be added before the ScrollViewer, because a DockPanel
        // stretches its last child over the remaining space. Because message is added before
        // create, message sits lowest.
        DockPanel.SetDock(message,Dock.Bottom);Children.Add(message);DockPanel.SetDock(create,Dock.Bottom);Children.Add(create);
        Children.Add(new ScrollViewer{Content=rows,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});Reload();}
    public void SetRun(string value){run=value;Reload();}
    /// <summary>
    /// A single element shared by all rows. A WPF element can have only one parent, so a host must
    /// give it up before another host takes it.
    /// </summary>
    public FrameworkElement SettingsContent{get;set;}
    /// <summary>
    /// One-shot flag: the next click on the already selected camera raises View again, and the
    /// click then resets the flag.
    /// </summary>
    public bool ReloadViewOnClick{get;set;}
    public event Action<Scene,PreviewCameraEntry,PreviewCameraAction> Requested;public event Func<string,bool> AddRequested;
    /// <summary>
    /// Selecting a different camera collapses every settings host. Reselecting the expanded one
    /// keeps its settings open.
    /// </summary>
    public event Action HiddenRequested;public event Action PanoramaRequested;public void Select(string id){selected=id;
        if(expanded!=id){foreach(var host in settingsHosts.Values){host.Children.Clear();host.Visibility=Visibility.Collapsed;}expanded=null;}
        // Only the selected row's save icon is enabled, and only its view button turns bold with a
        // green background. For example, Select("b") disables the save icon of "a" and clears the
        // custom background of "a".
        foreach(var b in saveButtons)b.Value.IsEnabled=b.Key==id;foreach(var b in viewButtons){var active=b.Key==id;b.Value.FontWeight=active?FontWeights.Bold:FontWeights.Normal;if(active)
            b.Value.Background=new SolidColorBrush(Color.FromRgb(200,230,216));else b.Value.ClearValue(Button.BackgroundProperty);}}
    /// <summary>
    /// Errors from reading the scene or building rows are shown in message rather than thrown to
    /// the caller.
    /// </summary>
    public void Reload(){try{var scene=PreviewCameras.ReadScene(project,run);var visible=PreviewCameras.Visible(project,scene);
        foreach(var host in settingsHosts.Values)host.Children.Clear();settingsHosts.Clear();expanded=null;rows.Children.Clear();viewButtons.Clear();saveButtons.Clear();
        // For example, 8 visible cameras in a non-exterior project whose scene has rooms give "8
        // camera views · 4 per room; deleted views stay hidden. Add camera saves your own angle."
        message.Text=visible.Count+" camera views · "+(project.Type=="Exterior"?"Exterior views.":scene.Rooms.Count>0?"4 per room; deleted views stay hidden.":"Room bounds unavailable; use Add camera.")+" Add camera saves your own angle.";
        foreach(var entry in visible){var block=new StackPanel{Margin=new Thickness(0,0,0,2)};
            // Name controls the current angle; the row icon is the only save action.
            var row=new Grid();row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});block.Children.Add(row);
            // displayed is a per-row copy that a rename replaces, so later Save and View events
            // carry the new name while entry keeps the name it was loaded with.
            var displayed=entry;var view=new Button{Content=new TextBlock{Text=entry.Name,TextTrimming=TextTrimming.CharacterEllipsis,TextWrapping=TextWrapping.NoWrap},
                HorizontalContentAlignment=HorizontalAlignment.Left,FontSize=11,Height=26,Padding=new Thickness(6,2,6,2),Margin=new Thickness(0,0,4,0),ToolTip=entry.Name+" · Click to view; right-click to rename/delete"};
            viewButtons[entry.Id]=view;row.Children.Add(view);
            var host=new StackPanel{Visibility=Visibility.Collapsed};settingsHosts[entry.Id]=host;block.Children.Add(host);
            var save=new Button();PreviewRibbon.Icon(save,"Save view for "+entry.Name,"\uE74E");save.Width=28;save.Height=26;save.Padding=new Thickness(3);save.Margin=new Thickness(0);
            save.IsEnabled=selected==entry.Id;saveButtons[entry.Id]=save;Grid.SetColumn(save,1);row.Children.Add(save);
            // The handler passes the scene read by this Reload, not one read later.
            save.Click+=(_,_)=>Requested?.Invoke(scene,displayed,PreviewCameraAction.Save);
            view.Click+=(_,_)=>{
                // Selecting the camera also opens its saved angle. Its icon remains
                // the explicit command for storing any changed angle.
                if(selected!=entry.Id||ReloadViewOnClick){Select(entry.Id);Requested?.Invoke(scene,displayed,PreviewCameraAction.View);ReloadViewOnClick=false;}
                if(expanded==entry.Id){host.Children.Clear();host.Visibility=Visibility.Collapsed;expanded=null;return;}
                // Emptying every other host detaches SettingsContent before it is added here.
                foreach(var other in settingsHosts.Values){other.Children.Clear();other.Visibility=Visibility.Collapsed;}
                expanded=entry.Id;if(SettingsContent!=null)host.Children.Add(SettingsContent);host.Visibility=Visibility.Visible;};
            // Contextual management uses an in-place editor.
            var menu=new ContextMenu();var edit=new MenuItem{Header="Rename…"};var delete=new MenuItem{Header="Delete"};menu.Items.Add(edit);menu.Items.Add(delete);view.ContextMenu=menu;
            // A successful delete rebuilds the list so the row disappears. A failure leaves the
            // list as it was and shows the error.
            delete.Click+=(_,_)=>{try{PreviewCameras.Delete(project,entry.Id);Reload();}catch(Exception ex){message.Text=ex.Message;}};
            var renameBox=new Grid{Visibility=Visibility.Collapsed,Margin=new Thickness(0,5,0,0)};
            renameBox.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});renameBox.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});renameBox.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            var input=new TextBox{MaxLength=120,MinWidth=60,VerticalContentAlignment=VerticalAlignment.Center,ToolTip="Camera name"};renameBox.Children.Add(input);
            var ok=new Button{Content="Save",Padding=new Thickness(6,4,6,4),Margin=new Thickness(4,0,0,0)};Grid.SetColumn(ok,1);renameBox.Children.Add(ok);
            var no=new Button{Content="Cancel",Padding=new Thickness(6,4,6,4),Margin=new Thickness(4,0,0,0)};Grid.SetColumn(no,2);renameBox.Children.Add(no);
            // Takes the name returned by Rename and updates only this row's label instead of
            // reloading. On an exception the editor stays open with the error in message.
            void CommitRename(){try{var name=PreviewCameras.Rename(project,entry.Id,input.Text);displayed=entry with{Name=name};((TextBlock)view.Content).Text=name;renameBox.Visibility=Visibility.Collapsed;message.Text="Camera renamed to "+name+". Saved view settings are unchanged.";}catch(Exception ex){message.Text=ex.Message;}}
            // Prefills with displayed, so a second rename starts from the latest name.
            edit.Click+=(_,_)=>{input.Text=displayed.Name;renameBox.Visibility=Visibility.Visible;input.Focus();input.SelectAll();};
            ok.Click+=(_,_)=>CommitRename();no.Click+=(_,_)=>renameBox.Visibility=Visibility.Collapsed;
            input.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){CommitRename();e.Handled=true;}else if(e.Key==Key.Escape){renameBox.Visibility=Visibility.Collapsed;e.Handled=true;}};
            block.Children.Add(renameBox);rows.Children.Add(block);}
        // Rows are built with their save icons set from selected, but highlighting is applied only
        // here, after all rows exist.
        Select(selected);
        }catch(Exception ex){message.Text=ex.Message;}}
}
