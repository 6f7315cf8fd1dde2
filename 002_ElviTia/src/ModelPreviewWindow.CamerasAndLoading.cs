/*
 * Drives the 3D preview camera and model loading for the preview window. Camera state lives in the
 * target, distance, yaw and pitch fields, which UpdateCamera turns into a Z-up orbit pose. Chosen
 * cameras, wall faces and preset views write those fields before calling it. Wall-camera edits are
 * saved after a pause through a pending closure and a timer. Nearly every action first calls
 * FlushWallSave and stops if that save fails, so a queued wall view is never lost behind a camera
 * switch, reload, undo or transform.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ElviTia.Commercial;

namespace ElviTia;

public sealed partial class ModelPreviewWindow : WorkspaceDocumentWindow
{
    /// <summary>
    /// Switches from a saved or corrected view to free orbiting. When vertical correction is on, it
    /// is taken off here, and navigationCorrectionSuspended keeps a record of it so that poses
    /// saved later still report VerticalCorrection. The correction is removed from a snapshot of
    /// the current pose. Target, distance, yaw and pitch are then rebuilt from the uncorrected
    /// target, so the camera stays where it is and the lens shift can be reset to zero.
    /// </summary>
    void BeginFreeCameraMovement()
    {
        freeCameraNavigation = true;
        cameraPanel.ReloadViewOnClick = true;
        if (!verticalCorrection) return;
        navigationCorrectionSuspended = true;
        verticalCorrection = false;
        var snapshot = new PreviewCameraPose(camera.Position, target, camera.FieldOfView, 0, 4.0/3.0)
        { VerticalShift = CameraLens.Shift(camera) };
        var corrected = CameraVerticalCorrection.Remove(snapshot);
        target = corrected.Target;
        var direction = camera.Position - target;
        distance = direction.Length;
        yaw = Math.Atan2(direction.Y, direction.X);
        // The distance floor keeps the division finite when the camera sits on the target, and the
        // clamp keeps Asin inside its domain despite rounding.
        pitch = Math.Asin(Math.Clamp(direction.Z / Math.Max(distance, .000000001), -1, 1));
        CameraLens.Set(camera, 0);
        viewControls.SyncCorrection(false);
    }

    /// <summary>
    /// Only wall cameras, whose ids start with "wall:", auto-save, and only on the project mesh
    /// outside free navigation. The pose, id and mesh are captured now, so later camera moves do
    /// not change what gets written.
    /// </summary>
    void QueueWallSave()
    {
        if (freeCameraNavigation || loadedMesh is null || externalMesh ||
            activeCameraId?.StartsWith("wall:") != true) return;
        var id = activeCameraId; var mesh = loadedMesh;
        var pose = new PreviewCameraPose(camera.Position, target, camera.FieldOfView, nearClip, frameAspect)
        {
            VerticalCorrection = verticalCorrection || navigationCorrectionSuspended,
            VerticalShift = CameraLens.Shift(camera), HiddenIds = PreviewCameras.Hidden(project, activeCameraId)
        };
        var units = PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler, outputUnits);
        pendingWallSave = () => PreviewCameras.SaveView(project, id!, pose, mesh!, units);
        // Stop then Start restarts the interval, so repeated moves push the save back until
        // movement pauses.
        wallSaveTimer.Stop(); wallSaveTimer.Start();
        status.Text = "Saving wall view…";
    }

    /// <summary>
    /// Runs any queued wall save at once. On failure pendingWallSave is kept, so a later flush
    /// retries it, and false tells callers to abandon their action.
    /// </summary>
    bool FlushWallSave()
    {
        wallSaveTimer.Stop();
        if (pendingWallSave is null) return true;
        try { pendingWallSave(); pendingWallSave = null; status.Text = "Wall view saved automatically."; return true; }
        catch (Exception exception) { status.Text = "Wall view could not be saved: " + exception.Message; return false; }
    }

    /// <summary>
    /// Records the current view as a new named camera, copying the hidden-object list of the camera
    /// that was active. It returns false with the message in the status bar when the save flush
    /// fails, an external or missing mesh is shown, or the preview is for an older run.
    /// </summary>
    bool AddCamera(string name)
    {
        try
        {
            if (!FlushWallSave()) return false;
            if (loadedMesh is null || externalMesh) throw new IOException("Load the saved project preview before adding a camera.");
            if (project.CurrentRun != run) throw new IOException("Open the latest model preview before adding a camera.");
            var units = PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler, outputUnits);
            activeCameraId = PreviewCameras.Add(project, name, new PreviewCameraPose(camera.Position, target, camera.FieldOfView, nearClip, frameAspect)
            {
                VerticalCorrection = verticalCorrection || navigationCorrectionSuspended,
                VerticalShift = CameraLens.Shift(camera), HiddenIds = PreviewCameras.Hidden(project, activeCameraId)
            }, loadedMesh, units);
            ratioChoice.IsEnabled = true;
            cameraPanel.Reload(); cameraPanel.Select(activeCameraId);
            status.Text = "Camera added: " + name.Trim() + ". Current angle, field of view and clipping saved.";
            return true;
        }
        catch (Exception ex) { status.Text = ex.Message; return false; }
    }

    /// <summary>
    /// Renders a lit image of the current view and opens it in a realistic-preview window.
    /// renderingLit blocks a second render while one is running.
    /// </summary>
    async Task ShowLitPreview()
    {
        if (renderingLit || loadedMesh is null) return;
        renderingLit = true;
        try
        {
            if (externalMesh || !NativeLightPreview.Available(project, run)) throw new IOException("Native lighting becomes available after the next Blender modeling revision. This model still uses the shaded preview.");
            PreviewCache.Check(project); status.Text = "Rendering Blender lights and materials…";
            if (EditingMove || HasQueuedMovePreview || project.CurrentRun != run)
                throw new IOException("Finish model edits before opening a realistic preview.");
            // Run, mesh, units and pose are captured before the await, so the result and the later
            // render callback refer to the model as it was when the render began.
            string previewRun = run;
            PreviewMesh previewMesh = loadedMesh;
            double previewUnits = PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler, outputUnits);
            var pose = new PreviewCameraPose(camera.Position, target, camera.FieldOfView, nearClip, frameAspect)
            {
                VerticalCorrection = verticalCorrection || navigationCorrectionSuspended,
                VerticalShift = CameraLens.Shift(camera), HiddenIds = PreviewCameras.Hidden(project, activeCameraId)
            };
            litTiming.Begin("Blender lights and materials", 1);
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var images = await NativeLightPreview.Render(project, run, loadedMesh, PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler, outputUnits),
                [("Lit camera preview", pose)], litWork.Token);
            // The window may close or the run may change during the render, and results for
            // another run are rejected rather than shown.
            if (closed) return;
            if (project.CurrentRun != previewRun || run != previewRun)
                throw new IOException("Model changed while rendering. Open a fresh preview.");
            litTiming.Finish(true, timer.Elapsed.TotalSeconds >= 2);
            var image = images[0];
            // Shared by every invocation of the callback below. The "Realistic preview" camera is
            // therefore added on the first render request only and reused after that.
            string? savedPreviewCamera = null;
            // The render callback is passed only when a RenderRealisticPreviewRequested handler
            // exists. It repeats the run and edit checks because it can fire long after this
            // method returns.
            var window = new RealisticPreviewWindow(DialogOwner, image.Path,
                RenderRealisticPreviewRequested is null ? null : async () =>
                {
                    if (closed || project.CurrentRun != previewRun || run != previewRun || EditingMove || HasQueuedMovePreview)
                        throw new IOException("Model changed. Open a fresh realistic preview before rendering.");
                    if (!FlushWallSave()) throw new IOException("Save the current view before rendering.");
                    if (savedPreviewCamera is null)
                        savedPreviewCamera = PreviewCameras.Add(project, "Realistic preview", pose, previewMesh, previewUnits);
                    await RenderRealisticPreviewRequested(previewRun,
                        new RenderImage(image.Path, "Model view", "Realistic preview", ""));
                });
            window.Show();
            status.Text = "Realistic preview saved: " + image.Path;
        }
        catch (Exception exception) { if (!closed) status.Text = exception.Message; }
        finally
        {
            litTiming.Finish(false); renderingLit = false;
        }
    }

    /// <summary>
    /// Applies a camera-panel action. Save stores the current view into the chosen camera, and that
    /// camera must already be active. View, or choosing a camera that is not active, resolves its
    /// stored pose and loads it into the orbit fields. Render or reselecting the active camera
    /// keeps the current, possibly adjusted, view.
    /// </summary>
    void ShowCamera(Scene scene, PreviewCameraEntry entry, PreviewCameraAction action)
    {
        try
        {
            if (!FlushWallSave()) return;
            if (loadedMesh is null) throw new IOException("Wait for the saved preview to finish loading.");
            if (project.CurrentRun != run) throw new IOException("Open the latest model preview before choosing a camera.");
            // Read before SetFrame can change frameAspect, so the pose resolves for the frame the
            // user was looking at.
            var aspect = frameAspect;
            var units = PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler, outputUnits);
            if (action == PreviewCameraAction.Save)
            {
                if (activeCameraId != entry.Id) throw new IOException("Choose this camera first, adjust the view, then Save View.");
                // This save passes no HiddenIds, unlike the other pose snapshots in this class.
                PreviewCameras.SaveView(project, entry.Id, new PreviewCameraPose(camera.Position, target, camera.FieldOfView, nearClip, frameAspect)
                {
                    VerticalCorrection = verticalCorrection || navigationCorrectionSuspended,
                    VerticalShift = CameraLens.Shift(camera)
                }, loadedMesh, units);
                status.Text = "View saved for " + entry.Name + ". Its position, field of view and clipping will be restored next time.";
                return;
            }
            if (action == PreviewCameraAction.View || activeCameraId != entry.Id)
            {
                var pose = PreviewCameras.Resolve(project, scene, entry, loadedMesh, units, aspect);
                freeCameraNavigation = false;
                navigationCorrectionSuspended = false;
                cameraPanel.ReloadViewOnClick = false;
                verticalCorrection = pose.VerticalCorrection;
                CameraLens.Set(camera, pose.VerticalShift);
                SetFrame(pose.Aspect);
                target = pose.Target;
                var direction = pose.Position - target;
                distance = direction.Length;
                yaw = Math.Atan2(direction.Y, direction.X);
                // The clamp stops just short of straight up or down. There the look direction
                // would be parallel to the fixed (0,0,1) up vector and the orientation would be
                // undefined. For example, a direction of (0,0,5) gives Asin(1) = π/2, which is
                // clamped to π/2 − 0.00001.
                pitch = Math.Clamp(Math.Asin(direction.Z / distance), -Math.PI / 2 + .00001, Math.PI / 2 - .00001);
                camera.FieldOfView = pose.Fov; nearClip = pose.NearClip;
                UpdateCamera();
            }
            BackgroundCameraRenders.Prioritize(project, entry.Id);
            activeCameraId = entry.Id;
            DrawMesh(); ratioChoice.IsEnabled = !externalMesh; cameraPanel.Select(entry.Id);
            status.Text = entry.Name + " · preview camera";
            if (action == PreviewCameraAction.Render) OpenCurrentViewRender();
        }
        catch (Exception exception) { status.Text = exception.Message; }
    }

    /// <summary>
    /// Points the camera at a wall face as the pseudo-camera "wall:"+id, which is the prefix
    /// QueueWallSave recognises for auto-saving. The face is remembered even when no mesh is loaded
    /// yet, so OpenObjectTransform can still use it.
    /// </summary>
    void FocusWall(Scene scene, WallFace face)
    {
        selectedWallFace = face;
        if (loadedMesh is null)
        { status.Text = "Wait for the saved preview to finish loading, then double-click the wall face."; return; }
        try
        {
            var units = PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler, outputUnits);
            if (!FlushWallSave()) return;
            var entry = new PreviewCameraEntry("wall:" + face.Id, face.Name, face, null);
            var pose = PreviewCameras.Resolve(project, scene, entry, loadedMesh, units,
                Math.Max(1, viewport.ActualWidth) / Math.Max(1, viewport.ActualHeight));
            freeCameraNavigation = false;
            navigationCorrectionSuspended = false;
            cameraPanel.ReloadViewOnClick = false;
            verticalCorrection = pose.VerticalCorrection;
            CameraLens.Set(camera, pose.VerticalShift);
            SetFrame(pose.Aspect);
            target = pose.Target;
            var direction = pose.Position - target;
            distance = direction.Length;
            yaw = Math.Atan2(direction.Y, direction.X);
            // Clamped to ±1.56 rad, just inside ±π/2, to keep the view direction off the vertical
            // up vector.
            pitch = Math.Clamp(Math.Asin(direction.Z / distance), -1.56, 1.56);
            nearClip = pose.NearClip; camera.FieldOfView = pose.Fov;
            activeCameraId = entry.Id;
            UpdateCamera(); cameraPanel.Select(null); wallPanel.SelectFace(face.Id);
            // During a move edit the current selection is kept. Otherwise the face's objects
            // become the selection.
            if (!EditingMove)
            {
                selectedObjects = face.ObjectIds.ToArray(); openGroup = [];
                DrawMesh();
            }
            status.Text = face.Id + " — " + face.Name + " · position, FOV and clipping auto-save when you stop moving";
        }
        catch (Exception exception) { status.Text = "Could not focus this wall: " + exception.Message; }
    }

    /// <summary>
    /// Jumps to a preset orbit angle, leaving target and distance as they are. Lens shift and near
    /// clip return to defaults, and no camera stays active, so the view is no longer tied to any
    /// saved camera.
    /// </summary>
    void View(double y,double p) 
    {
        CameraLens.Set(camera, 0);
        if (!FlushWallSave()) return;
        nearClip=0;
        activeCameraId=null;
        cameraPanel.Select(null);
        yaw=y;
        pitch=p;
        UpdateCamera();
    }

    /// <summary>
    /// Central step that turns target, distance, yaw and pitch into the WPF camera and refreshes
    /// everything that depends on it. The offset from the target is (cos yaw·cos pitch, sin yaw·cos
    /// pitch, sin pitch)·distance, with Z up. This is the inverse of the Atan2 and Asin used
    /// elsewhere in this class.
    /// </summary>
    void UpdateCamera()
    {
        // With correction on, the wanted eye position is kept. The correction may move the target
        // and add lens shift, so distance and pitch are recomputed toward the new target and yaw
        // is left as it is.
        if (verticalCorrection)
        {
            var desired = target + new Vector3D(Math.Cos(yaw) * Math.Cos(pitch), Math.Sin(yaw) * Math.Cos(pitch), Math.Sin(pitch)) * distance;
            var corrected = CameraVerticalCorrection.Apply(new PreviewCameraPose(desired, target, camera.FieldOfView, 0, 4.0 / 3.0)
            { VerticalShift = CameraLens.Shift(camera) });
            target = corrected.Target;
            var direction = desired - target;
            distance = direction.Length;
            pitch = Math.Asin(Math.Clamp(direction.Z / Math.Max(distance, 1e-9), -1.0, 1.0));
            CameraLens.Set(camera, corrected.VerticalShift);
        }
        viewControls.SyncCorrection(verticalCorrection);
        ratioChoice.IsEnabled = activeCameraId is not null && !externalMesh;
        var relative=new Vector3D(Math.Cos(yaw)*Math.Cos(pitch),Math.Sin(yaw)*Math.Cos(pitch),Math.Sin(pitch)) * distance;
        camera.Position=target+relative; camera.LookDirection=-relative; camera.UpDirection=new(0,0,1);
        keyLight.Direction = PreviewStyle.KeyDirection(camera.LookDirection);
        // A nearClip of 0 means automatic and uses 0.001. The far plane is at least 1000 and
        // always at least 100 beyond the near plane.
        camera.NearPlaneDistance = nearClip > 0 ? nearClip : .001;
        camera.FarPlaneDistance = Math.Max(1000, camera.NearPlaneDistance + 100);
        double apparentDistance=1;string unitLabel="view units";
        if(loadedMesh is not null && !externalMesh)
        {
            var current=outputUnits;
            // The model's extent expressed in output units. For example, an extent of 2 at 1000 mm
            // per mesh unit with centimetre output (10 mm per unit) gives 200 cm.
            apparentDistance=loadedMesh.SourceExtent*PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler,current)/current.MillimetersPerUnit;
            // Any unit name not listed is labelled with the inch mark.
            unitLabel=current.Name switch {"Millimeters"=>"mm","Centimeters"=>"cm","Meters"=>"m","Feet"=>"′",_=>"″"};
        }
        viewControls.Sync(camera.FieldOfView, nearClip, distance, apparentDistance, unitLabel);
        viewControls.SyncShift(CameraLens.Shift(camera));
        viewport.Camera=CameraLens.Projection(camera,frameAspect);
        measurement?.Draw();
        DrawElectrical();
        // When the active camera changes, the selection and open group are cleared and the mesh is
        // redrawn, so per-camera visibility takes effect.
        if (visibilityCamera != activeCameraId)
        {
            visibilityCamera = activeCameraId;
            selectedObjects = [];
            openGroup = [];
            DrawMesh();
        }
    }

    /// <summary>
    /// Loads the saved project preview, then restores the last saved camera or wall view, then a
    /// requested wall face. If the preview belongs to an older run, it refreshes instead of
    /// loading.
    /// </summary>
    async Task LoadSaved()
    {
        try
        {
            if (!FlushWallSave()) return;
            if (project.CurrentRun != run)
            {
                await RefreshSavedPreview();
                return;
            }
            string source=project.CurrentModeler=="Blender" && !project.ImportedMax && !project.LiveMax
                ? "Native geometry (preview detail)" : PreviewCache.Check(project);
            externalMesh=false; sidebar.Visibility=Visibility.Visible; cameraPanel.Reload();
            await LoadEditableSaved(source);
            if (!closed && loadedMesh is not null && sidebar.Visibility == Visibility.Visible &&
                File.Exists(project.Resolve(run+"/scene.json")))
            {
                string lastId = PreviewCameras.LastSaved(project);
                // A matching visible camera wins. Only when none matches is a "wall:" id looked up
                // among visible wall faces, and finding it also switches the sidebar to index 1.
                if (lastId.Length > 0)
                {
                    var currentScene = PreviewCameras.ReadScene(project, run);
                    var saved = PreviewCameras.Visible(project, currentScene).FirstOrDefault(item =>
                        PreviewCameras.IsLastSaved(lastId, item));
                    if (saved is not null) ShowCamera(currentScene, saved, PreviewCameraAction.View);
                    else if (lastId.StartsWith("wall:"))
                    {
                        var wall = WallNameVisibility.Visible(project, currentScene)
                            .FirstOrDefault(face => "wall:" + face.Id == lastId);
                        if (wall is not null) { FocusWall(currentScene, wall); sidebar.SelectedIndex = 1; }
                    }
                }
            }
            if (!closed && loadedMesh is not null && requestedFace is not null)
            {
                var wallScene = PreviewCameras.ReadScene(project, run);
                // Single throws unless exactly one face has the requested id. The catch below then
                // clears the loaded mesh and shows the message.
                var face = WallFaces.All(wallScene).Single(item => item.Id == requestedFace);
                FocusWall(wallScene, face);
                sidebar.SelectedIndex = 1;
                requestedFace = null;
            }
            RestoreQueuedView();
        }
        catch (Exception exception)
        {
            // Any failure leaves no mesh. The first three world children are kept and only the
            // drawn geometry after them is removed.
            loading?.Cancel(); loadedMesh=null; measurement.SetMesh(null,null,null);
            while(world.Children.Count>3) world.Children.RemoveAt(3); status.Text=exception.Message;
        }
    }

    /// <summary>
    /// Opens a user-chosen STL as an external mesh. The sidebar is hidden and no project units or
    /// dimensions are attached. The load runs without being awaited, and its own handlers report
    /// errors.
    /// </summary>
    void LoadExternal()
    {
        if (!FlushWallSave()) return;
        var dialog=new Microsoft.Win32.OpenFileDialog
        {
            Title="Open a geometry preview exported from your modeling software",
            Filter="Binary STL preview|*.stl"
        };
        if (dialog.ShowDialog(DialogOwner) == true)
        {
            externalMesh = true; sidebar.Visibility = Visibility.Collapsed;
            _=Load(dialog.FileName,"External STL · not verified against the project model");
        }
    }

    /// <summary>
    /// Redraws the geometry after the first three world children. Editable geometry is tried first,
    /// and the plain shaded mesh is drawn only when DrawEditableGeometry returns false.
    /// </summary>
    void DrawMesh()
    {
        while(world.Children.Count>3) world.Children.RemoveAt(3);
        if(loadedMesh is null) return;
        if(!DrawEditableGeometry()) PreviewStyle.AddGeometry(world,loadedMesh,materialColors,showEdges);
    }

    /// <summary>
    /// Each call cancels the load before it and owns a fresh token. Results from an outdated load
    /// are dropped after the background read.
    /// </summary>
    async Task Load(string path,string description)
    {
        loading?.Cancel();
        var request=new CancellationTokenSource(); loading=request;
        // State is cleared before reading, so nothing refers to the old mesh while the new one
        // loads.
        loadedMesh=null; measurement.SetMesh(null,null,null); activeCameraId=null;
        cameraPanel.Select(null); status.Text="Loading geometry…";
        while(world.Children.Count>3) world.Children.RemoveAt(3);
        try
        {
            var mesh=await Task.Run(()=>PreviewMeshReader.Read(path, request.Token), request.Token);
            if(closed || request.IsCancellationRequested) return;
            // External meshes get no unit scale or dimensions file, so measurements have no
            // project units for them.
            loadedMesh=mesh; measurement.SetMesh(mesh,
                externalMesh ? null : PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler,outputUnits),
                externalMesh ? null : project.Resolve(run+"/preview.stl.dimensions.json"));
            DrawMesh();
            // Every new mesh starts from the same default view: looking at the origin from
            // distance 2.6 with a 50° field of view and no shift or near clip.
            target=new Point3D();distance=2.6;nearClip=0;CameraLens.Set(camera,0);
            camera.FieldOfView=50;UpdateCamera();
            status.Text=$"{description} · {mesh.Triangles:N0} triangles · {(mesh.Colors.Count>0?"exported base colours":"shaded geometry · this STL has no colours")}/offline";
        }
        catch (OperationCanceledException) { }
        catch(Exception ex) { if(!closed && !request.IsCancellationRequested) status.Text=ex.Message; }
        finally { if(ReferenceEquals(loading,request)) loading=null; request.Dispose(); }
    }

    public Action? RedoModelRequested { get; set; }
    /// <summary>
    /// Redo is refused during a move edit and sent to the handler only after a successful wall-save
    /// flush.
    /// </summary>
    void RequestModelRedo()
    {
        if (EditingMove || HasQueuedMovePreview)
        { status.Text = "Finish or cancel the current move before Redo."; return; }
        if (FlushWallSave()) RedoModelRequested?.Invoke();
    }

    public Action? UndoModelRequested { get; set; }
    /// <summary>
    /// Undo follows the same rules as redo: it is refused during a move edit and goes ahead only
    /// once the wall-save flush succeeds.
    /// </summary>
    void RequestModelUndo()
    {
        if (EditingMove || HasQueuedMovePreview)
        { status.Text = "Finish or cancel the current move before undoing a saved correction."; return; }
        if (FlushWallSave()) UndoModelRequested?.Invoke();
    }

    public Func<ObjectTransformRequest, Task>? ObjectTransformRequested { get; set; }
    /// <summary>
    /// Builds a small modal dialog for mirror, scale or rotate on the selection, then hands the
    /// request to ObjectTransformRequested. The flags only choose the title, the default mode and
    /// whether the rotation field is shown.
    /// </summary>
    async Task OpenObjectTransform(bool mirrorInitially = false, bool rotateInitially = false)
    {
        try
        {
            if (ObjectTransformRequested is null || editableScene is null)
                throw new IOException("Open an editable saved model first.");
            if (selectedObjects.Length == 0) throw new IOException("Select an object or group first.");
            if (EditingMove || HasQueuedMovePreview)
                throw new IOException("Apply the current move before mirroring/scaling.");
            if (!FlushWallSave()) return;
            if (project.CurrentModeler != "Blender") throw new IOException("Mirror / Scale currently requires a Blender model.");
            // With a wall face selected, the selection is replaced by every object whose finish is
            // tied to that face. The face must already carry a texture finish.
            if (selectedWallFace is not null)
            {
                var wallObjects = editableScene.Objects
                    .Where(object_ => object_.FinishFaceKey == selectedWallFace.NameKey)
                    .Select(object_ => object_.Id).ToArray();
                if (wallObjects.Length == 0)
                    throw new IOException("Apply a texture to this wall face first, then mirror/scale that face finish.");
                selectedObjects = wallObjects;
            }
            string[] ids = [.. selectedObjects];
            var objects = editableScene.Objects.Where(object_ => ids.Contains(object_.Id)).ToArray();
            // The selected object with the largest Size[0]·Size[1] footprint sets the label and
            // the axis. First throws when no selected id is in the scene, and that message goes to
            // the status bar.
            var seed = objects.OrderByDescending(object_ => object_.Size[0] * object_.Size[1]).First();
            var dialog = new Window { Owner = DialogOwner, Title = rotateInitially ? "Rotate" : mirrorInitially ? "Mirror" : "Scale", Width = 430,
                WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new StackPanel { Margin = new Thickness(18) }; dialog.Content = panel;
            panel.Children.Add(new TextBlock { Text = seed.DisplayLabel, TextWrapping = TextWrapping.Wrap });
            // Defaults to whole-object mode when rotating or when no selected object has a
            // texture, and to image mode otherwise.
            var mode = new ComboBox
            {
                ItemsSource = new[] { "Image / Texture only", "Whole object / selected group" },
                SelectedIndex = rotateInitially || !objects.Any(object_ => object_.TextureId.Length > 0) ? 1 : 0,
                Margin = new Thickness(0, 10, 0, 8)
            };
            panel.Children.Add(mode);
            var rotation = new TextBox { Text = "90" };
            if (rotateInitially)
            {
                panel.Children.Add(new TextBlock { Text = "Rotation around vertical axis (degrees)" });
                panel.Children.Add(rotation);
            }
            var mirror = new CheckBox { Content = "Mirror horizontally (left ↔ right)",
                IsChecked = mirrorInitially, Margin = new Thickness(0, 8, 0, 8) };
            panel.Children.Add(mirror);
            panel.Children.Add(new TextBlock { Text = "Scale (%) — 100 unchanged, 50 half, 200 double" });
            var scale = new TextBox { Text = "100" }; panel.Children.Add(scale);
            panel.Children.Add(new TextBlock { Text = "Image mode keeps the wall and frame unchanged. Object mode scales the selected group about its centre. Mirror again to reverse the flip.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 8) });
            var error = new TextBlock { TextWrapping = TextWrapping.Wrap }; panel.Children.Add(error);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            var apply = new Button { Content = "Apply", MinHeight = 36 }; buttons.Children.Add(apply);
            buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true });
            panel.Children.Add(buttons);
            ObjectTransformRequest? request = null;
            apply.Click += (_, _) =>
            {
                try
                {
                    // Values are parsed with double.Parse, and a bad entry shows its message in
                    // the dialog, which then stays open. Scale is a percentage, so 50 becomes 0.5.
                    // AxisDegrees adds 90 when the seed is deeper than wide: a Z rotation of 30
                    // with size [0.5, 2] gives 120.
                    request = new ObjectTransformRequest
                    {
                        Ids = ids, RotateDegrees = rotateInitially ? double.Parse(rotation.Text) : 0,
                        TextureOnly = mode.SelectedIndex == 0, Mirror = mirror.IsChecked == true,
                        Scale = double.Parse(scale.Text) / 100,
                        AxisDegrees = seed.Rotation[2] + (seed.Size[1] > seed.Size[0] ? 90 : 0)
                    };
                    // Builds the edit against the scene so any error appears in the dialog before
                    // it closes. The built edit is not used here.
                    ObjectTransformEdit.Create(editableScene, request);
                    dialog.DialogResult = true;
                }
                catch (Exception exception) { error.Text = exception.Message; }
            };
            // Only a dialog closed through Apply with a built request continues.
            if (DialogLayout.Show(dialog) != true || request is null) return;
            await ObjectTransformRequested(request); status.Text = "Transform queued · updating.";
        }
        catch (Exception exception) { status.Text = exception.Message; }
    }

    /// <summary>
    /// Opens the 360 camera window on the current project mesh. It needs at least one room, and
    /// every room must pass Validate, which throws into the status message otherwise.
    /// </summary>
    void OpenPanoramaCamera()
    {
        try
        {
            if (!FlushWallSave()) return;
            if (loadedMesh is null || externalMesh || project.CurrentRun != run)
                throw new IOException("Open the latest saved model preview first.");
            var scene = PreviewCameras.ReadScene(project, run);
            if (scene.Rooms.Count == 0)
                throw new IOException("This model has no room bounds. Add room dimensions before using a 360 camera.");
            foreach (var room in scene.Rooms) room.Validate();
            new PanoramaCameraWindow(project, scene, loadedMesh,
                PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler, outputUnits), run)
            { Owner = DialogOwner }.ShowDialog();
        }
        catch (Exception exception) { status.Text = exception.Message; }
    }
}
