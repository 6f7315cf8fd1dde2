/*
 * Nested helper classes of ModelPreviewWindow that carry the state its event handlers and
 * background move steps need. A move runs in two halves: MoveRequest computes a moved scene from a
 * snapshot of inputs, then MoveApplier writes that result back into the window, or
 * MoveErrorHandler shows the failure. Both halves check the window's move session counter first,
 * so a result from an older session is dropped. AddWindowHandler drives window additions and
 * redesigns through dialogs before submitting a request. PreviewEventHandlers and
 * ViewportDragHandler route camera, keyboard, mouse, ribbon and lifecycle events to the window's
 * shared fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;

namespace ElviTia;

public sealed partial class ModelPreviewWindow : WorkspaceDocumentWindow
{
/// <summary>
/// Inputs for one move step, captured together with the session number that was current when the
/// step was requested.
/// </summary>
private sealed class MoveRequest
{
public System.Collections.Generic.List<ObjectGroup> known;
public Scene scene;
public string[] ids;
public System.Windows.Media.Media3D.Vector3D vector;
public System.Windows.Media.Media3D.Vector3D previous;
public double step;
public int session;
public ModelPreviewWindow.MoveFlagHandler Context;
internal System.ValueTuple<System.Collections.Generic.List<ObjectGroup>,System.Windows.Media.Media3D.Vector3D,Scene> ComputeMove()
{
 // Uses the cached groups when given; otherwise it computes them from the scene, or uses an empty
 // list when there is no scene.
 System.Collections.Generic.List<ObjectGroup> groups=known??(scene==null?new System.Collections.Generic.List<ObjectGroup>():OpeningGeometry.Groups(scene,ids)); System.Windows.Media.Media3D.Vector3D offset; Scene moved;
 // Direction values 0 and 1 make the step follow the opening's own axis instead of the raw vector.
 bool alongOpening=Context.direction is 0 or 1;
 // The axis is flipped to the requested vector's side, so the sign the user asked for is kept. For
 // example, vector (-1,0,0) and axis (1,0,0) give a dot product of -1, so the result is (-1,0,0).
 if(alongOpening&&scene!=null&&groups.Count>0){System.Windows.Media.Media3D.Vector3D axis=OpeningGeometry.Along(scene,ids,groups);vector=System.Windows.Media.Media3D.Vector3D.DotProduct(vector,axis)>=0?axis:-axis;}
 // The offset builds on the previous total. For example, previous (10,0,0) plus vector (1,0,0)
 // times step 5 gives (15,0,0).
 offset=previous+vector*step;
 // With no scene or no groups, the moved scene is null, but the offset is still returned.
 moved=scene!=null&&groups.Count>0?OpeningGeometry.Move(scene,ids,new double[]{offset.X,offset.Y,offset.Z},groups):null;
 return new System.ValueTuple<System.Collections.Generic.List<ObjectGroup>,System.Windows.Media.Media3D.Vector3D,Scene>(groups,offset,moved);}
}
private sealed class MoveApplier
{
/// <summary>
/// Tuple order matches ComputeMove: groups, total offset, moved scene.
/// </summary>
public System.ValueTuple<System.Collections.Generic.List<ObjectGroup>,System.Windows.Media.Media3D.Vector3D,Scene> result;
public ModelPreviewWindow.MoveRequest Request;
internal void ApplyMove()
{
 // Drops stale results: the window has closed, the move has ended, or a newer session started
 // after this request.
 if(Request.Context.Window.closed||!Request.Context.Window.moveActive||Request.session!=Request.Context.Window.moveSession)return;
 Request.Context.Window.moveOpeningGroups=result.Item1;Request.Context.Window.openingPreview=result.Item3;Request.Context.Window.moveDelta=result.Item2;
 // Transforms are rebuilt from scratch on each apply, so objects that no longer move lose their
 // old transform.
 Request.Context.Window.moveTransforms.Clear();
 if(Request.Context.Window.openingPreview!=null&&Request.scene!=null)
 {
// ToDictionary throws if two scene objects share an Id.
var original=Request.scene.Objects.ToDictionary(o=>o.Id);
// Only objects whose position or size differs from the original scene get a preview transform; ids
// missing from the original are skipped.
foreach(SceneObject moved in Request.Context.Window.openingPreview.Objects)if(original.TryGetValue(moved.Id,out var before)&&(!before.Position.SequenceEqual(moved.Position)||!before.Size.SequenceEqual(moved.Size)))Request.Context.Window.moveTransforms[moved.Id]=Request.Context.Window.OpeningPreviewTransform(moved.Id);
 }
 // Dividing by millimeters per unit treats moveDelta as millimeters. For example, X 250 with 10 mm
 // per unit shows 25.00. Every edit model then gets its move transform re-read.
 double millimeters=OutputUnits.For(ProjectUnits.ForProject(Request.Context.Window.project)).MillimetersPerUnit;Request.Context.Window.moveInfo.Text=$"Offset: X {Request.Context.Window.moveDelta.X/millimeters:F2}, Y {Request.Context.Window.moveDelta.Y/millimeters:F2}, Z {Request.Context.Window.moveDelta.Z/millimeters:F2} {ProjectUnitText.Label(ProjectUnits.ForProject(Request.Context.Window.project))}";foreach(KeyValuePair<string,GeometryModel3D> model in Request.Context.Window.editModels)model.Value.Transform=Request.Context.Window.MoveTransform(model.Key);
 // The gizmo is updated after the transforms so it follows the new offset.
 Request.Context.Window.UpdateMoveGizmo();
}
}
private sealed class MoveErrorHandler
{
public System.Exception ex;
public ModelPreviewWindow.MoveRequest Request;
internal void ShowError()
{
 // Only checks closure and session, so an error from the current session is still shown after the
 // move ends.
 if (!Request.Context.Window.closed && Request.session == Request.Context.Window.moveSession) Request.Context.Window.status.Text = ex.Message;
}
}
private sealed class WindowFilter
{
public ModelPreviewWindow Window;
public string[] TargetIds;
public SceneObject SceneTarget;
public System.Func<SceneObject,bool> Filter;
/// <summary>
/// Matches on id membership only; OnAddClick fills Filter with an equivalent lambda if none was
/// set.
/// </summary>
internal bool Matches(SceneObject o)=>TargetIds.Contains(o.Id);
}
private sealed class AddWindowHandler
{
public string action;
public ModelPreviewWindow.WindowFilter Context;
/// <summary>
/// Async void handler: every failure, including the IOExceptions thrown here, ends in the catch and
/// is shown in the status bar.
/// </summary>
internal async void OnAddClick(object sender,RoutedEventArgs e)
{
 ModelPreviewWindow.ConfirmDialog confirm=new ModelPreviewWindow.ConfirmDialog();
 try
 {
	// A pending wall save must flush successfully before anything opens; if it fails, the handler
	// stops.
	if(!Context.Window.FlushWallSave())return;
	if (action == "Add pelmet with AC") { await Context.Window.OpenPelmet(Context.TargetIds); return; }
	if (WindowOptions.IsAddition(action))
	{
					// Picks the matching object with the largest Size[0]*Size[1] as the wall;
					// First throws when nothing matches. Its angle adds 90° when Size[1] exceeds
					// Size[0]. For example, Rotation[2] 30 with size [100,3000] gives 120°,
					// converted to radians.
					Scene before=Context.Window.MoveSnapshot()??throw new System.IO.IOException("Reload the editable preview."); SceneObject wall=before.Objects.Where(Context.Filter??=(o=>Context.TargetIds.Contains(o.Id))).OrderByDescending(o=>o.Size[0]*o.Size[1]).First(); double angle=(wall.Rotation[2]+(wall.Size[1]>wall.Size[0]?90:0))*Math.PI/180;
					// Unit normal in the XY plane. An angle of 0 gives (0,1).
					double[] wallNormal=new[]{-Math.Sin(angle),Math.Cos(angle)};
					// Maps the camera position into source mesh coordinates by scaling with the
					// extent and offsetting by the center.
					if (Context.Window.loadedMesh == null)throw new System.IO.IOException("Reload the editable preview.");Point3D model=Context.Window.loadedMesh.SourceCenter+(Vector3D)Context.Window.camera.Position*Context.Window.loadedMesh.SourceExtent;
					double millimeters=PreviewWallFocus.MillimetersPerMeshUnit(Context.Window.project.CurrentModeler,Context.Window.outputUnits);
					// Flips the normal to face the camera. For example, with the wall at the
					// origin, normal (0,1) and the camera at Y -500 mm, the product is -500, so
					// the normal becomes (0,-1).
					if((model.X*millimeters-wall.Position[0])*wallNormal[0]+(model.Y*millimeters-wall.Position[1])*wallNormal[1]<0)wallNormal=wallNormal.Select(v=>-v).ToArray();
					var dialog=new WindowCoveringDialog(Context.Window,before,Context.TargetIds,action,wallNormal);
					if(!DialogLayout.Show(dialog).GetValueOrDefault())return;
					// The dialog's request is JSON-encoded behind a "builtin:" prefix, unlike the
					// free-text path below.
					await Context.Window.WindowOptionRequested(Context.TargetIds,action,"builtin:"+Json.Encode(dialog.Request));
					Context.Window.status.Text=action+"submitted · building .";
					return;
	}
					// Reached only for non-addition actions, because the addition branch always
					// returns above.
					confirm.dialog=new Window{Owner=Context.Window.DialogOwner,Title=action,Width=460,WindowStartupLocation=WindowStartupLocation.CenterOwner};
					var panel=new StackPanel{Margin=new Thickness(18)};
					panel.Children.Add(new TextBlock{Text="Window: "+Context.SceneTarget.DisplayLabel,TextWrapping=TextWrapping.Wrap});
					panel.Children.Add(new TextBlock{Text=WindowOptions.IsAddition(action)?"Fits the selected window. The window and wall remain unchanged.":"Redesigns this window while keeping its opening size and position.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)});
					panel.Children.Add(new TextBlock{Text="Optional details — material, colour, panels or opening direction"});
					var details=new TextBox{Height=85,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
					panel.Children.Add(details);
					panel.Children.Add(new TextBlock{Text="Submitting starts modeling automatically. The result appears when modeling finishes.",TextWrapping=TextWrapping.Wrap});
					var buttons=new StackPanel{Orientation=Orientation.Horizontal};
					var queue=new Button{Content="Queue "+action};
					var cancel=new Button{Content="Cancel",IsCancel=true};
					buttons.Children.Add(queue);
					// Queue sets DialogResult to true through ConfirmDialog; Cancel relies on
					// IsCancel.
					buttons.Children.Add(cancel);panel.Children.Add(buttons);queue.Click+=confirm.OnConfirm;
					confirm.dialog.Content=panel;
// A null dialog result counts as cancelled.
if(!DialogLayout.Show(confirm.dialog).GetValueOrDefault())return;
					// Details are trimmed and may be empty.
					await Context.Window.WindowOptionRequested(Context.TargetIds,action,details.Text.Trim());
Context.Window.status.Text=action+" submitted. Processing automatically.";
 }
 catch(Exception ex) {Context.Window.status.Text=ex.Message;}
}
}
private sealed class ConfirmDialog
{
public Window dialog;
internal void OnConfirm(object sender,RoutedEventArgs e)=>dialog.DialogResult=true;
}
private sealed class HiddenObjectsDialog
{
public ModelPreviewWindow Owner;
public ListBox list;
public Window window;
public string[] hidden;
/// <summary>
/// The label falls back to the id when there is no editable scene or no object has that id.
/// </summary>
internal SceneObject CreateObject(string id)=>new SceneObject {Id=id,Label=Owner.editableScene?.Objects.FirstOrDefault(o=>o.Id==id)?.Label??id};
/// <summary>
/// Passes true for every selected id, then closes the list window.
/// </summary>
internal void OnConfirmSelection(object sender,RoutedEventArgs e){Owner.ChangeCameraVisibility(list.SelectedItems.Cast<SceneObject>().Select(o=>o.Id).ToArray(),true);window.Close();}
internal void OnApplyHidden(object sender,RoutedEventArgs e){Owner.ChangeCameraVisibility(hidden,true);window.Close();}
}
private sealed class IdMatcher
{
public string id;
internal bool IsMatch(SceneObject o)=>o.Id==id;
}
private sealed class PreviewEventHandlers
{
public ModelPreviewWindow Owner;
public Project project;
internal void OnRenderClick(object sender,RoutedEventArgs e)=>Owner.OpenCurrentViewRender();
internal void OnCeilingClick()=>Owner.OpenCeilingDesign();
internal void OnLoadClick()=>Owner.LoadSaved();
internal void OpenRotate()=>Owner.OpenObjectTransform(false,true);
internal void OpenMirror()=>Owner.OpenObjectTransform(true,false);
internal void OpenScale()=>Owner.OpenObjectTransform(false,false);
internal void OnMovePlanClick()=>Owner.OpenMovePlan();
internal void OnRatioChanged(object sender,SelectionChangedEventArgs e)
{
 // Ignores changes made while the ratio is being synced, and when no mesh is loaded, no camera is
 // active or the mesh is external.
 if (Owner.syncingRatio || Owner.loadedMesh == null || Owner.activeCameraId == null || Owner.externalMesh)
 {
	return;
 }
 try
 {
	if (!Owner.FlushWallSave()) return;
					Owner.SetFrame(CameraFrame.Aspect((string)Owner.ratioChoice.SelectedItem));
					// Saves the pose with the new aspect. Vertical correction is stored as on if
					// it is enabled or only suspended during navigation.
					PreviewCameras.SaveView(project, Owner.activeCameraId, new PreviewCameraPose(Owner.camera.Position, Owner.target, Owner.camera.FieldOfView, Owner.nearClip, Owner.frameAspect)
					{
						VerticalCorrection = Owner.verticalCorrection || Owner.navigationCorrectionSuspended,
						VerticalShift = CameraLens.Shift(Owner.camera)
					}, Owner.loadedMesh, PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler,Owner.outputUnits));Owner.status.Text="Camera frame saved: "+Owner.ratioChoice.SelectedItem;
 }
 catch(Exception ex) {Owner.status.Text=ex.Message;}
}
internal Func<int,bool> GetVisibilityFilter()
{
 // Returns null when no mesh is loaded, so callers must handle a missing filter.
 if (Owner.loadedMesh != null) return PreviewSelection.VisibilityFilter(Owner.objectRanges, Owner.cameraHidden, Owner.loadedMesh.Geometry.Positions.Count / 3);return null;
}
internal void OnFieldOfViewChanged(double angle)
{
 Owner.camera.FieldOfView=angle;Owner.UpdateCamera();
 Owner.QueueWallSave();
}
internal void OnNearClipChanged(double value)
{
 Owner.nearClip=value;
 Owner.UpdateCamera();
 Owner.QueueWallSave();
}
internal void OnDistanceScaled(double factor)
{
 Owner.BeginFreeCameraMovement();
 // Distance stays between 0.025 and 100 whatever the factor.
 Owner.distance=Math.Clamp(Owner.distance*factor,0.025,100);
 Owner.UpdateCamera();
 Owner.QueueWallSave();
}
internal void OnVerticalCorrectionToggled(bool enabled)
{
 Owner.navigationCorrectionSuspended=false;
 Owner.verticalCorrection=enabled;
 if(!enabled)
 {
	// Only the returned pose's target is used, so near clip 0 and aspect 4/3 do not affect the
	// result.
	var pose=CameraVerticalCorrection.Remove(new PreviewCameraPose(Owner.camera.Position,Owner.target,Owner.camera.FieldOfView,0,4d/3)
	{VerticalShift=CameraLens.Shift(Owner.camera)});
	// Pitch is recomputed from the new direction; Math.Max avoids division by zero and Clamp keeps
	// Asin in range. For example, direction (0,3,4) has distance 5, giving Asin(0.8).
	Owner.target=pose.Target;var direction=Owner.camera.Position-Owner.target;Owner.distance=direction.Length;Owner.pitch=Math.Asin(Math.Clamp(direction.Z/Math.Max(Owner.distance,1e-9),-1,1));CameraLens.Set(Owner.camera,0);
 }
 Owner.UpdateCamera();
 Owner.QueueWallSave();
}
internal void OnLensShiftChanged(double value)
{
 // Keeps the camera position but levels the view: pitch 0, with the target placed distance away
 // along the yaw direction before the lens shift is applied.
 var position=Owner.camera.Position;Owner.pitch=0;Owner.target=position-new Vector3D(Math.Cos(Owner.yaw),Math.Sin(Owner.yaw),0)*Owner.distance;CameraLens.Set(Owner.camera,value);Owner.UpdateCamera();Owner.QueueWallSave();
}
internal void ReloadCameraPanel()=>Owner.cameraPanel.Reload();
internal void OnPreviewSizeChanged(object sender,System.Windows.SizeChangedEventArgs e)=>Owner.DrawElectrical();
internal void OnFrameSizeChanged(object sender,SizeChangedEventArgs e)=>Owner.ResizeFrame();
/// <summary>
/// Order matters: Escape first cancels electrical placement, redo is tested before undo, then move
/// keys, and only then does Escape stop measurement or close a preview group.
/// </summary>
internal void OnPreviewKeyDown(object sender,KeyEventArgs e)
{
 if (e.Key==Key.Escape&&Owner.electricalModules!=0)
 {
	Owner.electricalModules=0;Owner.status.Text="Electrical placement cancelled.";e.Handled=true;return;
 }
 if (ModelUndoShortcut.RedoMatches(e)) { e.Handled=true; Owner.RequestModelRedo(); return; }
				if (ModelUndoShortcut.Matches(e))
				{
					e.Handled = true;
					Owner.RequestModelUndo();
					return;
				}
				if(Owner.HandleMoveKey(e))return;
				if (e.Key==Key.Escape&&Owner.measurement.Active)
				{
				Owner.measurement.Stop();
				e.Handled=true;
				}
				else if(e.Key==Key.Escape&&Owner.ClosePreviewGroup())e.Handled=true;
}
/// <summary>
/// One wheel notch (Delta 120) multiplies distance by exp(-0.15), about 0.861, zooming in; the
/// result is clamped like OnDistanceScaled.
/// </summary>
internal void OnPreviewMouseWheel(object sender,MouseWheelEventArgs e){Owner.BeginFreeCameraMovement();Owner.distance=Math.Clamp(Owner.distance*Math.Exp(-e.Delta/120d*0.15),0.025,100);Owner.UpdateCamera();Owner.QueueWallSave();}
internal void OnWallSaveRequested(object sender,EventArgs e)=>Owner.FlushWallSave();
/// <summary>
/// Closing is cancelled if the rename commit or the wall save fails.
/// </summary>
internal void OnClosing(object sender,CancelEventArgs e){if (!Owner.wallPanel.CommitRename() || !Owner.FlushWallSave()) e.Cancel = true;}
internal async void OnLoadSavedClick(object sender,System.Windows.RoutedEventArgs e)
{
 await Owner.LoadSaved();
 }
internal void OnClosed(object sender,EventArgs e)
 {
 // Setting closed makes pending move results and errors drop themselves.
 Owner.closed=true;
 // A closed preview holds no draft, so it no longer blocks undo or drawing edits of its project.
 Owner.moveActive=false; Owner.HasQueuedMovePreview=false;
 Owner.wallSaveTimer.Stop();
 Owner.loading?.Cancel();
  Owner.litWork.Cancel();
  Owner.litTiming.Finish(false, true);
}
}
private sealed partial class ViewportDragHandler
{
public ComboBox viewChoice;
public ComboBox appearanceChoice;
public PreviewRibbon ribbon;
public int previewClickCount;
public Border surface;
public PreviewEventHandlers Owner;
/// <summary>
/// The view combo works as a command list: index 0 is idle, and the index is reset to 0 so the same
/// view can be picked again. The reset's own change event returns early at tab 0.
/// </summary>
internal void OnViewChanged(object sender,SelectionChangedEventArgs e)
{
 int tab=viewChoice.SelectedIndex;
 if (tab <= 0) return;
viewChoice.SelectedIndex=0;
				// Tab 1 restores the default free orbit camera and detaches any saved camera.
				if (tab == 1)
				{
					if (!Owner.Owner.FlushWallSave()) return;
					Owner.Owner.BeginFreeCameraMovement();
					Owner.Owner.activeCameraId = null;
					Owner.Owner.cameraPanel?.Select(null);
					Owner.Owner.target = default;
					Owner.Owner.yaw = -.85;
					Owner.Owner.pitch = .5;
					Owner.Owner.distance = 2.6;
					Owner.Owner.nearClip=0;
					CameraLens.Set(Owner.Owner.camera,0);
					Owner.Owner.camera.FieldOfView = 50;
					Owner.Owner.UpdateCamera();
					return;
				}

 switch (tab)
 {
	// Tabs 2 to 6 each set a fixed yaw and pitch; tab 6 keeps pitch 0.001 rad below π/2.
	case 2:Owner.Owner.View(-Math.PI/2,0);break;
	case 3:Owner.Owner.View(Math.PI/2,0);break;
	case 4:Owner.Owner.View(Math.PI,0);break;
	case 5:Owner.Owner.View(0,0);break;
	case 6:Owner.Owner.View(-Math.PI/2,Math.PI/2-0.001);break;
 }
 }
internal void OnViewChangedAsync(object sender,SelectionChangedEventArgs e)
{
 AppearanceChanged(sender,e);
 }
internal void OnRibbonSelectionChanged(object sender,SelectionChangedEventArgs e)
 {
 // Leaving the Measure tab stops measuring; the Source check ignores change events that bubble up
 // from selectors inside the ribbon.
 if (e.Source == ribbon && ((TabItem)ribbon.SelectedItem).Header as string != "Measure") Owner.Owner.measurement.Stop();
}
internal void OnSurfaceMouseDown(object sender,MouseButtonEventArgs e){
 Keyboard.Focus(Owner.Owner.viewport);
 // Clicks are ignored while a move is active or pending, leaving the mouse to the move.
 if(Owner.Owner.moveActive||Owner.Owner.movePending)return;
 // Stores the click count for double-click detection on mouse up, and captures the mouse so the
 // release still arrives here.
 previewClickCount=e.ClickCount; Owner.Owner.last=Owner.Owner.mouseDown=e.GetPosition(surface);
Owner.Owner.dragged=false;surface.CaptureMouse();}
internal void OnSurfaceMouseUp(object sender,MouseButtonEventArgs e){
 if(Owner.Owner.moveActive||Owner.Owner.movePending)return;
 surface.ReleaseMouseCapture();
// A click that is not a drag tries electrical placement first, and a right click is passed
// through.
if(!Owner.Owner.dragged&&Owner.Owner.PlaceElectrical(e.GetPosition(Owner.Owner.viewport), e.ChangedButton==MouseButton.Right))return;
if(Owner.Owner.measurement.Active&&e.ChangedButton==MouseButton.Left&&!Owner.Owner.dragged){Owner.Owner.measurement.Pick(e.GetPosition(Owner.Owner.viewport));return;}
// Selection runs only when not measuring; a double left click is flagged to the window.
if(!Owner.Owner.measurement.Active&&!Owner.Owner.dragged)Owner.Owner.SelectPreviewObject(e.GetPosition(Owner.Owner.viewport),e.ChangedButton==MouseButton.Right,e.ChangedButton==MouseButton.Left&&previewClickCount==2);}
}
}
