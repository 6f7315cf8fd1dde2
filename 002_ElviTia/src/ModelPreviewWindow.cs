/*
 * Handles the editing side of the model preview: hiding and unhiding objects per camera, opening
 * dialogs that queue kitchen, ceiling, appliance, loft and marked-storage edits, drawing a
 * translucent overlay on the selected wall face, and fitting the camera frame to an aspect ratio.
 * Most dialog openers follow the same sequence: they need an editable scene and a host callback,
 * flush any pending wall save, and refuse while EditingMove or HasQueuedMovePreview is true or
 * while project.CurrentRun differs from run. The dialog is built from MoveSnapshot() when it
 * returns a scene, otherwise from editableScene. The run is checked again after the modal dialog
 * closes, because the model can change while it is open; only then is the host callback awaited.
 * Failures are reported in the status text, a message box, or both, depending on the method.
 */
namespace ElviTia;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.IO;

public sealed partial class ModelPreviewWindow : WorkspaceDocumentWindow
{
    HashSet<string>? cameraHidden;
    string? visibilityCamera;
    /// <summary>
    /// Set elsewhere; DrawSelectedWallFace clears it when the face can no longer be resolved
    /// (IOException).
    /// </summary>
    WallFace? selectedWallFace;
    readonly Viewport3D viewport;
    readonly Grid frameHost;
    readonly Border cameraFrame;
    readonly ComboBox ratioChoice;
    /// <summary>
    /// Width-to-height ratio of the camera frame; written by SetFrame and read by ResizeFrame for
    /// both the border size and the camera projection.
    /// </summary>
    double frameAspect;
    /// <summary>
    /// True only while SetFrame assigns ratioChoice.SelectedItem itself.
    /// </summary>
    bool syncingRatio;
    readonly WorkTimingPanel litTiming;
    readonly CameraViewControls viewControls;
    readonly PreviewMeasurement measurement;
    Point mouseDown;
    bool dragged;
    double nearClip;
    bool verticalCorrection;
    bool freeCameraNavigation;
    bool navigationCorrectionSuspended;
    bool externalMesh;
    readonly PerspectiveCamera camera;
    readonly TextBlock status;
    readonly Model3DGroup world;
    readonly DirectionalLight keyLight;
    /// <summary>
    /// Its SourceCenter and SourceExtent map source-space points into the normalized space used by
    /// the viewport.
    /// </summary>
    PreviewMesh? loadedMesh;
    bool materialColors;
    bool showEdges;
    readonly Project project;
    readonly WallMapPanel wallPanel;
    readonly PreviewCameraPanel cameraPanel;
    readonly TabControl sidebar;
    /// <summary>
    /// Run shown in this window. Every dialog opener compares it with project.CurrentRun before and
    /// after the dialog and refuses when they differ.
    /// </summary>
    string run;
    OutputUnits outputUnits;
    CancellationTokenSource? loading;
    bool closed;
    /// <summary>
    /// Null means no camera is chosen, and per-camera hiding is refused.
    /// </summary>
    string? activeCameraId;
    readonly DispatcherTimer wallSaveTimer;
    Action? pendingWallSave;
    Point last;
    double yaw, pitch, distance;
    Point3D target;
    string requestedFace;
    readonly CancellationTokenSource litWork;
    bool renderingLit;
    readonly Canvas electricalOverlay;
    List<ElectricalBoard> electricalBoards;
    int electricalModules;
    readonly ComboBox electricalUse;
    readonly TextBox electricalHeight;
    string electricalUnits;
    string initialElectricalHeight;
    bool refreshingSavedPreview;
    LocalKitchenRequest? boundaryResize;
    readonly CheckBox boundaryShrink;
    Scene? copyOriginalScene;
    PreviewMesh? copyOriginalMesh;
    List<PreviewObjectRange>? copyOriginalRanges;
    string[]? copyOriginalSelection;
    (Point3D Position, Point3D Target, double FieldOfView, double Near, double Aspect, string? Camera)? queuedView;
    /// <summary>
    /// Part that was clicked; OpenKitchenDesign prefers it when picking a countertop, provided it
    /// is also selected.
    /// </summary>
    string? kitchenClickedPartId;
    List<PreviewObjectRange> objectRanges;
    Scene? editableScene;
    /// <summary>
    /// DrawSelectedWallFace draws nothing when this is empty; ChangeCameraVisibility resets it to
    /// empty.
    /// </summary>
    string[] selectedObjects;
    string[] openGroup;
    readonly Dictionary<string, ImageSource> textureImages;
    readonly Dictionary<int, MeshGeometry3D> editGeometry;
    readonly Dictionary<string, GeometryModel3D> editModels;
    readonly Dictionary<string, Material> selectionBaseMaterials;
    HashSet<string> highlightedObjects;
    bool wallHighlightDrawn;
    Scene? openingPreview;
    List<ObjectGroup> moveOpeningGroups;
    bool calculatingMove;
    int moveSession;
    readonly Dictionary<string, Transform3D> moveTransforms;
    bool moveActive;
    bool movePending;
    Vector3D moveDelta;
    string[] moveTargets;
    readonly Border moveControls;
    readonly Canvas moveGizmo;
    readonly TextBlock moveTitle;
    readonly Grid moveArrows;
    readonly TextBlock moveInfo;
    readonly ComboBox moveStep;
    bool continuousKitchenDraft;
    bool preparingCurrentRender;
    Button? currentRenderButton;
    readonly PreviewWorkProgress workProgress;
    /// <summary>
    /// Hides (show false) or unhides (show true) the given object ids for the active camera only,
    /// then redraws. It refuses while a move is active or pending.
    /// </summary>
    void ChangeCameraVisibility(
        System.Collections.Generic.IEnumerable<string> ids,
        bool show)
    {
        try
        {
            if (activeCameraId is null)
                throw new IOException(
                    "Choose a camera first.");
            if (moveActive || movePending)
                throw new IOException(
                    "Finish the current move before hiding objects.");
            // SetHidden takes a "hidden" flag, which is why show is negated here.
            ElviTia.PreviewCameras.SetHidden(
                project, activeCameraId, ids, !show);
            // The selection and open group are reset before DrawMesh, so the redraw starts with
            // nothing selected or opened.
            selectedObjects = [];
            openGroup = [];
            DrawMesh();
            status.Text =
                "Object visibility saved for this camera only.";
        }
        catch (Exception caught)
        {
            // Errors go only to the status text; nothing is rethrown to the caller.
            status.Text = caught.Message;
        }
    }
    /// <summary>
    /// Opens a modal list of the objects hidden for the active camera. Each button calls
    /// ChangeCameraVisibility with show true and then closes the window, even if that call only
    /// reported an error in the status text.
    /// </summary>
    void ManageCameraHidden()
    {
        if (activeCameraId is null)
        {
            status.Text = "Choose a camera first.";
            return;
        }
        var window = new Window
        {
            Owner = DialogOwner,
            Title =
                "Hidden objects · current camera",
            Width = 470, Height = 420,
            WindowStartupLocation =
                WindowStartupLocation.CenterOwner
        };
        var panel = new DockPanel
        {
            Margin = new Thickness(12)
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        // The buttons are docked and added before the list, because a DockPanel fills remaining
        // space with its last child, so the list takes whatever the button row leaves.
        DockPanel.SetDock(
            buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        var list = new ListBox
        {
            SelectionMode =
                SelectionMode.Multiple,
            DisplayMemberPath =
                nameof(SceneObject.DisplayLabel)
        };
        // Read once when the dialog opens; "Unhide all" reuses this same collection.
        var hidden = ElviTia.PreviewCameras
            .Hidden(project, activeCameraId);
        // Each hidden id becomes an item through HiddenObjectsDialog.CreateObject; the list shows
        // each item's DisplayLabel.
        list.ItemsSource = hidden
            .Select(new HiddenObjectsDialog { Owner = this }.CreateObject)
            .ToArray();
        panel.Children.Add(list);
        var show = new Button
        {
            Content = "Unhide selected",
            Margin = new Thickness(4)
        };
        show.Click += (_, _) =>
        {
            // Only the ids of selected items that are SceneObject instances are passed on.
            ChangeCameraVisibility(
                list.SelectedItems.OfType<SceneObject>()
                .Select(item => item.Id),
                true);
            window.Close();
        };
        buttons.Children.Add(show);
        var all = new Button
        {
            Content = "Unhide all",
            Margin = new Thickness(4)
        };
        all.Click += (_, _) =>
        {
            ChangeCameraVisibility(hidden, true);
            window.Close();
        };
        buttons.Children.Add(all);
        window.Content = panel;
        window.ShowDialog();
    }
    /// <summary>
    /// Opens the ceiling design dialog and passes its request to LocalKitchenRequested. Any refusal
    /// or failure is shown both in the status text and in an information message box.
    /// </summary>
    async Task OpenCeilingDesign()
    {
        try
        {
            // A failed FlushWallSave also lands in this branch and raises the same message as a
            // missing scene or callback.
            if (editableScene is null
                || LocalKitchenRequested is null
                || !FlushWallSave())
            {
                throw new IOException(
                    "Open a saved editable model first.");
            }
            if (EditingMove || HasQueuedMovePreview
                || project.CurrentRun != run)
            {
                throw new IOException(
                    "Finish current edits before designing the ceiling.");
            }
            var scene = MoveSnapshot()
                ?? editableScene;
            var dialog = new CeilingDesignWindow(
                scene,
                ProjectUnits.ForProject(project))
            {
                Owner = DialogOwner
            };
            // Cancelling, or closing without a request, returns quietly with no message.
            if (DialogLayout.Show(dialog) != true || dialog.Request is null)
                return;
            // Checked again because the model may have been reloaded while the modal dialog was
            // open.
            if (project.CurrentRun != run)
                throw new IOException(
                    "Model changed. Reopen ceiling designs.");
            await LocalKitchenRequested(dialog.Request);
            status.Text = "ceiling queued";
        }
        catch (Exception caught)
        {
            status.Text = caught.Message;
            ThemedMessageBox.Show(
                DialogOwner,
                caught.Message,
                "Ceiling design",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
    public Func<WallFace, bool, Task>?
        FaceTextureRequested { get; set; }
    public WallFace? SelectedWallFace
        => selectedWallFace;
    /// <summary>
    /// Adds a translucent green overlay to world covering the tiles of the selected wall face. It
    /// does nothing unless a face, an editable scene, a loaded mesh and at least one selected
    /// object are all present.
    /// </summary>
    void DrawSelectedWallFace()
    {
        if (selectedWallFace is null
            || editableScene is null
            || loadedMesh is null
            || selectedObjects.Length == 0)
        {
            return;
        }
        try
        {
            var face = FaceTextureEdit.Resolve(
                editableScene, selectedWallFace);
            var placement = face.Area;
            var normal = face.Normal;
            // Conversion factor between millimetres and mesh units for the current modeler and
            // output units; each coordinate below is divided by it.
            double mmPerUnit =
                PreviewWallFocus.MillimetersPerMeshUnit(
                    project.CurrentModeler,
                    outputUnits);
            // Maps a point on the face to normalized mesh space. u runs along the wall in the
            // direction (normal[1], -normal[0]), z is height, and the depth is the surface offset
            // along the normal. Example: normal (0,1), SurfaceMm 500, mmPerUnit 1000, u 1000, z
            // 2000 gives source (1, 0.502, 2) before normalization.
            Point3D Point(
                double u,
                double z)
            {
                // Adding 2 mm lifts the overlay just in front of the wall surface instead of
                // exactly on it.
                double millimeters =
                    placement.SurfaceMm + 2;
                var source =
                    new Point3D(
                        (normal[1] * u
                            + normal[0] * millimeters)
                        / mmPerUnit,
                        (-normal[0] * u
                            + normal[1] * millimeters)
                        / mmPerUnit,
                        z / mmPerUnit);
                // Same normalization as the loaded mesh: subtract SourceCenter, then divide by
                // SourceExtent.
                var normalized =
                    (source - loadedMesh.SourceCenter)
                    / loadedMesh.SourceExtent;
                return new Point3D(
                    normalized.X, normalized.Y,
                    normalized.Z);
            }
            // The mesh has no TriangleIndices, so WPF reads Positions three at a time as
            // triangles.
            var mesh = new MeshGeometry3D();
            foreach (var tile
                in FaceTextureEdit.Tiles(
                    editableScene, face))
            {
                var a = Point(
                    tile.Right, tile.Bottom);
                var b = Point(
                    tile.Left, tile.Bottom);
                var c = Point(
                    tile.Left, tile.Top);
                var d = Point(
                    tile.Right, tile.Top);
                // Each tile becomes two triangles, a-b-c and a-c-d, sharing the a-c diagonal of
                // the rectangle.
                foreach (var point
                    in new[] { a, b, c, a, c, d })
                {
                    mesh.Positions.Add(point);
                }
            }
            // Alpha 65 of 255 keeps the overlay see-through; an emissive material shows its colour
            // regardless of lighting.
            var material = new EmissiveMaterial(
                new SolidColorBrush(
                    Color.FromArgb(65, 20, 180, 120)));
            world.Children.Add(new GeometryModel3D(
                mesh, material));
        }
        catch (IOException)
        {
            // An IOException while resolving the face or its tiles drops the selection, so later
            // redraws skip it. Other exceptions propagate.
            selectedWallFace = null;
        }
    }
    /// <summary>
    /// Opens the kitchen addition dialog for one object and kind, then queues its request. A
    /// missing scene or callback, or a failed flush, returns with no message.
    /// </summary>
    async Task OpenKitchenAddition(string id, string kind)
    {
        try
        {
            if (editableScene is null
                || LocalKitchenRequested is null
                || !FlushWallSave())
                return;
            if (EditingMove || HasQueuedMovePreview
                || project.CurrentRun != run)
                throw new System.IO.IOException(
                    "Finish current edits and reload the saved model first.");
            var dialog = new KitchenAdditionWindow(
                MoveSnapshot() ?? editableScene,
                id, kind,
                ProjectUnits.ForProject(project))
            { Owner = DialogOwner };
            if (DialogLayout.Show(dialog) != true || dialog.Request is null) return;
            if (project.CurrentRun != run)
                throw new System.IO.IOException(
                    "Model changed; reopen the menu.");
            await LocalKitchenRequested(dialog.Request);
            // The status names the kind that was queued.
            status.Text = kind + " queued";
        }
        catch (System.Exception caught)
        {
            status.Text = caught.Message;
        }
    }
    /// <summary>
    /// Opens a design dialog for the selected objects. A countertop is chosen first: the clicked
    /// part if it is selected and is a countertop, otherwise the first selected object that is a
    /// countertop. A countertop goes to the countertop dialog; anything else goes to the kitchen
    /// library, whose request or Advanced option decides what follows.
    /// </summary>
    async Task OpenKitchenDesign()
    {
        try
        {
            if (editableScene is null
                || ObjectInstructionsRequested is null
                || !FlushWallSave())
            {
                return;
            }
            if (EditingMove || HasQueuedMovePreview
                || project.CurrentRun != run)
            {
                throw new System.IO.IOException(
                    "Finish current edits and reload the latest model first.");
            }
            // The selection is copied once, so every dialog and callback below works on the same
            // ids.
            string[] ids = selectedObjects.ToArray();
            var source = MoveSnapshot() ?? editableScene;
            var countertop = source.Objects.FirstOrDefault(
                o => o.Id == kitchenClickedPartId
                    && ids.Contains(o.Id));
            if (countertop is null
                || !CountertopDesign.IsCountertop(countertop))
                countertop = source.Objects.FirstOrDefault(
                    o => ids.Contains(o.Id)
                        && CountertopDesign.IsCountertop(o));
            if (countertop is not null)
            {
                var counterDialog = new CountertopDesignWindow(
                    countertop,
                    ProjectUnits.ForProject(project))
                { Owner = DialogOwner };
                if (DialogLayout.Show(counterDialog) != true) return;
                if (project.CurrentRun != run)
                    throw new IOException(
                        "Model changed. Reopen countertop designs.");
                // Choosing a ready model hands over to OpenReadyAppliance, which runs its own
                // checks and reports its own errors.
                if (counterDialog.UseReadyModel)
                {
                    await OpenReadyAppliance(countertop.Id);
                    return;
                }
                // The countertop is sent as a one-element id list with the dialog's instructions.
                await ObjectInstructionsRequested(
                    [countertop.Id],
                    counterDialog.Instructions);
                status.Text =
                    "Console 3D AI working on countertop addition…";
                return;
            }
            var library = new LocalKitchenWindow(
                source, ids,
                kitchenClickedPartId,
                ProjectUnits.ForProject(project))
            {
                Owner = DialogOwner
            };
            if (DialogLayout.Show(library) != true) return;
            if (project.CurrentRun != run)
                throw new System.IO.IOException(
                    "Model changed. Reopen the library.");
            if (library.Request is not null)
            {
                // Checked here because the entry guard only required ObjectInstructionsRequested.
                if (LocalKitchenRequested is null)
                {
                    throw new System.IO.IOException(
                        "Reopen the preview to enable editing.");
                }
                await LocalKitchenRequested(library.Request);
                status.Text = "kitchen design queued";
                return;
            }
            // No request and no Advanced choice means the library was closed without an action.
            if (!library.Advanced)
                return;
            // The advanced dialog sends free instructions for all selected ids through
            // ObjectInstructionsRequested instead of a kitchen request.
            var dialog = new KitchenDesignWindow(
                source, ids,
                ProjectUnits.ForProject(project))
            { Owner = DialogOwner };
            if (DialogLayout.Show(dialog) != true) return;
            if (project.CurrentRun != run)
                throw new System.IO.IOException(
                    "Model changed while choosing a design. Reopen the menu.");
            await ObjectInstructionsRequested(
                ids,
                dialog.Instructions);
            status.Text = "Kitchen design queued.";
        }
        catch (System.Exception caught)
        {
            status.Text = caught.Message;
        }
    }
    /// <summary>
    /// Opens the ready-appliance dialog for an object. kind and pickedPoint are passed to the
    /// dialog unchanged and may be null.
    /// </summary>
    async Task OpenReadyAppliance(string id, string? kind = null, double[]? pickedPoint = null)
    {
        try
        {
            if (editableScene is null
                || LocalKitchenRequested is null
                || !FlushWallSave())
            {
                return;
            }
            if (EditingMove || HasQueuedMovePreview
                || project.CurrentRun != run)
            {
                throw new IOException(
                    "Finish current edits and reload the model first.");
            }
            var dialog = new LocalApplianceWindow(
                MoveSnapshot() ?? editableScene,
                id,
                ProjectUnits.ForProject(project),
                kind,
                pickedPoint)
            {
                Owner = DialogOwner
            };
            if (DialogLayout.Show(dialog) != true || dialog.Request is null)
                return;
            if (project.CurrentRun != run)
                throw new IOException(
                    "Model changed. Reopen ready appliances.");
            await LocalKitchenRequested(dialog.Request);
            status.Text = "Ready appliance queued";
        }
        catch (Exception caught)
        {
            status.Text = caught.Message;
            ThemedMessageBox.Show(
                DialogOwner,
                caught.Message,
                "Ready appliances");
        }
    }
    /// <summary>
    /// Host callback that receives kitchen, ceiling, appliance and loft requests; while it is null,
    /// the dialogs that depend on it do not open.
    /// </summary>
    public Func<LocalKitchenRequest, Task>? LocalKitchenRequested { get; set; }
    /// <summary>
    /// Opens the Convert to Loft dialog. Unlike the other openers, every failed precondition
    /// throws, and errors appear only in a message box, leaving the status text unchanged.
    /// </summary>
    async Task OpenConvertLoft(string id)
    {
        try
        {
            if (editableScene is null
                || LocalKitchenRequested is null
                || !FlushWallSave()
                || EditingMove || HasQueuedMovePreview
                || project.CurrentRun != run)
                throw new System.IO.IOException(
                    "Finish current edits and reload the saved model first.");
            var dialog = new ConvertLoftWindow(
                MoveSnapshot() ?? editableScene,
                id,
                ProjectUnits.ForProject(project))
            { Owner = DialogOwner };
            if (DialogLayout.Show(dialog) != true || dialog.Request is null) return;
            if (project.CurrentRun != run)
                throw new System.IO.IOException(
                    "Model changed. Reopen Convert to Loft.");
            await LocalKitchenRequested(dialog.Request);
            status.Text = "Convert to Loft queued";
        }
        catch (System.Exception caught)
        {
            ThemedMessageBox.Show(
                DialogOwner, caught.Message,
                "Convert to Loft");
        }
    }
    /// <summary>
    /// Opens the loft depth dialog and queues its request.
    /// </summary>
    async Task OpenLoftDepth(string id)
    {
        try
        {
            if (editableScene is null
                || LocalKitchenRequested is null
                || !FlushWallSave())
                return;
            if (EditingMove || HasQueuedMovePreview
                || project.CurrentRun != run)
                throw new System.IO.IOException(
                    "Finish current changes and reload the saved model first.");
            var scene = MoveSnapshot() ?? editableScene;
            // If the clicked object is part of the selection, the whole selection is edited;
            // otherwise only the clicked object is. Example: selection [A,B] and id B gives [A,B];
            // id C gives [C].
            var ids = selectedObjects.Contains(id)
                ? selectedObjects.ToArray()
                : [id];
            var dialog = new LoftDepthWindow(
                scene,
                ids,
                ProjectUnits.ForProject(project))
            { Owner = DialogOwner };
            if (DialogLayout.Show(dialog) != true || dialog.Request is null) return;
            if (project.CurrentRun != run)
                throw new System.IO.IOException(
                    "Model changed; reopen loft depth.");
            await LocalKitchenRequested(dialog.Request);
            status.Text = "Loft depth change queued";
        }
        catch (System.Exception caught)
        {
            status.Text = caught.Message;
            ThemedMessageBox.Show(
                DialogOwner, caught.Message,
                "Loft depth",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
    /// <summary>
    /// Opens the loft height dialog for the single clicked object and queues its request.
    /// </summary>
    async Task OpenLoftHeight(string id)
    {
        try
        {
            if (editableScene is null
                || LocalKitchenRequested is null
                || !FlushWallSave()) return;
            if (EditingMove || HasQueuedMovePreview
                || project.CurrentRun != run)
                throw new System.IO.IOException(
                    "Finish current changes and reload the saved model first.");
            var scene = MoveSnapshot() ?? editableScene;
            var dialog = new LoftHeightWindow(
                scene,
                id,
                ProjectUnits.ForProject(project))
            { Owner = DialogOwner };
            if (DialogLayout.Show(dialog) != true
                || dialog.Request is null) return;
            if (project.CurrentRun != run)
                throw new System.IO.IOException(
                    "Model changed; reopen loft height.");
            await LocalKitchenRequested(dialog.Request);
            status.Text = "Loft height change queued";
        }
        catch (System.Exception caught)
        {
            status.Text = caught.Message;
            ThemedMessageBox.Show(
                DialogOwner,
                caught.Message,
                "Loft height",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
    /// <summary>
    /// Host callback for marked storage requests, separate from LocalKitchenRequested.
    /// </summary>
    public Func<MarkedStorageRequest, Task>? MarkedStorageRequested { get; set; }
    /// <summary>
    /// Opens the marked storage dialog for a wall face and passes its request to
    /// MarkedStorageRequested. Errors appear only in the status text.
    /// </summary>
    async Task OpenMarkedStorage(WallFace face)
    {
        try
        {
            if (editableScene is null
                || MarkedStorageRequested is null
                || !FlushWallSave()) return;
            if (EditingMove || HasQueuedMovePreview
                || project.CurrentRun != run)
                throw new System.IO.IOException(
                    "Finish the current edit and open the latest saved preview first.");
            var dialog = new MarkedStorageWindow(
                MoveSnapshot() ?? editableScene,
                face,
                ProjectUnits.ForProject(project))
            { Owner = DialogOwner };
            if (DialogLayout.Show(dialog) != true || dialog.Request is null)
                return;
            if (project.CurrentRun != run)
                throw new System.IO.IOException(
                    "Model changed. Mark the area again.");
            await MarkedStorageRequested(dialog.Request);
            status.Text = "Marked storage added to modeling queue.";
        }
        catch (System.Exception caught)
        {
            status.Text = caught.Message;
        }
    }
    /// <summary>
    /// Stores the aspect, shows its name in ratioChoice with syncingRatio raised during the
    /// assignment, then resizes the frame.
    /// </summary>
    void SetFrame(double aspect)
    {
        frameAspect = aspect;
        syncingRatio = true;
        ratioChoice.SelectedItem = CameraFrame.Name(aspect);
        syncingRatio = false;
        ResizeFrame();
    }
    /// <summary>
    /// Fits the frame border inside frameHost at frameAspect and rebuilds the viewport projection
    /// for that aspect.
    /// </summary>
    void ResizeFrame()
    {
        // Two units are removed from the host size before fitting and added back to the frame;
        // Math.Max keeps the size at zero when the host has not been laid out yet (ActualWidth 0
        // would otherwise give -2).
        var size = CameraFrame.Fit(
            Math.Max(0, frameHost.ActualWidth - 2),
            Math.Max(0, frameHost.ActualHeight - 2),
            frameAspect);
        cameraFrame.Width = size.Width + 2;
        cameraFrame.Height = size.Height + 2;
        // The projection is rebuilt on every resize from the current camera and frameAspect.
        viewport.Camera = CameraLens.Projection(
            camera, frameAspect);
    }
    /// <summary>
    /// The run this window displays; the dialog openers compare it with project.CurrentRun.
    /// </summary>
    public string DisplayedRun => run;
}
