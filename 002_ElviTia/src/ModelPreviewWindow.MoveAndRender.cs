/*
 * Runs the preview window's move, copy and opening-resize editing and its current-view render
 * requests. A move keeps its pending offset in moveDelta, in scene units. MoveTransform and
 * UpdateMoveGizmo divide it by 1000 * SourceExtent to show it in mesh units. CommitObjectMove
 * passes it to ObjectMoveRequested, and AcceptQueuedMove then writes it into a new mesh and scene
 * copy and sets HasQueuedMovePreview. HandleMoveKey routes keys to these paths. Render requests
 * are refused while an edit is active or queued, or when run is not the project's current run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ElviTia;

public sealed partial class ModelPreviewWindow : WorkspaceDocumentWindow
{
    /// <summary>
    /// Places the move gizmo over the screen projection of the moved objects' bounding-box centre,
    /// shifted by the pending delta. It stays hidden when no move is active, no mesh is loaded, the
    /// viewport has no width, no positions belong to the targets, or the centre is behind the
    /// camera.
    /// </summary>
    void UpdateMoveGizmo()
    {
        moveGizmo.Visibility = Visibility.Collapsed;
        if (!moveActive || loadedMesh == null || viewport.ActualWidth <= 0) return;

        // Each object range selects positions in groups of three, from Start * 3 for Count * 3
        // entries.
        var targetRanges = objectRanges.Where(r => moveTargets.Contains(r.Id)).ToArray();
        var points = targetRanges.SelectMany(r => loadedMesh.Geometry.Positions.Skip(r.Start * 3).Take(r.Count * 3)).ToArray();
        if (points.Length == 0) return;
        // Takes the midpoint of the min and max on each axis rather than an average of vertices.
        // It then adds moveDelta converted from scene units into mesh units.
        var center = new Point3D((points.Min(p => p.X) + points.Max(p => p.X)) / 2, (points.Min(p => p.Y) + points.Max(p => p.Y)) / 2, (points.Min(p => p.Z) + points.Max(p => p.Z)) / 2) + moveDelta / (1000 * loadedMesh.SourceExtent);
        // Builds a camera basis from forward, right and true up, so the offset can be split into
        // depth and screen components.
        var forward = camera.LookDirection; forward.Normalize();
        var right = Vector3D.CrossProduct(forward, camera.UpDirection); right.Normalize();
        var up = Vector3D.CrossProduct(right, forward);
        var offset = center - camera.Position;
        double distance = Vector3D.DotProduct(offset, forward);
        // A centre at or behind the camera plane has no usable projection, so the gizmo stays
        // hidden.
        if (distance <= 0) return;
        // Perspective scale at that depth, using half the field of view in radians. For example,
        // width 800, field of view 60 and distance 2 give 800 / (2 * tan 30° * 2), about 346
        // pixels per unit.
        double pixelsPerUnit = viewport.ActualWidth / (2 * Math.Tan(camera.FieldOfView * Math.PI / 360) * distance);
        double x = viewport.ActualWidth / 2 + Vector3D.DotProduct(offset, right) * pixelsPerUnit;
        // Screen y grows downward, so the up component is subtracted.
        double y = viewport.ActualHeight / 2 - Vector3D.DotProduct(offset, up) * pixelsPerUnit;
        // Subtracting 57 and 51 centres the 114 by 102 gizmo on the point. The clamp keeps it
        // inside the viewport, and Math.Max stops the clamp range going negative when the viewport
        // is smaller than the gizmo.
        moveGizmo.RenderTransform = new TranslateTransform(Math.Clamp(x - 57, 0, Math.Max(0, viewport.ActualWidth - 114)), Math.Clamp(y - 51, 0, Math.Max(0, viewport.ActualHeight - 102)));
        moveGizmo.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns the transform that DrawMesh and AcceptQueuedMove apply to one object range during a
    /// move.
    /// </summary>
    Transform3D MoveTransform(string id)
    {
        // While an opening preview is shown, each object uses its own precomputed transform from
        // moveTransforms, and an object without an entry is left in place.
        if (openingPreview != null && (moveActive || movePending))
            return moveTransforms.GetValueOrDefault(id, Transform3D.Identity);
        if (loadedMesh == null || !(moveActive || movePending) || !moveTargets.Contains(id))
            return Transform3D.Identity;
        // Otherwise each target object is shifted by the same delta, converted into mesh units.
        return new TranslateTransform3D(moveDelta / (1000 * loadedMesh.SourceExtent));
    }

    /// <summary>
    /// Builds a mesh-space transform that carries an object from its saved pose and size to its
    /// pose and size in openingPreview. It returns identity when either version of the object is
    /// missing.
    /// </summary>
    Transform3D OpeningPreviewTransform(string id)
    {
        if (loadedMesh == null || editableScene == null) return Transform3D.Identity;
        var saved = editableScene.Objects.FirstOrDefault(o => o.Id == id);
        var preview = openingPreview!.Objects.FirstOrDefault(o => o.Id == id);
        // A pose is a rotation about Z by Rotation[2] degrees, followed by translation to
        // Position.
        Transform3DGroup Pose(SceneObject o)
        {
            var q = new Transform3DGroup();
            q.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), o.Rotation[2])));
            q.Children.Add(new TranslateTransform3D(o.Position[0], o.Position[1], o.Position[2]));
            return q;
        }
        if (saved == null || preview == null) return Transform3D.Identity;
        // One mesh unit equals 1000 * SourceExtent scene units. SourceCenter is multiplied by 1000
        // the same way.
        double mm = 1000 * loadedMesh.SourceExtent;
        var source = loadedMesh.SourceCenter;
        var result = new Transform3DGroup();
        // The first two steps map mesh coordinates into scene coordinates. The last two steps undo
        // that mapping, so the chain starts and ends in mesh units.
        result.Children.Add(new ScaleTransform3D(mm, mm, mm));
        result.Children.Add(new TranslateTransform3D(source.X * 1000, source.Y * 1000, source.Z * 1000));
        // Undoing the saved pose puts the object at its own origin, so the size ratio scales it
        // about that point before the preview pose is applied.
        result.Children.Add((Transform3D)Pose(saved).Inverse!);
        result.Children.Add(new ScaleTransform3D(preview.Size[0] / saved.Size[0], preview.Size[1] / saved.Size[1], preview.Size[2] / saved.Size[2]));
        result.Children.Add(Pose(preview));
        result.Children.Add(new TranslateTransform3D(-source.X * 1000, -source.Y * 1000, -source.Z * 1000));
        result.Children.Add(new ScaleTransform3D(1 / mm, 1 / mm, 1 / mm));
        return result;
    }

    /// <summary>
    /// Clears the move state before RestoreCopy and DrawMesh run, so the redraw sees a zero delta
    /// and no per-object transforms.
    /// </summary>
    void CancelObjectMove()
    {
        if (!moveActive) return;
        boundaryResize = null; SetBoundaryControls(false);
        // Incrementing moveSession changes the current session number, so anything that compares
        // against the old number no longer matches.
        moveSession++; moveTransforms.Clear(); moveActive = false; openingPreview = null; moveDelta = new(0,0,0);
        moveControls.Visibility = Visibility.Collapsed; moveGizmo.Visibility = Visibility.Collapsed;
        RestoreCopy(); DrawMesh();
        status.Text = "Move / copy cancelled.";
    }

    /// <summary>
    /// Checks in order: a boundary resize commits through its own path, a move step still being
    /// calculated blocks the commit, a copy commits as a copy, and a delta shorter than 1e-8 counts
    /// as a cancel. All errors go to the status text.
    /// </summary>
    async Task CommitObjectMove()
    {
        if (!moveActive) return;
        if (boundaryResize != null) { await CommitKitchenBoundary(); return; }
        if (calculatingMove) { status.Text = "Finishing the current move step…"; return; }
        if (copyOriginalScene != null) { try { await CommitObjectCopy(); } catch (Exception ex) { status.Text = ex.Message; } return; }
        if (moveDelta.Length < 0.00000001) { CancelObjectMove(); return; }
        try
        {
            // If the pending wall save cannot be flushed, nothing is sent.
            if (!FlushWallSave()) return;
            // Sends the targets, the delta in scene units and the loaded run. The local preview is
            // only updated after this await succeeds.
            await ObjectMoveRequested!(moveTargets, [moveDelta.X, moveDelta.Y, moveDelta.Z], run);
            AcceptQueuedMove();
            status.Text = "Move applied in preview. Saving automatically in the background.";
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Returns true and marks the key handled when it drives a move, copy, resize, nudge, cancel or
    /// commit. Ctrl or Alt chords are not handled, nor are keys typed into text boxes, editable
    /// combo boxes or open drop-downs.
    /// </summary>
    bool HandleMoveKey(KeyEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            return false;
        if (Keyboard.FocusedElement is TextBoxBase or ComboBox { IsDropDownOpen: true } or ComboBox { IsEditable: true })
            return false;
        // During a boundary resize, C and M are swallowed so they cannot start a copy or a move.
        if (boundaryResize != null && e.Key is Key.C or Key.M)
        {
            e.Handled = true;
            return true;
        }
        if (e.Key == Key.C)
        {
            StartObjectCopy();
            e.Handled = true;
            return true;
        }
        // S opens a resize only when no move is active or pending. Otherwise it falls through and
        // is not handled.
        if (e.Key == Key.S && !moveActive && !movePending)
        {
            OpenOpeningResize();
            e.Handled = true;
            return true;
        }
        if (e.Key == Key.M)
        {
            StartObjectMove();
            e.Handled = true;
            return true;
        }
        if (!moveActive) return false;

        // Maps the six navigation keys to direction indices 0 to 5 for NudgeObject.
        int axis = e.Key switch { Key.Left => 0, Key.Right => 1, Key.Up => 2, Key.Down => 3, Key.PageUp => 4, Key.PageDown => 5, _ => -1 };
        if (axis >= 0) NudgeObject(axis);
        else if (e.Key == Key.Escape) CancelObjectMove();
        else if (e.Key == Key.Return) _ = CommitObjectMove();
        else return false;
        e.Handled = true;
        return true;
    }

    public Func<string[], double[], string, Task>? OpeningResizeRequested { get; set; }

    /// <summary>
    /// Picks one of three resize paths. A kitchen front starts the boundary editor unless exact is
    /// set. A selection where every object has a kitchen bay key opens the group resize dialog.
    /// Anything else opens the window or door offset dialog. All exceptions become status text,
    /// converted to project units.
    /// </summary>
    async void OpenOpeningResize(bool exact = false)
    {
        try
        {
            // An object counts as a kitchen front when LocalKitchenLibrary.IsFront accepts it and
            // it has a bay key or its assembly name and label contain kitchen, cabinet or pantry,
            // ignoring case.
            if (!exact && editableScene != null && selectedObjects.Any(id =>
                    editableScene.Objects.Any(o => o.Id == id &&
                        LocalKitchenLibrary.IsFront(o) &&
                        (o.KitchenBayKey.Length > 0 || Regex.IsMatch(o.AssemblyName + " " + o.Label, "kitchen|cabinet|pantry", RegexOptions.IgnoreCase)))))
            {
                StartKitchenBoundary(false);
                return;
            }
            if (editableScene != null && selectedObjects.Length > 0 &&
                selectedObjects.All(id => editableScene.Objects.Any(o => o.Id == id && o.KitchenBayKey.Length > 0)))
            {
                if (EditingMove || HasQueuedMovePreview || project.CurrentRun != run) throw new IOException("Finish current edits and reload the latest model first.");
                if (LocalKitchenRequested == null || !FlushWallSave()) throw new IOException("Reopen the saved preview to resize this group.");
                // MoveSnapshot is null only when editableScene is null, which was ruled out above,
                // so the dialog works on a copy.
                var snapshot = MoveSnapshot() ?? editableScene;
                // Single throws if the id is missing or appears more than once.
                var first = snapshot.Objects.Single(o => o.Id == selectedObjects[0]);
                if (selectedObjects.Any(id => snapshot.Objects.Single(o => o.Id == id).KitchenBayKey != first.KitchenBayKey))
                    throw new IOException("Select one drawer or basket group to resize.");
                var resizeDialog = new LocalKitchenResizeWindow(snapshot, first.Id, ProjectUnits.ForProject(project)) { Owner = DialogOwner };
                if (DialogLayout.Show(resizeDialog) == true && resizeDialog.Request is { } resizeRequest)
                {
                    // The run is checked again because the model may have changed while the modal
                    // dialog was open.
                    if (project.CurrentRun != run) throw new IOException("Model changed. Reopen resize.");
                    await LocalKitchenRequested(resizeRequest);
                    status.Text = "Group resize queued";
                }
                return;
            }
            if (editableScene == null || externalMesh || OpeningResizeRequested == null || moveActive || movePending)
                throw new IOException("Open the saved editable preview and select a complete window or door.");
            string[] ids = selectedObjects.ToArray();
            // The zero-offset result is discarded. The call runs first so that any exception it
            // raises for this selection is reported before the dialog opens.
            OpeningGeometry.Change(editableScene, ids, 0, 0, 0, 0);

            var dialog = new Window { Owner = DialogOwner, Title = "Resize window / door opening", Width = 450, Height = 370, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = "Edge offsets in " + ProjectUnitText.Label(ProjectUnits.ForProject(project)) + ". Width follows the frame's axis. Positive left/right moves that edge toward right; positive sill/top raises it. Frame thickness stays unchanged.",
                TextWrapping = TextWrapping.Wrap
            });
            var fields = new List<TextBox>();
            foreach (var label in new[] { "Left edge offset", "Right edge offset", "Sill / bottom offset", "Top edge offset" })
            {
                var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
                row.Children.Add(new TextBlock { Text = label, Width = 230 });
                var field = new TextBox { Text = "0", Width = 110 };
                fields.Add(field);
                row.Children.Add(field);
                panel.Children.Add(row);
            }
            var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
            panel.Children.Add(message);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            var apply = new Button { Content = "Apply opening size", Padding = new Thickness(10) };
            var cancel = new Button { Content = "Cancel", Margin = new Thickness(8, 0, 0, 0) };
            buttons.Children.Add(apply); buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            cancel.Click += (_, _) => dialog.Close();
            apply.Click += async (_, _) =>
            {
                try
                {
                    // Parses each field with the current culture and converts project units to
                    // millimetres. Text that cannot be parsed throws, and the error appears in the
                    // dialog.
                    var millimetres = fields.Select(f => double.Parse(f.Text, System.Globalization.CultureInfo.CurrentCulture) * OutputUnits.For(ProjectUnits.ForProject(project)).MillimetersPerUnit).ToArray();
                    if (millimetres.Any(v => !double.IsFinite(v))) throw new IOException("Enter finite numeric offsets.");
                    // All-zero offsets close the dialog without sending a request.
                    if (millimetres.All(v => v == 0)) { dialog.Close(); return; }
                    // The proposal is computed before the request, so an invalid change throws
                    // before anything is sent.
                    var proposal = OpeningGeometry.Change(editableScene, ids, millimetres[0], millimetres[1], millimetres[2], millimetres[3]);
                    // Apply stays disabled while the request is awaited, which blocks a second
                    // submission. The catch enables it again.
                    apply.IsEnabled = false;
                    await OpeningResizeRequested(ids, millimetres, run);
                    ShowDraftScene(proposal);
                    dialog.Close();
                    status.Text = "Resize applied in preview. Saving automatically in the background.";
                }
                catch (Exception ex) { message.Text = ProjectUnitText.Convert(ex.Message, ProjectUnits.ForProject(project)); apply.IsEnabled = true; }
            };
            dialog.Content = panel;
            DialogLayout.Show(dialog);
        }
        catch (Exception ex) { status.Text = ProjectUnitText.Convert(ex.Message, ProjectUnits.ForProject(project)); }
    }
    /// <summary>
    /// True while a move is open or a move step is still being calculated.
    /// </summary>
    public bool EditingMove => moveActive || calculatingMove;
    public Func<bool>? CanContinueKitchenQueue { get; set; }
    /// <summary>
    /// Also false when no CanContinueKitchenQueue callback is set.
    /// </summary>
    bool CanContinueKitchenDraft => continuousKitchenDraft && HasQueuedMovePreview && (CanContinueKitchenQueue?.Invoke() ?? false);
    public void StopKitchenDraft()
    {
        continuousKitchenDraft = false;
        if (!closed) status.Text = "This edit was not saved. See the project chat for the error or Resume local edit. Finish or cancel the current adjustment to reload the saved preview.";
    }
    // True once the user confirms one adjustment.
    public bool HasQueuedMovePreview { get; private set; }
    public Scene? MoveSnapshot() => editableScene == null ? null : OpeningGeometry.Copy(editableScene);
    /// <summary>
    /// Accepts the committed move locally. It builds the new scene, writes the current move
    /// transforms into a new copy of the mesh positions, and then clears the move state. The order
    /// matters, because MoveTransform reads moveActive, movePending, openingPreview and
    /// moveTransforms.
    /// </summary>
    void AcceptQueuedMove()
    {
        if (editableScene == null || loadedMesh == null) return;
        continuousKitchenDraft = false;
        // With an opening preview, that scene already holds the new poses. Otherwise a copy is
        // made and the targets are offset by moveDelta.
        Scene draft = openingPreview ?? OpeningGeometry.Copy(editableScene);
        if (openingPreview == null)
            foreach (var moved in draft.Objects.Where(o => moveTargets.Contains(o.Id)))
            {
                moved.Position[0] += moveDelta.X;
                moved.Position[1] += moveDelta.Y;
                moved.Position[2] += moveDelta.Z;
            }
        // Works on a new collection, so the previous geometry is not changed in place.
        var positions = new Point3DCollection(loadedMesh.Geometry.Positions);
        foreach (var movedRange in objectRanges)
        {
            var transform = MoveTransform(movedRange.Id);
            // Transform3D.Identity is a shared instance, so the reference check skips ranges the
            // move did not touch. The loop bound also stops at the end of the collection.
            if (!ReferenceEquals(transform, Transform3D.Identity))
                for (int i = movedRange.Start * 3; i < (movedRange.Start + movedRange.Count) * 3 && i < positions.Count; i++)
                    positions[i] = transform.Transform(positions[i]);
        }
        var geometry = new MeshGeometry3D { Positions = positions };
        geometry.Freeze();
        // Edges are dropped because they were built from the old positions.
        loadedMesh = loadedMesh with { Geometry = geometry, Edges = null };
        editableScene = draft;
        editGeometry.Clear();
        moveTransforms.Clear();
        openingPreview = null;
        // Resetting movePending and moveActive makes MoveTransform return identity from here on,
        // so DrawMesh does not apply the delta again to the positions that already include it.
        moveDelta = new(0,0,0); moveActive = false; movePending = false; moveSession++; HasQueuedMovePreview = true;
        moveControls.Visibility = Visibility.Collapsed; moveGizmo.Visibility = Visibility.Collapsed;
        DrawMesh();
    }
    public Func<string[], string, Task>? PlanMoveRequested { get; set; }

    /// <summary>
    /// Sends the selection and loaded run to PlanMoveRequested, after the same wall-save flush used
    /// by moves. Errors go to the status text.
    /// </summary>
    async Task OpenMovePlan()
    {
        try
        {
            if (externalMesh || editableScene == null) throw new IOException("Open the saved Blender preview before moving models.");
            if (PlanMoveRequested == null || !FlushWallSave()) return;
            await PlanMoveRequested(selectedObjects.ToArray(), run);
            status.Text = "Preview ready. Confirmed plan moves run in the background.";
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Does nothing after the window has closed. Otherwise it shows the error in the status text
    /// and in a message box.
    /// </summary>
    void RenderProblem(Exception ex)
    {
        if (closed) return;
        status.Text = ex.Message;
        ThemedMessageBox.Show(DialogOwner, ex.Message, "Render could not start");
    }

    public Func<string, Task>? RenderCurrentViewRequested { get; set; }
    public Func<string, RenderImage, Task>? RenderRealisticPreviewRequested { get; set; }

    /// <summary>
    /// The preparingCurrentRender flag blocks a second request while one is being prepared. The
    /// preconditions throw into RenderProblem before anything is started.
    /// </summary>
    void OpenCurrentViewRender()
    {
        if (preparingCurrentRender)
        {
            status.Text = "Render is being prepared. Please wait…";
            return;
        }
        try
        {
            if (loadedMesh == null || externalMesh) throw new IOException("Open the saved model preview before rendering.");
            if (EditingMove || HasQueuedMovePreview)
                throw new IOException("Apply your current edit and wait for model updates before rendering this view.");
            if (project.CurrentRun != run) throw new IOException("Reload the latest saved preview before rendering.");
            if (RenderCurrentViewRequested == null) throw new IOException("Open the preview from your project to render.");
            // Fire-and-forget is acceptable here because SendCurrentView catches and reports its
            // own exceptions.
            _ = SendCurrentView();
        }
        catch (Exception ex) { RenderProblem(ex); }
    }

    async Task SendCurrentView()
    {
        // The flag and button state are set before the first await and restored in finally, so
        // they are reset on success, cancel and error.
        preparingCurrentRender = true;
        if (currentRenderButton != null)
        {
            currentRenderButton.IsEnabled = false;
            currentRenderButton.Content = "Preparing…";
        }
        status.Text = "Preparing render…";
        try
        {
            // If the flush fails, the status text it leaves becomes the reported error.
            if (!FlushWallSave()) throw new IOException(status.Text);

            var scene = PreviewCameras.ReadScene(project, run);
            // A render needs a visible saved camera with the active id. Otherwise the user is
            // asked whether to save the current angle as a new one.
            var selected = PreviewCameras.Visible(project, scene).FirstOrDefault(c => c.Id == activeCameraId);
            if (selected == null)
            {
                if (ThemedMessageBox.Show(DialogOwner, "This view has no saved camera. Save the current angle as a new render camera and continue?", "Save render camera", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    status.Text = "Render cancelled. Choose a saved camera or save the current view.";
                    return;
                }
                // The camera name gets a timestamp, so repeated saves get distinct names.
                if (!AddCamera("Render view " + DateTime.Now.ToString("dd MMM HH:mm:ss"))) throw new IOException(status.Text);
            }

            // The scene is read again so a camera that AddCamera just saved is included.
            // RequireFixedCamera is used here for its check.
            PreviewCameras.RequireFixedCamera(project, PreviewCameras.ReadScene(project, run), activeCameraId);
            await RenderCurrentViewRequested!(run);
        }
        catch (OperationCanceledException)
        {
            if (!closed) status.Text = "Current-view render cancelled.";
        }
        catch (Exception ex) { RenderProblem(ex); }
        finally
        {
            preparingCurrentRender = false;
            if (currentRenderButton != null)
            {
                currentRenderButton.IsEnabled = true;
                currentRenderButton.Content = "Render";
            }
        }
    }

    /// <summary>
    /// Renders the image for the active saved camera and returns it with the camera id. It requires
    /// a saved mesh with native lighting available for this run.
    /// </summary>
    public async Task<(string CameraId, RenderImage Image)> PrepareCurrentRender(string name)
    {
        if (loadedMesh == null || externalMesh || !NativeLightPreview.Available(project, run))
            throw new IOException("A saved Blender model with materials and lighting is required. Update the model, then render this view again.");
        var capture = PreviewCameras.RequireFixedCamera(project, PreviewCameras.ReadScene(project, run), activeCameraId);
        PreviewCache.Check(project);
        // The run is captured before the await so that a reload during rendering can be detected
        // afterwards.
        var renderRun = run;
        string cameraId = capture.Id;
        status.Text = "Rendering saved camera: " + capture.Name + ". Use S to save a changed angle before rendering.";
        // BackgroundCameraRenders is called before the render starts, with the project, so this
        // view comes ahead of background camera renders.
        BackgroundCameraRenders.YieldToCurrentView(project);
        var image = await ChatColourPreview.SavedCameraImage(project, cameraId, litWork.Token);
        litWork.Token.ThrowIfCancellationRequested();
        // The image is discarded if the model, the loaded run or the edit state changed during the
        // await, because it would no longer match the preview.
        if (project.CurrentRun != renderRun || run != renderRun || EditingMove || HasQueuedMovePreview)
            throw new IOException("Model or preview edits changed while rendering. Wait for model updates and render again.");
        status.Text = "Rendered image ready. Opening ChatGPT Render…";
        RenderObjectVisibility.Warm(project, image);
        return (cameraId, image);
    }
}
