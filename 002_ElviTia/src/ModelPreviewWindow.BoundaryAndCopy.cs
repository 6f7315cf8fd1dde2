/*
 * Runs the preview window's interactive edits: resizing or sliding one kitchen cabinet bay,
 * copying selected objects, carrying the camera view from one window to the next, highlighting the
 * selection, and reloading the saved editable preview. A bay edit begins in StartKitchenBoundary,
 * which stores a request in boundaryResize. NudgeKitchenBoundary adds to that request's edge
 * deltas and rebuilds a preview scene. CommitKitchenBoundary passes the request to
 * LocalKitchenRequested. A copy snapshots the scene, mesh, ranges and selection, appends
 * duplicated geometry, and hands off to StartObjectMove. RestoreCopy rolls the copy back from that
 * snapshot, and CommitObjectCopy offsets the copies by moveDelta before calling
 * ObjectCopyRequested.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Collections.Concurrent;
namespace ElviTia;

public sealed partial class ModelPreviewWindow : WorkspaceDocumentWindow
{
    void StartKitchenBoundary(bool slide=false)
    {
        try
        {
            // Because && binds tighter than ||, a queued preview or a changed run blocks the edit
            // only when CanContinueKitchenDraft is false, while movePending always blocks it.
            if (editableScene == null || loadedMesh == null || LocalKitchenRequested == null || movePending || (HasQueuedMovePreview || project.CurrentRun!=run) && !CanContinueKitchenDraft) throw new IOException("Reload the saved editable preview first.");
            // Fronts are deduplicated by bay key, falling back to Id when the key is empty, so
            // several fronts of one bay count as a single bay.
            var bays=LocalKitchenLibrary.Fronts(editableScene,selectedObjects).DistinctBy(o=>o.KitchenBayKey.Length>0?o.KitchenBayKey:o.Id).ToArray();
            if (bays.Length!=1) throw new IOException("Select one drawer/shutter bay, then press S.");
            var request=new LocalKitchenRequest { FrontId=bays[0].Id, BoundaryResize=true, SlideBay=slide, Design="Adjust cabinet boundary" };
            // Create runs before any state is assigned, so if it throws, the catch only reports
            // the error and the window stays unchanged.
            KitchenBoundaryEdit.Create(editableScene,request); boundaryResize=request; moveActive=true; moveSession++; moveTargets=selectedObjects.ToArray(); moveDelta=new(); moveTransforms.Clear(); openingPreview=null; measurement.Stop(); moveControls.Visibility=Visibility.Visible; SetBoundaryControls(true); boundaryShrink.IsChecked=false;
            // Sliding keeps the width fixed, so the shrink toggle is hidden.
            if (slide) { boundaryShrink.Visibility=Visibility.Collapsed; moveTitle.Text="Slide cabinet along platform · M"; }
            moveInfo.Text=slide ? "M · Left/right along the cabinet front. Width, depth and height stay fixed; neighbouring bays adjust. Enter applies; Esc cancels." : "S · Left/right expands this bay and shrinks its neighbour. Total run width stays fixed. Enter applies; Esc cancels.";
            DrawMesh();
        }
        catch (Exception ex) { status.Text=ProjectUnitText.Convert(ex.Message,ProjectUnits.ForProject(project)); }
    }
    void NudgeKitchenBoundary(int direction)
    {
        try
        {
            if (boundaryResize==null || editableScene==null) return;
            // Direction 1 is handled as the right arrow and 0 as the left.
            if (direction is not 0 and not 1) { status.Text="Boundary resize uses Left / Right arrows only."; return; }
            // A selected index of -1 is clamped to the first step. Shift divides the step by ten
            // (50 becomes 5), and shrink negates it.
            var value=ProjectMoveSteps[Math.Max(0,moveStep.SelectedIndex)]; if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) value/=10; if (boundaryShrink.IsChecked==true) value=-value;
            // The JSON round trip clones the request, so boundaryResize is replaced only after
            // Create succeeds. RightIsPositive flips the arrow when the bay's axis points the
            // other way.
            var next=JsonSerializer.Deserialize<LocalKitchenRequest>(Json.Encode(boundaryResize),Json.Options); var bay=LocalKitchenLibrary.Resolve(editableScene,next.FrontId); var rightPositive=KitchenGapEdit.RightIsPositive(bay); bool expandRight=direction==1?rightPositive:!rightPositive;
            // Adding the same amount to both edges moves the bay without changing Width + Right -
            // Left. In a resize, expanding left with step 10 makes LeftEdgeDelta -10, so a 600 bay
            // becomes 610, and with shrink it becomes 590.
            if (next.SlideBay) { var slide=expandRight?value:-value; next.LeftEdgeDelta+=slide; next.RightEdgeDelta+=slide; }
            else if (expandRight) next.RightEdgeDelta+=value; else next.LeftEdgeDelta-=value;
            // The preview is rebuilt from the unmodified editableScene with the accumulated
            // deltas, not stacked on the previous preview.
            var scene=KitchenBoundaryEdit.Create(editableScene,next); boundaryResize=next; openingPreview=scene; moveTransforms.Clear();
            foreach (var obj in scene.Objects)
            {
                // Single throws when an id is missing or duplicated, and that lands in the catch.
                // Only objects that moved or resized get a transform.
                var original=editableScene.Objects.Single(o=>o.Id==obj.Id);
                if (!original.Position.SequenceEqual(obj.Position) || !original.Size.SequenceEqual(obj.Size)) moveTransforms[obj.Id]=OpeningPreviewTransform(obj.Id);
            }
            foreach (var entry in editModels) entry.Value.Transform=MoveTransform(entry.Key);
            UpdateMoveGizmo(); moveInfo.Text="S · Width: "+ProjectUnitText.Length(bay.Width+next.RightEdgeDelta-next.LeftEdgeDelta,ProjectUnits.ForProject(project))+". Adjacent bay adjusts automatically. Enter applies; Esc cancels.";
        }
        catch (Exception ex) { status.Text=ProjectUnitText.Convert(ex.Message,ProjectUnits.ForProject(project)); }
    }
    async Task CommitKitchenBoundary()
    {
        try
        {
            if (boundaryResize == null || LocalKitchenRequested == null) return;
            // Near-zero total deltas, including a slide that returned to its start, cancel instead
            // of committing.
            if (Math.Abs(boundaryResize.LeftEdgeDelta) + Math.Abs(boundaryResize.RightEdgeDelta) < .001) { CancelObjectMove(); return; }
            // If the wall save cannot be flushed, the method returns with the edit still open.
            if (!FlushWallSave()) return;
            // boundaryResize is cleared only after the awaited request succeeds. On an exception
            // it stays set, so Enter can retry.
            await LocalKitchenRequested(boundaryResize); AcceptQueuedMove();
            continuousKitchenDraft=true; boundaryResize=null; SetBoundaryControls(false);
            status.Text="Applied · saving in background. Select another cabinet and press S or M.";
        }
        catch (Exception ex) { status.Text=ProjectUnitText.Convert(ex.Message,ProjectUnits.ForProject(project)); }
    }
    public Func<List<SceneObject>, Task> ObjectCopyRequested { get; set; }
    void StartObjectCopy()
    {
        // A copy reuses the move machinery, so an active or calculating move must finish first.
        if (moveActive || calculatingMove) { status.Text="Apply or cancel the current move first."; return; }
        if (externalMesh || editableScene == null || loadedMesh == null || ObjectCopyRequested == null || selectedObjects.Length == 0) { status.Text="Select an object, then press C to copy."; return; }
        try
        {
            // Each selected id expands to its whole group, without duplicates.
            var sources = selectedObjects.SelectMany(id=>PreviewSelection.Group(editableScene,id)).Distinct().ToArray();
            // copies[i] is paired with sources[i] when the ranges are duplicated below.
            var copies = PreviewObjectCopy.Create(editableScene, sources);
            // Every source needs mesh ranges, or its copy would have no geometry.
            if (sources.Any(id=>!objectRanges.Any(r=>r.Id==id))) throw new IOException("Reload this preview before copying the selected object.");
            // Snapshot used by RestoreCopy.
            copyOriginalScene=editableScene; copyOriginalMesh=loadedMesh; copyOriginalRanges=objectRanges; copyOriginalSelection=selectedObjects;
            // Both the scene and the range list are copied, so the additions below leave the
            // snapshot untouched.
            editableScene=OpeningGeometry.Copy(editableScene); editableScene.Objects.AddRange(copies); objectRanges=objectRanges.ToList();
            var positions=new Point3DCollection(loadedMesh.Geometry.Positions);
            // Range Start and Count are in triangles (three points each). Example: with 300 points
            // and range Start 10, Count 4, points 30–41 are appended and the new range gets Start
            // 100, Count 4.
            for (int i=0;i<sources.Length;i++) foreach (var range in copyOriginalRanges.Where(r=>r.Id==sources[i])) { int start=positions.Count/3; foreach (var point in copyOriginalMesh.Geometry.Positions.Skip(range.Start*3).Take(range.Count*3)) positions.Add(point); objectRanges.Add(new PreviewObjectRange { Id=copies[i].Id, Start=start, Count=range.Count, Color=range.Color.ToArray() }); }
            var copiedGeometry=new MeshGeometry3D { Positions=positions }; copiedGeometry.Freeze();
            loadedMesh=loadedMesh with { Geometry=copiedGeometry, Triangles=positions.Count/3, Edges=null };
            // Switching the selection to the copies makes StartObjectMove treat them as the move
            // targets.
            selectedObjects=copies.Select(o=>o.Id).ToArray(); openGroup=Array.Empty<string>(); editGeometry.Clear(); StartObjectMove();
            moveInfo.Text="Copy: use arrows to place the new group, then Apply. Esc cancels."; status.Text="Copy active · arrows to place · Enter to apply · Esc to cancel";
        }
        catch (Exception ex) { RestoreCopy(); status.Text=ex.Message; }
    }
    void RestoreCopy()
    {
        // Nothing to roll back without a snapshot.
        if (copyOriginalScene==null) return;
        editableScene=copyOriginalScene; loadedMesh=copyOriginalMesh; objectRanges=copyOriginalRanges; selectedObjects=copyOriginalSelection; ClearCopy(); editGeometry.Clear();
    }
    void ClearCopy() { copyOriginalScene=null; copyOriginalMesh=null; copyOriginalRanges=null; copyOriginalSelection=Array.Empty<string>(); }
    async Task CommitObjectCopy()
    {
        // Cloning the moved copies keeps the offsets below out of editableScene.
        var copies=editableScene.Objects.Where(o=>moveTargets.Contains(o.Id)).Select(o=>JsonSerializer.Deserialize<SceneObject>(Json.Encode(o),Json.Options)).ToList();
        foreach (var copy in copies) { copy.Position[0]+=moveDelta.X; copy.Position[1]+=moveDelta.Y; copy.Position[2]+=moveDelta.Z; }
        await ObjectCopyRequested(copies); AcceptQueuedMove(); ClearCopy(); status.Text="Copy applied in preview. Saving automatically in the background.";
    }
    public Func<string[],Task> DeleteObjectsRequested { get; set; }
    public Func<string[],Task> RemoveTextureRequested { get; set; }
    public Func<string[],bool,string,Task> EditRequested { get; set; }
    public Func<string[],string,Task> ReferenceRequested { get; set; }
    public Func<string,string,string,Task> WallAdditionRequested { get; set; }
    public Func<string,string,Task> ElevationRequested { get; set; }
    /// <summary>
    /// Stores the old camera in source units (center + point × extent), so it survives a mesh with
    /// different normalization.
    /// </summary>
    public void PreserveViewFrom(ModelPreviewWindow previous)
    {
        if (previous.loadedMesh is not {} mesh) return;
        Point3D Source(Point3D point) => mesh.SourceCenter + ((Vector3D)point * mesh.SourceExtent);
        queuedView=(Source(previous.camera.Position),Source(previous.target),previous.camera.FieldOfView,previous.nearClip*mesh.SourceExtent,previous.frameAspect,previous.activeCameraId);
    }

    void RestoreQueuedView()
    {
        if (queuedView is not { } view || loadedMesh is not {} mesh || closed) return;
        queuedView=null;
        // Inverse of the mapping in PreserveViewFrom.
        Point3D Normalized(Point3D point) { var value=(point-mesh.SourceCenter)/mesh.SourceExtent; return new(value.X,value.Y,value.Z); }
        target=Normalized(view.Target); var offset=Normalized(view.Position)-target; distance=offset.Length;
        // A camera sitting on its target gives no direction, so angles are left as they are.
        if (distance <= 0) return;
        // Offset (0,1,1) gives distance √2, yaw π/2 and pitch π/4. The ±1.56 limit stays just
        // below ±π/2.
        yaw=Math.Atan2(offset.Y,offset.X); pitch=Math.Clamp(Math.Asin(offset.Z/distance),-1.56,1.56);
        camera.FieldOfView=view.FieldOfView; nearClip=view.Near/mesh.SourceExtent; activeCameraId=view.Camera; SetFrame(view.Aspect); UpdateCamera(); cameraPanel.Select(activeCameraId);
    }
    void RefreshSelectionHighlight()
    {
        // Wall highlighting, or no per-object models, needs a full redraw instead.
        if (selectedWallFace != null || wallHighlightDrawn || editModels.Count==0) { DrawMesh(); return; }
        var next=selectedObjects.ToHashSet();
        // Only ids that entered or left the selection are touched.
        foreach (var id in highlightedObjects.Except(next).Concat(next.Except(highlightedObjects))) if (editModels.TryGetValue(id,out var model) && selectionBaseMaterials.TryGetValue(id,out var original))
        {
            var material=original;
            // The base material stays underneath, with a frozen translucent emissive tint layered
            // on top.
            if (next.Contains(id)) { var highlighted=new MaterialGroup(); highlighted.Children.Add(original); highlighted.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(85,20,180,120)))); highlighted.Freeze(); material=highlighted; }
            // The back material is replaced only where the model already has one.
            bool hasBack=model.BackMaterial!=null; model.Material=material; if (hasBack) model.BackMaterial=material;
        }
        highlightedObjects=next;
    }
    async Task LoadEditableSaved(string kind)
    {
        openingPreview=null; moveActive=false; movePending=false; moveDelta=new(); moveControls.Visibility=Visibility.Collapsed; moveGizmo.Visibility=Visibility.Collapsed;
        // All edit state is cleared first, so a failed or partial load never shows stale
        // selections.
        objectRanges=new(); editableScene=null; selectedObjects=Array.Empty<string>(); openGroup=Array.Empty<string>(); textureImages.Clear(); editGeometry.Clear(); string path=project.Resolve(run+"/preview.stl");
        // Only a Blender project that is neither imported nor live gets selectable objects.
        // Without a detected Blender, the plain preview.stl loads.
        if (project.CurrentModeler=="Blender" && !project.ImportedMax && !project.LiveMax) { status.Text="Preparing selectable objects ..."; try { var blender=Installation.Detect().Blender; if (blender!=null) { var result=await EditablePreview.Load(project,blender,litWork.Token); path=result.Path; objectRanges=result.Ranges; editableScene=Json.Read<Scene>(project.Resolve(run+"/scene.json")); } }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { if (!File.Exists(path)) throw new IOException("Could not prepare native preview: "+ex.Message,ex); PreviewCache.Check(project); status.Text="Object editing unavailable: "+ex.Message; } }
        // The window may have closed during the await.
        if (!closed) await Load(path,kind+" - saved revision "+Path.GetFileName(run));
    }
}
