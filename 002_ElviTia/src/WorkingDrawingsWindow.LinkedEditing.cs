/*
 * Handles editing that changes the 3D model, exports, dragging of dimension labels, zoom and pan,
 * and the inline resize popup. Model changes go through the host callbacks ApplyLinkedResize and
 * UndoLinkedResize, each given sceneRun as the expected run. ReloadLinkedModel then reads the
 * current run's scene.json and re-renders. While a callback is awaited, linkedBusy is set and the
 * root is disabled, and handlers check that flag first. Before changing anything, most handlers
 * check that project.CurrentRun still equals sceneRun. Dragged label offsets are stored in
 * millimetres in document.Settings.LabelOffsetsMm, keyed by placement key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
namespace ElviTia;
public sealed partial class WorkingDrawingsWindow { WallFace Face=>(WallFace)walls.SelectedItem??throw new IOException("Select a wall face."); double Value(TextBox box){double n=DimensionNumberBox.Read(box);
 // Converts a box's display-unit value to millimetres. Zero passes, and only negative values are
 // rejected.
 if(n<0)throw new IOException("Enter a positive dimension using a decimal point.");return n*factor;}}
public sealed partial class WorkingDrawingsWindow {
    /// <summary>
    /// Supplied by the host window. When they are null, the window was not opened from an editable
    /// preview, and the editing commands report that.
    /// </summary>
    public Func<LocalKitchenRequest,string,Task>? ApplyLinkedResize{get;set;}public Func<string,Task>? UndoLinkedResize{get;set;}
    /// <summary>
    /// Draft controls come first on the toolbar. The popup is closed explicitly when the window
    /// closes.
    /// </summary>
    void AddLinkedEditing(Panel toolbar){AddDraftControls(toolbar);Closed+=(_,_)=>{if(inlineResize!=null)inlineResize.IsOpen=false;};
        linkedMode.ToolTip="Enable, then click a shutter, drawer or platform for direct size controls.";
        toolbar.Children.Add(linkedMode);
        var undo=new Button{Content="Undo model edit",Margin=new(4)};toolbar.Children.Add(undo);undo.Click+=async(_,_)=>await UndoDrawing();
        var reload=new Button{Content="Reload model",Margin=new(4)};toolbar.Children.Add(reload);reload.Click+=(_,_)=>Try(ReloadLinkedModel);
        // Refused while a draft is pending or the run has changed. The interior dialog's request
        // is applied through the host, then the model is reloaded.
        var interior=new Button{Content="Complete cabinet interiors",Margin=new(4)};toolbar.Children.Add(interior);interior.Click+=async(_,_)=>{if(linkedBusy)return;try{if(draftEdits.Count>0)throw new IOException("Apply or discard the draft before completing interiors.");if(ApplyLinkedResize==null||project.CurrentRun!=sceneRun)throw new IOException("Reopen the drawing from the current editable 3D preview.");var w=new CabinetInteriorWindow(scene){Owner=DialogOwner};if(w.ShowDialog()!=true||w.Request==null)return;Save();linkedBusy=true;SetDrawingEnabled(false);status.Text="Adding cabinet panels to the model...";await ApplyLinkedResize(w.Request,sceneRun);ReloadLinkedModel();status.Text="Cabinet interior panels added. Undo model edit restores the previous model.";}catch(Exception ex){status.Text=ex.Message;}finally{linkedBusy=false;SetDrawingEnabled(true);}};
        PreviewKeyDown+=async(_,e)=>{if(ModelUndoShortcut.Matches(e)){e.Handled=true;await UndoDrawing();}};
        // Does nothing while route picking is on, so the two click modes never both act. Editing
        // needs a host callback, the Front elevation view and an unchanged run.
        canvas.MouseLeftButtonDown+=(_,e)=>{if(linkedMode.IsChecked!=true||draw.IsChecked==true||linkedBusy)return;e.Handled=true;try{if(ApplyLinkedResize==null)throw new IOException("Reopen this drawing from the editable 3D preview.");
            if(views.SelectedItem as string!="Front elevation")throw new IOException("Choose Front elevation to edit a shutter or cabinet.");
            if(project.CurrentRun!=sceneRun)throw new IOException("Model changed. Click Reload model first.");
            // Reverses the PaintDrawing mapping to turn the click into sheet units, with y up.
            var point=e.GetPosition(canvas);double x=(point.X-ox)/scale,y=sheet!.Height-(point.Y-oy)/scale;var a=Face.Area;
            // Only exterior fronts and countertops can be hit. Sheet x is (EndMm − bound)/factor,
            // so bounds 600..1200 on a wall ending at 3000 occupy 1800..2400. Hits are ordered by
            // descending Item2[5], then by smallest area, so a small front inside a larger one
            // wins.
            var hit=WorkingDrawings.Parts(scene,Face,Value(depth)).Where(p=>ElevationVisibility.IsExteriorFront(p.Item1)||CountertopDesign.IsCountertop(p.Item1)).Where(p=>x>=(a.EndMm-p.Item2[1])/factor&&x<=(a.EndMm-p.Item2[0])/factor&&y>=(p.Item2[2]-a.BottomMm)/factor&&y<=(p.Item2[3]-a.BottomMm)/factor).OrderByDescending(p=>p.Item2[5]).ThenBy(p=>(p.Item2[1]-p.Item2[0])*(p.Item2[3]-p.Item2[2])).FirstOrDefault().Item1;
            // Storing the selection and rendering makes DrawDraftHandles draw the handles for this
            // part.
            if(hit==null)throw new IOException("Click a shutter, drawer front or platform.");draftSelection=hit?.Id;Render();
            // A double click opens the inline popup that applies one size straight to 2D and 3D.
            if(e.ClickCount==2)OpenInlineResize(hit.Id,point);}catch(Exception ex){if(project.CurrentRun!=sceneRun)Try(ReloadLinkedModel);status.Text=ex.Message;}finally{linkedBusy=false;SetDrawingEnabled(true);}};
}
/// <summary>
/// A pending draft is undone one step locally. Otherwise the drawing is saved and the host restores
/// the previous model, which is then reloaded.
/// </summary>
async Task UndoDrawing(){if(linkedBusy)return;if(draftEdits.Count>0){UndoDraft();return;}try{if(UndoLinkedResize==null)throw new IOException("Reopen from the editable 3D preview to undo.");Save();linkedBusy=true;SetDrawingEnabled(false);status.Text="Restoring previous model…";await UndoLinkedResize(sceneRun);ReloadLinkedModel();status.Text="Previous model restored in 2D and 3D.";}
 catch(Exception ex){status.Text=ex.Message;}finally{linkedBusy=false;SetDrawingEnabled(true);}}
/// <summary>
/// Refused with a draft pending, because reloading would replace the scene that the draft builds
/// on.
/// </summary>
void ReloadLinkedModel(){if(draftEdits.Count>0)throw new IOException("Apply or discard your 2D draft before reloading the model.");
 var faceId=(walls.SelectedItem as WallFace)?.Id;var source=Json.Read<Scene>(project.Resolve(project.CurrentRun+"/scene.json"));scene=OpeningGeometry.Copy(source);sceneRun=project.CurrentRun;
 WorkingDrawings.RefreshDetails(scene,document,units);RefreshDimensionTargets();walls.ItemsSource=WallFaces.All(scene).Where(f=>f.Area!=null).ToArray();
 // Keeps the same wall by id when it still exists, and otherwise falls back to the first face.
 walls.SelectedItem=walls.Items.Cast<WallFace>().FirstOrDefault(f=>f.Id==faceId)??walls.Items.Cast<WallFace>().FirstOrDefault();Render();}
void SetDrawingEnabled(bool enabled){if(drawingRoot!=null)drawingRoot.IsEnabled=enabled;}
void AddDataExports(PreviewRibbon ribbon){ribbon.Command("Output","Export current 2D view to DWG (AutoCAD required)","\uE8A5",async()=>await ExportDwg());ribbon.Command("Output","Export cabinet and shutter details to Excel","\uE9F9",()=>Try(ExportExcel));}
/// <summary>
/// The row commit runs only if the cell commit succeeds. A false result means a cell edit could not
/// be committed.
/// </summary>
bool CommitExportDetails()=>details.CommitEdit(DataGridEditingUnit.Cell,true)&&details.CommitEdit(DataGridEditingUnit.Row,true);
/// <summary>
/// Any pending detail edit must be committed and saved, so the workbook reflects what is on screen.
/// </summary>
void ExportExcel(){if(linkedBusy)return;if(!CommitExportDetails())throw new IOException("Complete the current detail entry before exporting.");Save();
 var picker=new SaveFileDialog{Title="Export cabinet and shutter details",Filter="Excel workbook|*.xlsx",DefaultExt=".xlsx",FileName="Cabinet-shutter-details-"+Face.Id};
 // The flag lets the workbook show that an unapplied draft was included.
 if(picker.ShowDialog(DialogOwner)!=true)return;var bytes=DrawingDataExports.Excel(project,scene,Face,document,units,Value(depth),draftEdits.Count>0);
 // Writes to a uniquely named temporary file beside the target, then moves it over the target. The
 // target is replaced only after every byte is written.
 var temporary=picker.FileName+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllBytes(temporary,bytes);File.Move(temporary,picker.FileName,true);status.Text="Excel exported: "+picker.FileName;}
/// <summary>
/// Needs the CAD core console path from installation detection. DXF remains available through the
/// sheet export.
/// </summary>
async Task ExportDwg(){if(linkedBusy)return;try{string cad=Installation.Detect().CoreConsole;if(cad==null)throw new IOException("DWG export requires AutoCAD with Core Console installed on this PC. You can export DXF from Print / Sheet preview without AutoCAD.");
 if(!CommitExportDetails())throw new IOException("Complete the current detail entry before exporting.");Save();var picker=new SaveFileDialog{Title="Export current 2D view to DWG",Filter="AutoCAD 2018 drawing|*.dwg",DefaultExt=".dwg",FileName="Working-"+Face.Id+"-"+views.SelectedItem};
 // A fresh sheet is built locally for the export, so the displayed sheet field is left alone.
 if(picker.ShowDialog(DialogOwner)!=true)return;var sheet=WorkingDrawings.Build(scene,Face,(string)views.SelectedItem!,units,Value(depth),Value(cut),document);linkedBusy=true;SetDrawingEnabled(false);status.Text="Exporting DWG...";
 await DrawingDataExports.Dwg(sheet,picker.FileName,cad,CancellationToken.None);status.Text="DWG exported: "+picker.FileName+(draftEdits.Count>0?" (unapplied 2D draft)":"");}
 catch(Exception ex){status.Text=ex.Message;ThemedMessageBox.Show(DialogOwner,ex.Message,"DWG export",MessageBoxButton.OK,MessageBoxImage.Information);}finally{linkedBusy=false;SetDrawingEnabled(true);}}
}
public sealed partial class WorkingDrawingsWindow {
/// <summary>
/// The stored offset is label minus anchor plus the drag in sheet units, in millimetres. Pixel y is
/// subtracted because sheet y points up. Text X 50, anchor 40 and a 30 px drag at scale 3 give 20
/// units, which is 200 mm in centimetres.
/// </summary>
void MoveDimensionLabel(DrawingText text,Vector pixels,double pixelScale){document.Settings.LabelOffsetsMm[text.PlacementKey]=new[]{(text.X-text.AnchorX+pixels.X/pixelScale)*factor,(text.Y-text.AnchorY-pixels.Y/pixelScale)*factor};Save();Render();}
/// <summary>
/// Removes offsets only for the dimension texts on the current sheet. Labels in other views keep
/// theirs.
/// </summary>
void ResetDimensionLabels(){if(sheet==null)return;foreach(var text in sheet.Texts.Where(DrawingLabelLayout.IsDimension))document.Settings.LabelOffsetsMm.Remove(text.PlacementKey);Save();Render();status.Text="Label positions reset to automatic layout for this view.";}
/// <summary>
/// Non-dimension texts get no drag behaviour.
/// </summary>
void ConnectDimensionLabel(TextBlock label,DrawingText text){
    if(!DrawingLabelLayout.IsDimension(text))return;
    label.Cursor=Cursors.SizeAll;label.Focusable=true;label.ToolTip="Drag to move dimension text · Right-click to reset position · Esc cancels";
    var menu=new ContextMenu{Items={new MenuItem{Header="Reset label position"}}};label.ContextMenu=menu;var menuItem=((MenuItem)menu.Items[0]);
    menuItem.Click+=(_,_)=>Try(()=>{document.Settings.LabelOffsetsMm.Remove(text.PlacementKey);Save();Render();});
    // The drag state belongs to this label's closures. dragScale keeps the scale from drag start,
    // so the pixel conversion stays consistent.
    Point start=default;double left=0,top=0,dragScale=1;bool active=false;
    // Capturing the mouse keeps move and up events on the label. dimensionLabelDragging blocks
    // wheel zoom, panning and Z-fit during the drag.
    label.MouseLeftButtonDown+=(_,e)=>{if(linkedBusy||drawingPanning)return;e.Handled=true;label.Focus();start=e.GetPosition(canvas);left=Canvas.GetLeft(label);top=Canvas.GetTop(label);dragScale=scale;active=dimensionLabelDragging=true;label.CaptureMouse();};
    label.MouseMove+=(_,e)=>{if(!active)return;e.Handled=true;var d=e.GetPosition(canvas)-start;Canvas.SetLeft(label,left+d.X);Canvas.SetTop(label,top+d.Y);};
    // Moves of 2 px or less count as clicks and only re-render.
    label.MouseLeftButtonUp+=(_,e)=>{if(!active)return;e.Handled=true;var delta=e.GetPosition(canvas)-start;active=false;dimensionLabelDragging=false;label.ReleaseMouseCapture();Try(()=>{if(delta.Length>2)MoveDimensionLabel(text,delta,dragScale);Render();});};
    // Esc cancels a drag, and repainting puts the label back where it was.
    label.PreviewKeyDown+=(_,e)=>{if(e.Key!=Key.Escape)return;e.Handled=true;if(active){active=false;dimensionLabelDragging=false;label.ReleaseMouseCapture();PaintDrawing();}};
    // Losing capture, for example to another window, cancels the drag the same way.
    label.LostMouseCapture+=(_,_)=>{if(active){active=false;dimensionLabelDragging=false;label.ReleaseMouseCapture();PaintDrawing();}};}
bool dimensionLabelDragging;double drawingZoom=1;Vector drawingPan;bool drawingPanning;Point lastDrawingPan;
/// <summary>
/// Back to fitted scale and no pan. Used on wall or view change and by FitDrawing.
/// </summary>
void ResetDrawingNavigation(){drawingZoom=1;drawingPan=new();}
void FitDrawing(){ResetDrawingNavigation();PaintDrawing();}
/// <summary>
/// Each 120-unit wheel notch scales zoom by 1.15, clamped to 0.2–20. Pan is adjusted so the point
/// under the pointer stays still: at zoom 1, pan 0 and pointer x 500, one notch gives pan x = 500 −
/// 500·1.15 = −75.
/// </summary>
void ZoomDrawing(Point pointer,int delta){if(sheet==null||delta==0)return;double old=drawingZoom,next=Math.Clamp(old*Math.Pow(1.15,delta/120d),.2,20);double ratio=next/old;drawingPan=new(pointer.X-(pointer.X-drawingPan.X)*ratio,pointer.Y-(pointer.Y-drawingPan.Y)*ratio);drawingZoom=next;PaintDrawing();}
void InitializeDrawingNavigation(PreviewRibbon ribbon){
    canvas.ClipToBounds=true;canvas.Focusable=true;canvas.ToolTip="Wheel: zoom • Middle mouse drag: pan • Z: fit drawing";
    ribbon.Command("View","Fit drawing (Z)","\uE740",FitDrawing);
    // Ignored while a Thumb holds capture, so dragging a draft handle does not zoom.
    canvas.PreviewMouseWheel+=(_,e)=>{if(dimensionLabelDragging||linkedBusy||Mouse.Captured is Thumb)return;e.Handled=true;ZoomDrawing(e.GetPosition(canvas),e.Delta);};
    // The middle button starts a pan. The canvas captures the mouse so the pan continues outside
    // it.
    canvas.PreviewMouseDown+=(_,e)=>{if(e.ChangedButton!=MouseButton.Middle||dimensionLabelDragging||linkedBusy)return;e.Handled=true;Keyboard.Focus(canvas);drawingPanning=true;lastDrawingPan=e.GetPosition(canvas);canvas.CaptureMouse();canvas.Cursor=Cursors.Hand;};
    canvas.PreviewMouseMove+=(_,e)=>{if(!drawingPanning)return;var point=e.GetPosition(canvas);drawingPan+=point-lastDrawingPan;lastDrawingPan=point;PaintDrawing();e.Handled=true;};
    canvas.PreviewMouseUp+=(_,e)=>{if(e.ChangedButton!=MouseButton.Middle||!drawingPanning)return;e.Handled=true;drawingPanning=false;canvas.ReleaseMouseCapture();canvas.ClearValue(CursorProperty);};
    canvas.LostMouseCapture+=(_,_)=>{drawingPanning=false;canvas.ClearValue(CursorProperty);};
    // Z fits the drawing only with no modifiers and focus outside text and combo boxes, so typing
    // Z still works.
    PreviewKeyDown+=(_,e)=>{bool text=e.Key!=Key.Z||Keyboard.Modifiers!=ModifierKeys.None||Keyboard.FocusedElement is TextBoxBase or PasswordBox or ComboBox;if(text||dimensionLabelDragging||linkedBusy)return;e.Handled=true;FitDrawing();};}
}
public sealed partial class WorkingDrawingsWindow {
    /// <summary>
    /// expected captures the run at opening time, so a later reload makes Apply refuse. original is
    /// [width, depth, height] in millimetres. A platform's height comes from PlatformHeightEdit,
    /// and other parts use the "Shutter only" size.
    /// </summary>
    void OpenInlineResize(string id,Point point){if(inlineResize!=null)inlineResize.IsOpen=false;var obj=scene.Objects.Single(o=>o.Id==id);bool platform=CountertopDesign.IsCountertop(obj);var expected=sceneRun;
 var original=platform?new[]{obj.Size[0],obj.Size[1],PlatformHeightEdit.Height(scene,id)}:DrawingModelResize.Size(scene,id,"Shutter only",false);
 var panel=new StackPanel{Width=310,Margin=new(12)};
 // The popup is placed 155 px left of and 12 px below the click, clamped so it stays inside the
 // canvas.
 var popup=new Popup{PlacementTarget=canvas,Placement=PlacementMode.Relative,HorizontalOffset=Math.Clamp(point.X-155,0,Math.Max(0,canvas.ActualWidth-340)),VerticalOffset=Math.Clamp(point.Y+12,0,Math.Max(0,canvas.ActualHeight-300)),StaysOpen=false,AllowsTransparency=true,Child=new Border{Background=Brushes.White,BorderBrush=Brushes.SteelBlue,BorderThickness=new(1),CornerRadius=new(6),Child=panel}};inlineResize=popup;
 TextBox input;ComboBox step;TextBlock message;Rectangle outline;
 // LocalKitchenLibrary.Create runs on the local scene first. If it throws, the save and the host
 // call do not happen. After a failure, the popup reopens if the run is unchanged, and otherwise
 // the model is reloaded.
 async Task Apply(LocalKitchenRequest request){if(linkedBusy)return;try{if(ApplyLinkedResize==null||project.CurrentRun!=expected)throw new IOException("Model changed. Reload the drawing first.");LocalKitchenLibrary.Create(scene,request);Save();linkedBusy=true;popup.IsOpen=false;SetDrawingEnabled(false);status.Text="Console 3D working - updating 2D and 3D...";
 await ApplyLinkedResize(request,expected);ReloadLinkedModel();status.Text="Size updated in 2D and 3D. Undo model edit restores the previous size.";}catch(Exception ex){message.Text=ex.Message;status.Text=ex.Message;if(project.CurrentRun==expected)popup.IsOpen=true;else Try(ReloadLinkedModel);}finally{linkedBusy=false;SetDrawingEnabled(true);}}
 // !(n>0) also rejects NaN. The value stays in display units.
 double Read(){double n=DimensionNumberBox.Read(input);if(!(n>0))throw new IOException("Enter a positive size.");return n;}
 // Closes the popup and opens the full resize dialog. Its request then goes through the same Apply
 // path.
 async void AdvancedResize(object? a,RoutedEventArgs b){popup.IsOpen=false;var advanced=new DrawingResizeWindow(scene,id,units){Owner=DialogOwner};
     if(advanced.ShowDialog()==true&&advanced.Request!=null)await Apply(advanced.Request);}
 var title=new TextBlock{Text=platform?"Platform top height":"Shutter / drawer size",FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap};panel.Children.Add(title);
 var axis=new ComboBox{ItemsSource=platform?new[]{"Height"}:new[]{"Width","Height"},SelectedIndex=0,Margin=new(0,6,0,6)};panel.Children.Add(axis);
 var edge=new ComboBox{ItemsSource=new[]{"Left fixed","Right fixed","Centre fixed"},SelectedIndex=0};
 if(!platform)panel.Children.Add(edge);var g=new Grid{Margin=new(0,8,0,6)};
 g.ColumnDefinitions.Add(new(){Width=new(42)});g.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});g.ColumnDefinitions.Add(new(){Width=new(42)});
 var minus=new Button{Content="-",MinHeight=34,Padding=new(0),FontSize=20};input=new TextBox{VerticalContentAlignment=VerticalAlignment.Center,HorizontalContentAlignment=HorizontalAlignment.Center};
 // Starts with the height for a platform and the width otherwise, in display units.
 DimensionNumberBox.Set(input,original[platform?2:0]/factor);var plus=new Button{Content="+",MinHeight=34,Padding=new(0),FontSize=20};
 g.Children.Add(minus);Grid.SetColumn(input,1);g.Children.Add(input);Grid.SetColumn(plus,2);g.Children.Add(plus);panel.Children.Add(g);
 panel.Children.Add(new TextBlock{Text=units+" - click the size to type an exact value"});var row=new WrapPanel{Margin=new(0,5,0,5)};
 row.Children.Add(new TextBlock{Text="Step: ",VerticalAlignment=VerticalAlignment.Center});
    // Steps depend on the unit, and the second entry is the default: 5 mm, 0.5 cm, 0.005 m, 1/12
    // ft or 0.25 in.
    step=new ComboBox{ItemsSource=units=="Millimeters"?new double[]{1,5,10,25}:units=="Centimeters"?new double[]{.1,.5,1,2.5}:units=="Meters"?new[]{.001,.005,.01,.025}:units=="Feet"?new[]{1/48d,1/12d,.5,1d}:new[]{.125,.25,.5,1},SelectedIndex=1,Width=110};
 row.Children.Add(step);panel.Children.Add(row);
 message=new TextBlock{Text=platform?"Top height from model zero. Platform and attached sink/hob move together; supporting cabinets keep their size.":"Width uses the chosen fixed edge. Height keeps the bottom fixed.",TextWrapping=TextWrapping.Wrap,Margin=new(0,5,0,5)};panel.Children.Add(message);
 // With 600 and a step of 5, the buttons give 605 or 595. A result of zero or less is refused.
 void Adjust(int sign){try{double next=Read()+sign*(double)step.SelectedItem!;if(next<=0)throw new IOException("Size must remain positive.");DimensionNumberBox.Set(input,next);}catch(Exception ex){message.Text=ex.Message;}}
 minus.Click+=(_,_)=>Adjust(-1);plus.Click+=(_,_)=>Adjust(1);
 // Switching axis reloads the original value, and the fixed-edge choice is shown only for width.
 axis.SelectionChanged+=(_,_)=>{DimensionNumberBox.Set(input,original[axis.SelectedItem as string=="Height"?2:0]/factor);edge.Visibility=axis.SelectedItem as string=="Width"?Visibility.Visible:Visibility.Collapsed;};
 var bottom=new WrapPanel();panel.Children.Add(bottom);var apply=new Button{Content="Apply to 2D + 3D"};bottom.Children.Add(apply);var cancel=new Button{Content="Cancel"};bottom.Children.Add(cancel);cancel.Click+=(_,_)=>popup.IsOpen=false;
 // Only the chosen axis takes the typed value, converted to millimetres. The other axis and the
 // depth keep their original sizes.
 apply.Click+=async(_,_)=>{try{bool height=axis.SelectedItem as string=="Height";var resize=new DrawingResizeRequest{FrontId=id,Scope=platform?"Platform height":"Shutter only",FixedEdge=edge.SelectedIndex==0?"Left":edge.SelectedIndex==1?"Right":"Centre",Width=height?original[0]:Read()*factor,Height=height?Read()*factor:original[2],Depth=original[1]};await Apply(new LocalKitchenRequest{FrontId=id,Design=platform?"Platform height":"2D quick resize",DrawingResize=resize});}catch(Exception ex){message.Text=ex.Message;}};
 if(!platform){var advanced=new Button{Content="Cabinet / neighbour options..."};panel.Children.Add(advanced);advanced.Click+=AdvancedResize;}
 // Highlight the part being resized.
 var boundsNow=MarkedStorage.Bounds(obj,Face);var areaNow=Face.Area;
 // Uses the same bounds-to-pixel mapping as DrawDraftHandles. The outline is removed when the
 // popup closes.
 outline=new Rectangle{Width=Math.Max(2,(boundsNow[1]-boundsNow[0])/factor*scale),Height=Math.Max(2,(boundsNow[3]-boundsNow[2])/factor*scale),Stroke=Brushes.SeaGreen,StrokeThickness=2,IsHitTestVisible=false};Canvas.SetLeft(outline,ox+(areaNow.EndMm-boundsNow[1])/factor*scale);Canvas.SetTop(outline,oy+(sheet!.Height-(boundsNow[3]-areaNow.BottomMm)/factor)*scale);canvas.Children.Add(outline);
 // Enter raises the Apply button's Click, and Esc closes the popup. Focus and selection let the
 // user type over the value straight away.
 popup.Closed+=(_,_)=>canvas.Children.Remove(outline);input.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;apply.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));}else if(e.Key==Key.Escape){e.Handled=true;popup.IsOpen=false;}};popup.IsOpen=true;input.Focus();input.SelectAll();}
}
