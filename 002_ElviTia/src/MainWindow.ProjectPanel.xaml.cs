using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElviTia;

public partial class MainWindow:Window{
async Task<bool>ReviewLivePreview(string folder,System.Threading.CancellationToken token){
token.ThrowIfCancellationRequested();
var dialog=new Window{Title="Review live correction",Width=900,Height=720,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner};
var panel=new DockPanel{Margin=new Thickness(16)};
var buttons=new StackPanel{Orientation=Orientation.Horizontal};
DockPanel.SetDock(buttons,Dock.Bottom);
var apply=new Button{Content="Apply to main file",Padding=new Thickness(16,10,16,10)};
var discard=new Button{Content="Discard",Padding=new Thickness(16,10,16,10)};apply.Click+=(_,_)=>dialog.DialogResult=true;discard.Click+=(_,_)=>dialog.DialogResult=false;
buttons.Children.Add(apply);buttons.Children.Add(discard);panel.Children.Add(buttons);
var help=new TextBlock{Text="Inspect the preview and the open Max scene. Do not edit the scene until you Apply or Discard. The main file has not been updated.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};
DockPanel.SetDock(help,Dock.Top);panel.Children.Add(help);
var image=Directory.EnumerateFiles(folder,"view-*.png").Order().FirstOrDefault();
if(image!=null){var source=new BitmapImage();source.BeginInit();source.CacheOption=BitmapCacheOption.OnLoad;source.UriSource=new Uri(image);source.EndInit();panel.Children.Add(new System.Windows.Controls.Image{Source=source,Stretch=System.Windows.Media.Stretch.Uniform});}
dialog.Content=panel;
return DialogLayout.Show(dialog)==true;
}

async void DiscardLivePreview(object sender,RoutedEventArgs e){
    if(project==null)return;
    await Execute(async token=>{
        using var editLock=LockForEdit();
        var manifest=project.Resolve("Live/transaction.json");
        if(!File.Exists(manifest))throw new InvalidOperationException("No live preview is pending.");
        using var transaction=JsonDocument.Parse(File.ReadAllText(manifest));
        await MaxLive.Send(project,"discard",new Dictionary<string,object?>{["run"]=transaction.RootElement.GetProperty("run").GetString()},token);
        project.Status="Live preview discarded";project.Save();
    });
}


async void UndoCorrection(object sender,RoutedEventArgs e){
    if(project==null)return;
    if(work!=null||drainingPreviewEdits||previewEdits.Count>0||capturingPreviewEdits>0){StatusText.Text="Wait for the current edit to finish before Undo (Ctrl+Z).";return;}
    if(previewEditWindows.Any(p=>p.Item2==project&&(p.Item1.EditingMove||p.Item1.HasQueuedMovePreview))){StatusText.Text="Finish or cancel the current move before Undo.";return;}
    if(RevisionUndo.Read(project).Count==0){StatusText.Text="No saved correction to undo yet.";return;}
    await Execute(async token=>{await RevisionUndo.Undo(project,token);Report("Last correction undone. Previous model restored.");});
    RefreshQueuedPreviews();
}

async void RedoCorrection(object sender,RoutedEventArgs e){
    if(project==null)return;
    if(work!=null||drainingPreviewEdits||previewEdits.Count>0||capturingPreviewEdits>0){StatusText.Text="Wait for the current edit to finish before Redo (Ctrl+Y).";return;}
    if(previewEditWindows.Any(p=>p.Item2==project&&(p.Item1.EditingMove||p.Item1.HasQueuedMovePreview))){StatusText.Text="Finish or cancel the current move before Redo.";return;}
    if(RevisionUndo.ReadRedo(project).Count==0){StatusText.Text="No undone correction to redo.";return;}
    await Execute(async token=>{await RevisionUndo.Redo(project,token);Report("Correction redone.");});
    RefreshQueuedPreviews();
}

void DisconnectLiveMax(object sender,RoutedEventArgs e){
Try(()=>{if(project==null||work!=null)return;using(LockForEdit()){var t=project.Resolve("Live/transaction.json");
if(File.Exists(t)){using var d=JsonDocument.Parse(File.ReadAllText(t));var s=d.RootElement.GetProperty("status").GetString();
if(s=="preview"||s=="building")throw new InvalidOperationException("Apply or discard the live preview first.");}
project.LiveMax=false;project.ActiveObjectIds=Array.Empty<string>();project.PendingRun="";project.PendingRevision="";
project.Save();StatusText.Text="Batch mode enabled. Save Max edits before sending changes.";}});
}

void OpenTokenUsage(object sender,RoutedEventArgs e){SettingsPopup.IsOpen=false;new CreditHistoryWindow(null){Owner=this}.ShowDialog();}

void OpenFolder(object sender,RoutedEventArgs e){Try(()=>{if(project!=null)Process.Start(new ProcessStartInfo{FileName=project.Root,UseShellExecute=true});});}

void Try(Action a){try{a();}catch(Exception ex){ThemedMessageBox.Show(this,ex.Message,"Console3D");}}

void RefreshRecent(){
    refreshingRecent=true;
    try{
        Recent.ItemsSource=File.Exists(RecentFile)
            ? Json.Read<List<RecentProject>>(RecentFile).Where(p=>File.Exists(p.Path)).ToList()
            : new List<RecentProject>();
    }catch{Recent.ItemsSource=Array.Empty<RecentProject>();}
    finally{refreshingRecent=false;}
}
void AddRecent(Project p){
    try{
        var recents=File.Exists(RecentFile)?Json.Read<List<RecentProject>>(RecentFile):new List<RecentProject>();
        recents.RemoveAll(x=>x.Path.Equals(p.Manifest,StringComparison.OrdinalIgnoreCase));
        recents.Insert(0,new RecentProject(p.Name,p.Manifest));
        Json.Save(RecentFile,recents.Take(100).ToList());
        RefreshRecent();
    }catch(IOException){}
}
void OpenRecent(RecentProject recent){
    if(refreshingRecent||openingRecent||work!=null)return;
    openingRecent=true;
    try{Try(()=>LoadProject(recent.Path));}finally{openingRecent=false;}
}
void RecentSelected(object sender,SelectionChangedEventArgs e){
    if(e.AddedItems.Count>0&&Recent.SelectedItem is RecentProject recent)OpenRecent(recent);
}
void RecentLeftClick(object sender,MouseButtonEventArgs e){
    if(sender is not ListBoxItem{DataContext:RecentProject recent})return;
    e.Handled=true;
    OpenRecent(recent);
}

Task CaptureMarkedStorage(ModelPreviewWindow window,Project owner,MarkedStorageRequest request){
if(project!=owner)throw new IOException("Reopen this project's preview.");
ModelPlacement.CheckProject(owner);
var scene=window.MoveSnapshot()??throw new IOException("Reload the editable model.");
MarkedStorage.Check(scene,request);
var face=MarkedStorage.Face(scene,request);
if(request.Design!=MarkedStorage.Designs[^1])
    return CaptureLocalKitchen(window,owner,new LocalKitchenRequest{MarkedStorage=request,FrontId=face.ObjectIds[0],Design=request.Design});
if(string.IsNullOrWhiteSpace(request.Notes)||request.Notes.Length>4000)
    throw new IOException("Enter instructions up to 4,000 characters.");
var text=MarkedStorage.Instruction(scene,request);
var entry=new ModelingChatEntry{SentAt=DateTime.UtcNow,Text=text,Status="Queued",HistoryCount=owner.History.Count};
var edit=new PreviewQueuedEdit{Owner=owner,MarkedStorage=request,ReferenceDesign=true,WallAddition=true,AdditionFace=face,WallFaceId=face.Id,
TargetIds=face.ObjectIds,Before=scene.Objects.Where(o=>face.ObjectIds.Contains(o.Id)).ToList(),Entry=entry};
var messages=ModelingChat.Read(owner);messages.Add(entry);Json.Save(owner.Resolve("Chat/modeling-messages.json"),messages);
EnqueuePreviewEdit(edit);AddSentMessage(entry);
return Task.CompletedTask;
}

void InitializeModelContents(){
(KitchenSillRow.Parent as Panel)?.Children.Remove(KitchenSillRow);
SpaceLayoutChoice.ItemsSource=SpaceLayouts.Options;
FloorFinishChoice.ItemsSource=SpaceLayouts.Finishes;
FloorFinishChoice.SelectedIndex=0;
LoadSpaceLayout("From drawing / Custom",ModelContents.Defaults,"From drawing");
}
string[] ReadModelContents()=>modelContentChecks.Where(c=>c.IsChecked==true)
.Select(c=>(string)c.Tag!)
.ToArray();
void LoadModelContents(IEnumerable<string> selected)=>LoadSpaceLayout("From drawing / Custom",selected,"From drawing");
void LoadSpaceLayout(string layout,IEnumerable<string> selected,string finish,
    Dictionary<string,string>? floors=null,StaircaseConfiguration? stairs=null){
stairSettings=stairs==null?new StaircaseConfiguration():new StaircaseConfiguration{Railing=stairs.Railing};
CustomizeModelExpander.IsExpanded=false;
loadingLayout=true;
layoutSelections.Clear();
layoutFloorSelections.Clear();
selectedLayout=SpaceLayouts.Options.Contains(layout)?layout:"From drawing / Custom";
SpaceLayoutChoice.SelectedItem=selectedLayout;
FloorFinishChoice.SelectedItem=SpaceLayouts.Finishes.Contains(finish)?finish:"From drawing";
BuildModelContents(selected);
BuildFloorEditor(floors);
loadingLayout=false;
}
void SpaceLayoutChanged(object sender,SelectionChangedEventArgs e){
if(loadingLayout||SpaceLayoutChoice.SelectedItem is not string layout||ModelContentsPanel==null)return;
layoutSelections[selectedLayout]=ReadModelContents();
layoutFloorSelections[selectedLayout]=floorEditor?.Read()??new Dictionary<string,string>();
selectedLayout=layout;
BuildFloorEditor(layoutFloorSelections.GetValueOrDefault(layout));
BuildModelContents(layoutSelections.GetValueOrDefault(layout)??SpaceLayouts.Defaults(layout));
}
void RefreshScopeControls(){
if(stairSettingsPanel!=null)stairSettingsPanel.Visibility=ReadModelContents().Contains("Stairs")
    ? Visibility.Visible : Visibility.Collapsed;
foreach(var group in modelGroups){
    var selected=modelContentChecks.Count(c=>SpaceLayouts.Group((string)c.Tag!)==group.Key&&c.IsChecked==true);
    group.Value.Header=group.Key+" · "+selected+" selected";
}
if(KitchenConfigurationButton==null||FloorFinishRow==null)return;
KitchenConfigurationButton.Visibility=SpaceLayouts.KitchenSelected(selectedLayout,ReadModelContents())
    ? Visibility.Visible : Visibility.Collapsed;
if(KitchenConfigurationButton.Visibility!=Visibility.Visible)KitchenConfigurationButton.IsExpanded=false;
else if(modelGroups.TryGetValue("Kitchen",out var kitchenGroup)&&kitchenGroup.IsExpanded)
    KitchenConfigurationButton.IsExpanded=true;
var showKitchenSill=SpaceLayouts.HasKitchen(selectedLayout)
    &&(selectedLayout!="From drawing / Custom"||ReadModelContents().Contains("Kitchen cabinets"));
KitchenSillRow.Visibility=showKitchenSill?Visibility.Visible:Visibility.Collapsed;
GeneralSillLabel.Text="Room window sill";
FloorFinishRow.Visibility=Visibility.Collapsed;
}

void AssignDrawingFolder(string path){
    if(project==null&&!projectFolderChosen){storage=Path.GetDirectoryName(Path.GetFullPath(path));StorageLabel.Text=storage;}
}

async void Export3DModel(object sender,RoutedEventArgs e){
    if(exportingModel)return;
    string? temporary=null;
    try{
        var owner=project??throw new IOException("Open a project first.");
        var run=owner.CurrentRun;
        EnsureDirectDrawingReady(owner,run);
        if(owner.CurrentModeler!="Blender")throw new IOException("This export works with Blender projects. Open the native model in your chosen software to export other project types.");
        var source=WorkingModel.Current(owner);
        if(!File.Exists(source))throw new IOException("Generate or import a model first.");
        var blender=Installation.Detect().Blender??throw new IOException("Blender is required for this export.");
        var picker=new Microsoft.Win32.SaveFileDialog{Title="Export 3D model",Filter="SketchUp - COLLADA geometry and basic colours (*.dae)|*.dae|3ds Max - FBX model (*.fbx)|*.fbx",
            FileName="Console3D-model",AddExtension=true,OverwritePrompt=true};
        if(picker.ShowDialog(this)!=true)return;
        var stamp=WorkingModel.Stamp(source);
        temporary=Path.Combine(Path.GetDirectoryName(picker.FileName)!,"."+Guid.NewGuid().ToString("N")+Path.GetExtension(picker.FileName));
        exportingModel=true;ExportModelButton.IsEnabled=false;Report("Exporting 3D model...");
        await ModelExport.Convert(blender,source,temporary,System.Threading.CancellationToken.None);
        EnsureDirectDrawingReady(owner,run);
        if(WorkingModel.Stamp(source)!=stamp)throw new IOException("Model changed during export. Please export again.");
        File.Move(temporary,picker.FileName,true);temporary=null;
        Report("Model exported: "+picker.FileName);
        ThemedMessageBox.Show(this,"Export complete. Use File > Import in SketchUp (DAE) or 3ds Max (FBX). DAE includes mesh geometry and basic colours; textures, procedural materials, cameras and lighting may need setup in the destination application.","Export 3D model");
    }catch(Exception ex){Report("Export failed: "+ex.Message);ThemedMessageBox.Show(this,ex.Message,"Export 3D model");}
    finally{if(temporary!=null&&File.Exists(temporary))File.Delete(temporary);exportingModel=false;ExportModelButton.IsEnabled=true;}
}

List<ObjectGroup>?ChooseReplacement(Scene scene){
var dialog=new Window{Owner=this,Title="Place or replace model",Width=650,Height=570,WindowStartupLocation=WindowStartupLocation.CenterOwner};
var panel=new DockPanel{Margin=new Thickness(18)};
var message=new TextBlock{Text="Tick existing objects to replace each with the chosen model. Select a complete group for a multi-part sofa. Do not select both a group and its parts. Leave unticked to add a new item. Review dimensions and rotation before applying.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};
DockPanel.SetDock(message,Dock.Top);panel.Children.Add(message);
var ok=new Button{Content="Continue",Padding=new Thickness(14,8,14,8)};
DockPanel.SetDock(ok,Dock.Bottom);panel.Children.Add(ok);
var list=new StackPanel();
var checks=new List<(CheckBox Check,ObjectGroup Group)>();
var groups=ObjectGroups.Build(scene).Where(g=>g.ObjectIds.Length>1).Concat(
    scene.Objects.Where(o=>o.WallCode.Length==0).Select(o=>new ObjectGroup(o.Id,o.Label,new[]{o.Id})));
foreach(var group in groups){
    var check=new CheckBox{Content=group.Name+" · "+group.Tag+" · "+group.ObjectIds.Length+" part(s)",Margin=new Thickness(0,6,0,6)};
    checks.Add((check,group));list.Children.Add(check);
}
panel.Children.Add(new ScrollViewer{Content=list});
dialog.Content=panel;
ok.Click+=(_,_)=>dialog.DialogResult=true;
return dialog.ShowDialog()==true?checks.Where(x=>x.Check.IsChecked==true).Select(x=>x.Group).ToList():null;
}
}
