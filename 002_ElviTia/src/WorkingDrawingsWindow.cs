/*
 * Keeps the list of dimension targets and the 2D draft: resize edits staged on this window's scene
 * until they are sent to 3D together. StageDraft computes each new scene with
 * DrawingModelResize.Create and stores draftBase on the first edit. UndoDraft replays the
 * remaining edits from draftBase, and ApplyDraft sends the whole list to the host in one request.
 * DrawDraftHandles draws the outline, drag thumbs and a typed-size box for the selected part, and
 * each of them ends in StageDraft.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Path=System.Windows.Shapes.Path;
namespace ElviTia;
public sealed partial class WorkingDrawingsWindow {
/// <summary>
/// The list is disabled while service dimensions are active.
/// </summary>
void RefreshDimensionTargets() {
    if(dimensionTargets==null||walls.SelectedItem==null)return;
    dimensionTargets.IsEnabled=!ServiceDrawingDimensions.Active(document.Settings);
    var visible=document.Settings.SelectedIds.ToHashSet();
    // Passes default settings rather than document.Settings. Parts are ordered top edge first,
    // then right edge first.
    var objects=DrawingCabinetDetails.Parts(scene,Face,Value(depth),new DrawingSettings()).OrderByDescending(p=>p.Item2[3]).ThenByDescending(p=>p.Item2[1]);
    string T(double v)=>WorkingDrawings.TableDimension(v,units,document.Settings.FractionDenominator);
    // Each label is numbered from 1 and shows width and height in table format.
    int index=0;var targets=objects.Select(p=>new DrawingDimensionTarget(p.Item1.Id,(++index)+". "+CustomerCopy.Clean(p.Item1.Label)+"\nW "+T(p.Item2[1]-p.Item2[0])+"  H "+T(p.Item2[3]-p.Item2[2]))).ToArray();
    // When the rebuilt list equals the shown one item by item, nothing changes and the current
    // selection is kept.
    if(dimensionTargets.Items.Cast<DrawingDimensionTarget>().SequenceEqual(targets))return;
    // The guard flag stops SelectionChanged from rewriting SelectedIds while stored selections are
    // re-added.
    refreshingDimensionTargets=true;try{dimensionTargets.ItemsSource=targets;foreach(var t in targets)if(visible.Contains(t.Id))dimensionTargets.SelectedItems.Add(t);}finally{refreshingDimensionTargets=false;}}
void AddDraftControls(Panel panel){panel.Children.Add(draftScope);
    panel.Children.Add(draftEdge);panel.Children.Add(draftNeighbours);panel.Children.Add(draftApply);panel.Children.Add(draftCount);
    var discard=new Button();PreviewRibbon.Icon(discard,"Discard 2D draft","\xE894");panel.Children.Add(discard);
    // Discarding restores draftBase and clears every staged edit.
    discard.Click+=(_,_)=>{if(linkedBusy)return;if(draftBase!=null)scene=OpeningGeometry.Copy(draftBase);draftBase=null;draftEdits.Clear();WorkingDrawings.RefreshDetails(scene,document,units);UpdateDraftCount();Render();};
    // "Shutter only" turns off neighbour adjustment, and enabling neighbours switches the scope to
    // Cabinet.
    draftApply.Click+=async(_,_)=>await ApplyDraft();draftScope.SelectionChanged+=(_,_)=>{if(draftScope.SelectedIndex==0)draftNeighbours.IsChecked=false;Try(Render);};
    draftNeighbours.Checked+=(_,_)=>{draftScope.SelectedIndex=1;Try(Render);};draftNeighbours.Unchecked+=(_,_)=>Try(Render);
    linkedMode.Unchecked+=(_,_)=>Try(Render);UpdateDraftCount();}
void UpdateDraftCount(){draftCount.Text=draftEdits.Count+" pending";draftApply.IsEnabled=draftEdits.Count>0;}
/// <summary>
/// The new scene is computed before draftBase is set, so a failing edit leaves the draft untouched.
/// The draft holds at most 100 edits.
/// </summary>
void StageDraft(DrawingResizeRequest request){if(project.CurrentRun!=sceneRun)throw new IOException("Model changed. Discard draft and reload before editing.");
    if(draftEdits.Count>=100)throw new IOException("Apply this draft before adding more edits.");
    var next=DrawingModelResize.Create(scene,request);if(draftBase==null)draftBase=OpeningGeometry.Copy(scene);draftEdits.Add(request);scene=next;
    WorkingDrawings.RefreshDetails(scene,document,units);UpdateDraftCount();Render();status.Text="2D draft updated. 3D stays unchanged until Apply all changes to 3D.";}
/// <summary>
/// Replays the remaining edits on draftBase: with A, B, C staged, undo gives base + A + B.
/// </summary>
void UndoDraft(){if(draftBase==null||draftEdits.Count==0)return;draftEdits.RemoveAt(draftEdits.Count-1);scene=OpeningGeometry.Copy(draftBase);
    foreach(var d in draftEdits)scene=DrawingModelResize.Create(scene,d);WorkingDrawings.RefreshDetails(scene,document,units);UpdateDraftCount();Render();}
/// <summary>
/// All edits go in one request tagged with the first edit's FrontId. On failure the draft is kept.
/// </summary>
async Task ApplyDraft(){if(linkedBusy||draftBase==null||draftEdits.Count==0)return;
    try{if(ApplyLinkedResize==null||project.CurrentRun!=sceneRun)throw new IOException("Model changed or is not editable. Keep your draft open and reopen the current model before applying.");
    var req=new LocalKitchenRequest{FrontId=draftEdits[0].FrontId,Design="Apply 2D draft",DrawingDraft=draftEdits.ToArray()};LocalKitchenLibrary.Create(draftBase,req);Save();linkedBusy=true;SetDrawingEnabled(false);status.Text="Applying all draft changes to 3D...";
    await ApplyLinkedResize(req,sceneRun);draftEdits.Clear();draftBase=null;UpdateDraftCount();ReloadLinkedModel();status.Text="All draft changes applied to 2D + 3D. Undo model edit restores the batch.";}catch(Exception ex){status.Text="Draft retained. "+ex.Message;}finally{linkedBusy=false;SetDrawingEnabled(true);}}
/// <summary>
/// Drawn only in linked mode, in Front elevation, with a selected part.
/// </summary>
void DrawDraftHandles(){if(linkedMode.IsChecked!=true||views.SelectedItem as string!="Front elevation"||draftSelection==null||sheet==null)return;
    var obj=scene.Objects.FirstOrDefault(o=>o.Id==draftSelection);if(obj==null)return;bool platform=CountertopDesign.IsCountertop(obj);
    // Gives the pixel rectangle of the part, using the same mapping as PaintDrawing.
    var b=MarkedStorage.Bounds(obj,Face);var a=Face.Area;double x=ox+(a.EndMm-b[1])/factor*scale,y=oy+(sheet.Height-(b[3]-a.BottomMm)/factor)*scale,w=(b[1]-b[0])/factor*scale,hgt=(b[3]-b[2])/factor*scale;
    var outline=new Rectangle{Width=Math.Max(2,w),Height=Math.Max(2,hgt),Stroke=Brushes.SeaGreen,StrokeThickness=2,IsHitTestVisible=false};Canvas.SetLeft(outline,x);Canvas.SetTop(outline,y);canvas.Children.Add(outline);
    string scope=platform?"Platform height":(string)draftScope.SelectedItem!;double[] size=platform?new[]{obj.Size[0],obj.Size[1],PlatformHeightEdit.Height(scene,obj.Id)}:DrawingModelResize.Size(scene,obj.Id,scope,draftNeighbours.IsChecked==true);
    // Builds a request that changes one axis and keeps the other axis and the depth.
    DrawingResizeRequest Req(double value,bool height,string edge)=>new(){FrontId=obj.Id,Scope=scope,AdjustNeighbours=!platform&&draftNeighbours.IsChecked==true,FixedEdge=edge,Width=height?size[0]:value,Height=height?value:size[2],Depth=size[1]};
    // With sign −1, dragging the left handle leftwards grows the width, while fixedEdge holds the
    // opposite side.
    void Handle(double px,double py,bool height,int sign,string fixedEdge){var thumb=new Thumb{Width=24,Height=24,Cursor=height?Cursors.SizeNS:Cursors.SizeWE,ToolTip=height?"Drag to resize height (bottom fixed)":"Drag to resize width (opposite edge fixed)",Background=Brushes.SeaGreen};
        thumb.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Thumb'><Border CornerRadius='6' Background='#255B4F'><TextBlock Text='"+(height?"↕":"↔")+"' Foreground='White' FontSize='18' HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>");
        Canvas.SetLeft(thumb,px-12);Canvas.SetTop(thumb,py-12);canvas.Children.Add(thumb);double delta=0;thumb.DragStarted+=(_,_)=>delta=0;
        // The preview size is size + delta/scale·factor in millimetres. At scale 2 in centimetres,
        // a 20 px drag adds 100 mm.
        thumb.DragDelta+=(_,e)=>{delta+=(height?-e.VerticalChange:e.HorizontalChange)*sign;thumb.RenderTransform=new TranslateTransform(height?0:delta*sign,height?-delta*sign:0);status.Text="Draft "+(height?"height":"width")+": "+DrawingSizeText.Format(size[height?2:0]+delta/scale*factor,units,document.Settings.FractionDenominator)+(new[]{"Inches","Feet"}.Contains(units)?"":" "+units);};
        // Drags of 0.1 px or less only re-render. Staged sizes are rounded to 0.001 mm.
        thumb.DragCompleted+=(_,e)=>{if(e.Canceled){Render();return;}try{if(Math.Abs(delta)>.1)StageDraft(Req(Math.Round((size[height?2:0]+delta/scale*factor)*1000)/1000,height,fixedEdge));else Render();}catch(Exception ex){Render();status.Text=ex.Message;}};}
    // Platforms get no width handles, and the height handle is hidden while neighbours are
    // adjusted.
    if(!platform){Handle(x-16,y+hgt/2,false,-1,"Right");Handle(x+w+16,y+hgt/2,false,1,"Left");}
    if(draftNeighbours.IsChecked!=true)Handle(x+w/2,y,true,1,"Left");
    var displayedSize=DrawingSizeText.Format(size[platform?2:0],units,document.Settings.FractionDenominator);var input=new TextBox{Text=displayedSize,Padding=new(4,2,4,2),Margin=new(0),MinWidth=30,Height=24,ToolTip=(platform?"Height":"Width")+" - enter 2′ 2″, 2′ 2 1/2″, or a number in "+units+". Enter to stage; Esc to cancel.",HorizontalContentAlignment=HorizontalAlignment.Center};
    // The box width fits its text plus 14 px, clamped between 30 and the canvas width, and stays
    // centred on the part inside the canvas.
    void Resize(){var probe=new TextBlock{Text=input.Text.Length==0?"0":input.Text,FontFamily=input.FontFamily,FontSize=input.FontSize,FontWeight=input.FontWeight};probe.Measure(new(double.PositiveInfinity,double.PositiveInfinity));input.Width=Math.Clamp(Math.Ceiling(probe.DesiredSize.Width)+14,30,Math.Max(30,canvas.ActualWidth));Canvas.SetLeft(input,Math.Clamp(x+w/2-input.Width/2,0,Math.Max(0,canvas.ActualWidth-input.Width)));}
    input.TextChanged+=(_,_)=>Resize();
    // Unchanged text only re-renders. Otherwise the parsed value is staged with draftEdge, as a
    // height for a platform.
    Action stage=()=>{if(input.Text.Trim()==displayedSize){Render();return;}double val=DrawingSizeText.Parse(input.Text,units);StageDraft(Req(val,platform,(string)draftEdge.SelectedItem));};
    Canvas.SetTop(input,Math.Max(0,y+hgt/2-12));
    Resize();
    // Marking the bubbling click as handled keeps it from reaching the canvas's linked-mode click
    // handler. Enter stages the size, and Esc discards by re-rendering.
    canvas.Children.Add(input);input.PreviewMouseLeftButtonDown+=(_,e)=>e.Handled=false;input.MouseLeftButtonDown+=(_,e)=>e.Handled=true;input.KeyDown+=(_,e)=>{if(e.Key==Key.Return){e.Handled=true;Try(stage);}else if(e.Key==Key.Escape){e.Handled=true;Render();}};}
}
