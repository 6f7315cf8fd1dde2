/*
 * Builds the 3D preview window for one saved run and hosts the workspace actions that start from
 * it. The constructor resets every per-model collection, creates the camera, lit model group and
 * overlays, and builds the ribbon, the camera and wall sidebar and the status strip into a docked
 * layout. It then wires events to the shared handler objects. The saved model is not read here:
 * the Loaded event runs the same handler as the reload command, so the status shows a loading
 * message until then. The other methods check that the preview still shows the project's current
 * run with no unfinished move, and they report failures in the status text instead of letting them
 * escape.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace ElviTia;

public sealed partial class ModelPreviewWindow : WorkspaceDocumentWindow
{
    /// <summary>
    /// The window title is this prefix followed by the run id.
    /// </summary>
    const string ToolTitle = "3D Preview · ";
    /// <summary>Enabled when the furniture bundle is installed.</summary>
    readonly Button MapIntoRoomButton = new() { Content = "Map into room", IsEnabled = false };

    /// <summary>
    /// Builds the preview for the project's current run. face, when given, is a wall face id that
    /// is focused once the saved model has loaded.
    /// </summary>
    public ModelPreviewWindow(Project project, string? face)
    {
        this.project = project;
        run = project.CurrentRun;
        // The null-forgiving operator only silences the compiler, so requestedFace still holds
        // null when no face was asked for.
        requestedFace = face!;
        // The units are read from the run's output-units.json and fall back to millimeters when
        // that file is absent. Pelmet placement later uses them to convert mesh coordinates into
        // millimeters.
        outputUnits = OutputUnits.Read(project.Resolve(run));
        Title = ToolTitle + run; Width = 1280; Height = 820;
        // Every per-model collection starts empty and the electrical text fields start blank
        // before any model is loaded.
        objectRanges = []; cameraHidden = []; selectedObjects = []; openGroup = []; moveTargets = []; moveOpeningGroups = [];
        highlightedObjects = []; electricalBoards = []; electricalUnits = ""; initialElectricalHeight = "";
        textureImages = []; editGeometry = []; editModels = []; selectionBaseMaterials = []; moveTransforms = [];
        // These are the starting orbit values and a 4:3 frame, which SetFrame and UpdateCamera
        // apply at the end of the constructor.
        materialColors = true; frameAspect = 4d / 3; yaw = -.85; pitch = .5; distance = 2.6;

        // Z is up, matching scene positions whose third coordinate is the height above the floor.
        camera = new PerspectiveCamera { FieldOfView = 50, UpDirection = new Vector3D(0, 0, 1) };
        world = new Model3DGroup();
        keyLight = new DirectionalLight();
        PreviewStyle.AddLighting(world, keyLight);
        viewport = new Viewport3D { Camera = camera, ClipToBounds = true, Focusable = true };
        viewport.Children.Add(new ModelVisual3D { Content = world });
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 8, 4) };
        litTiming = new WorkTimingPanel { Margin = new Thickness(8, 0, 8, 0) };
        workProgress = new PreviewWorkProgress();
        // Its token is passed to PreviewMeshReader.Read, so cancelling it stops preview mesh
        // reads.
        litWork = new CancellationTokenSource();
        // Each tick runs the wall save handler 900 ms after it is started. FlushWallSave is called
        // before drawings and openings, and a false result cancels those actions.
        wallSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        measurement = new PreviewMeasurement(viewport, camera, ProjectUnits.ForProject(project));
        // Because the canvas is not hit-testable, mouse input goes through it to the surface,
        // which owns the drag handlers.
        electricalOverlay = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        electricalUse = new ComboBox { ItemsSource = ElectricalPlanner.Uses, SelectedIndex = 0, Width = 150, VerticalAlignment = VerticalAlignment.Center };
        electricalHeight = new TextBox { Width = 80, VerticalAlignment = VerticalAlignment.Center };
        boundaryShrink = new CheckBox { Content = "Shrink this bay instead", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 4) };
        moveTitle = new TextBlock { Text = "Move selected object · M", FontWeight = FontWeights.SemiBold };
        moveInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 260, Margin = new Thickness(0, 4, 0, 4) };
        moveStep = new ComboBox { Width = 90 };
        moveArrows = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        moveGizmo = new Canvas { Width = 114, Height = 102, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed };
        moveControls = new Border { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8), Padding = new Thickness(10), CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Color.FromArgb(235, 250, 252, 250)), BorderBrush = Brushes.SeaGreen, BorderThickness = new Thickness(1) };

        // Both helper objects keep a back reference to this window, and most ribbon and panel
        // events below are routed to their methods.
        var handlers = new PreviewEventHandlers { Owner = this, project = project };
        var commands = new AsyncCommands { Owner = this };
        // Grid children added later draw above earlier ones, so the measurement and electrical
        // overlays sit over the 3D viewport.
        var layers = new Grid();
        layers.Children.Add(viewport);
        layers.Children.Add(measurement.Overlay);
        layers.Children.Add(electricalOverlay);
        InitializeMoveControls(layers);
        var surface = new Border { Background = Brushes.White, Child = layers };
        // The camera frame is centered in frameHost, whose grey background shows around it.
        cameraFrame = new Border { Child = surface, BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        frameHost = new Grid { Background = new SolidColorBrush(Color.FromRgb(228, 232, 230)) };
        frameHost.Children.Add(cameraFrame);
        // The ratio picker starts disabled.
        ratioChoice = new ComboBox { ItemsSource = CameraFrame.Options, IsEnabled = false, Width = 90, Margin = new Thickness(0, 4, 0, 6) };
        viewControls = new CameraViewControls(handlers.OnFieldOfViewChanged, handlers.OnNearClipChanged, handlers.OnDistanceScaled,
            handlers.OnVerticalCorrectionToggled, handlers.OnLensShiftChanged);

        cameraPanel = new PreviewCameraPanel(project, run);
        var frameSettings = new StackPanel { Margin = new Thickness(6, 4, 6, 8) };
        frameSettings.Children.Add(new TextBlock { Text = "Camera frame" });
        frameSettings.Children.Add(ratioChoice);
        cameraPanel.SettingsContent = frameSettings;
        // The camera panel's requests (show, add, hide or panorama camera) are handled by this
        // window's own methods.
        cameraPanel.Requested += ShowCamera;
        cameraPanel.AddRequested += AddCamera;
        cameraPanel.HiddenRequested += ManageCameraHidden;
        cameraPanel.PanoramaRequested += OpenPanoramaCamera;
        wallPanel = new WallMapPanel(project, run);
        wallPanel.FocusRequested += FocusWall;
        // Renaming a wall face reloads the camera panel.
        wallPanel.FaceRenamed += handlers.ReloadCameraPanel;
        sidebar = new TabControl { Width = 350 };
        sidebar.Items.Add(new TabItem { Header = "Cameras", Content = cameraPanel });
        sidebar.Items.Add(new TabItem { Header = "Walls", Content = new ScrollViewer { Content = wallPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });

        var ribbon = new PreviewRibbon();
        // Index 0 is a placeholder prompt. The drag handler's OnViewChanged reacts to the other
        // entries.
        var viewChoice = new ComboBox { ItemsSource = new[] { "View…", "Reset 3D view", "Front", "Back", "Left", "Right", "Top" }, SelectedIndex = 0, Width = 120, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
        var appearanceChoice = new ComboBox { Width = 150, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
        // The appearance entries are added as ComboBoxItems, with the first one again acting as a
        // placeholder prompt.
        foreach (var label in new[] { "Appearance…", "Grey Color", "Colors", "Show edges", "Realistic lit preview" })
            appearanceChoice.Items.Add(new ComboBoxItem { Content = label });
        appearanceChoice.SelectedIndex = 0;
        // The drag handler receives the view and appearance pickers, the ribbon and the surface,
        // and reports back through the handlers object.
        var drag = new ViewportDragHandler { viewChoice = viewChoice, appearanceChoice = appearanceChoice, ribbon = ribbon, surface = surface, Owner = handlers };
        currentRenderButton = new Button { Content = "Render", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(3), ToolTip = "Render this camera view" };
        currentRenderButton.Click += handlers.OnRenderClick;
        ribbon.Add("Home", currentRenderButton);
        ribbon.Command("Home", "Reload saved model", "\uE72C", handlers.OnLoadSavedClick);
        ribbon.Command("Home", "Open an exported STL preview", "\uE8E5", LoadExternal);
        ribbon.Command("Home", "Undo last correction", "\uE7A7", RequestModelUndo);
        ribbon.Command("Home", "Redo", "\uE7A6", RequestModelRedo);
        ribbon.Command("Edit", "Move (M)", "\uE7C2", commands.OnStartObjectMoveClick);
        ribbon.Command("Edit", "Copy (C)", "\uE8C8", commands.OnStartObjectCopyClick);
        ribbon.Command("Edit", "Mirror…", "\uE8AB", commands.OnMirrorClick);
        ribbon.Command("Edit", "Scale…", "\uE740", commands.OnScaleClick);
        ribbon.Command("Edit", "Rotate…", "\uE7AD", handlers.OpenRotate);
        ribbon.Command("Edit", "Move in plan…", "\uE809", commands.OnOpenMovePlanClick);
        ribbon.Command("Edit", "Resize opening / cabinet boundary (S)…", "\uE80A", commands.OnResizeOpeningClick);
        ribbon.Command("Edit", "Exact group dimensions…", "\uE8D3", commands.OnExactDimensionsClick);
        ribbon.Command("Edit", "Add window into an empty opening…", "\uE710", ChooseWindowOpening);
        ribbon.Command("Edit", "Replace model…", "\uE8AB", commands.OnApplySelection);
        ribbon.Command("Edit", "Add instructions…", "\uE70F", commands.OnObjectInstructions);
        ribbon.Command("Edit", "Kitchen design…", "\uE8A1", commands.OnEditKitchen);
        ribbon.Command("Edit", "Wardrobe design…", "\uE8A5", commands.OnEditWardrobe);
        ribbon.Command("Edit", "Ceiling designs…", "\uE80F", commands.OnOpenCeilingDesignClick);
        ribbon.Command("Edit", "Redesign from reference image…", "\uEB9F", commands.OnReferenceRequestClick);
        ribbon.Command("Edit", "Link render reference image…", "\uE71B", commands.OnLinkRenderReferenceClick);
        ribbon.Add("View", viewChoice);
        ribbon.Add("View", appearanceChoice);
        ribbon.Add("View", viewControls);
        ribbon.Add("Measure", measurement.Controls);
        ribbon.Command("2D Drawings", "Open 2D working drawings", "\uE8A5", OpenDrawingTab);
        AddElectricalTools(ribbon);

        var bottom = new StackPanel { Background = new SolidColorBrush(Color.FromRgb(245, 248, 246)) };
        bottom.Children.Add(workProgress);
        bottom.Children.Add(litTiming);
        bottom.Children.Add(status);
        var root = new DockPanel();
        // DockPanel gives edges in the order children are added and fills the rest with the last
        // child. The ribbon therefore spans the top, the status strip the bottom, the sidebar the
        // right, and frameHost takes the remaining space.
        DockPanel.SetDock(ribbon, Dock.Top); root.Children.Add(ribbon);
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        DockPanel.SetDock(sidebar, Dock.Right); root.Children.Add(sidebar);
        root.Children.Add(frameHost);
        Content = root;

        ratioChoice.SelectionChanged += handlers.OnRatioChanged;
        // The measurement tool asks the handlers which objects count as visible.
        measurement.VisibilityFilter = handlers.GetVisibilityFilter;
        viewChoice.SelectionChanged += drag.OnViewChanged;
        appearanceChoice.SelectionChanged += drag.AppearanceChanged;
        ribbon.SelectionChanged += drag.OnRibbonSelectionChanged;
        surface.MouseDown += drag.OnSurfaceMouseDown;
        surface.MouseUp += drag.OnSurfaceMouseUp;
        surface.MouseMove += drag.OnSurfaceMouseMove;
        surface.PreviewMouseWheel += handlers.OnPreviewMouseWheel;
        viewport.SizeChanged += handlers.OnPreviewSizeChanged;
        frameHost.SizeChanged += handlers.OnFrameSizeChanged;
        wallSaveTimer.Tick += handlers.OnWallSaveRequested;
        PreviewKeyDown += handlers.OnPreviewKeyDown;
        Closing += handlers.OnClosing;
        Closed += handlers.OnClosed;
        // The first load uses the same handler as the "Reload saved model" command, so the initial
        // load and a reload follow one path.
        Loaded += handlers.OnLoadSavedClick;
        // The initial frame aspect and orbit are applied before the model arrives, so the empty
        // viewport already has its final camera setup.
        SetFrame(frameAspect);
        UpdateCamera();
        status.Text = "Loading the saved model…";
    }

    /// <summary>
    /// The hosting workspace sets these delegates. While one is null, the action that depends on it
    /// reports an error or does nothing.
    /// </summary>
    public Action<Func<WorkspaceDocumentWindow>>? OpenDrawingTabRequested { get; set; }
    public Func<LocalKitchenRequest, string, Task>? DrawingResizeRequested { get; set; }
    public Func<string, Task>? DrawingUndoRequested { get; set; }
    public Func<string[], string, string, Task>? WindowOptionRequested { get; set; }
    public double WardrobeCeilingInches { get; set; }
    /// <summary>The window hosting this preview as a workspace page or owning it, or null when it stands alone.</summary>
    public Window? OwnerPage => ReferenceEquals(DialogOwner, this) ? Owner : DialogOwner;

    /// <summary>Opens the current run's working drawings in a workspace tab, linked to this preview's resize and undo.</summary>
    void OpenDrawingTab()
    {
        try
        {
            // The checks run from cheapest to most involved. Any failure ends up only in the
            // status text.
            if (OpenDrawingTabRequested is null) throw new IOException("Open the preview from your project to use 2D drawings.");
            // An externally loaded STL, or a project that has moved on to a newer run, has no
            // matching saved scene to draw from.
            if (externalMesh || project.CurrentRun != run) throw new IOException("Open the latest saved model preview first.");
            if (EditingMove || HasQueuedMovePreview) throw new IOException("Finish current edits before opening 2D drawings.");
            // A false result from FlushWallSave ends the action silently.
            if (!FlushWallSave()) return;
            // The drawing is built from the scene.json on disk, not from the in-memory editable
            // scene.
            var scene = Json.Read<Scene>(project.Resolve(run + "/scene.json"));
            // The host receives a factory, so it decides when the drawings window is created.
            OpenDrawingTabRequested(() => LinkedDrawing(project, scene));
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Resize and undo requests from the drawings window go through this preview's delegates, so
    /// both views share one edit path.
    /// </summary>
    WorkspaceDocumentWindow LinkedDrawing(Project owner, Scene scene) => new WorkingDrawingsWindow(owner, scene)
    {
        ApplyLinkedResize = DrawingResizeRequested,
        UndoLinkedResize = DrawingUndoRequested
    };

    public void ShowTextureUploadFailure(Exception exception)
    {
        status.Text = "Texture could not be queued: " + exception.Message;
        // The message box repeats the status text, prefix included.
        ThemedMessageBox.Show(DialogOwner, status.Text, "Texture", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    public async Task ShowLoadFailureAsync(string message)
    {
        status.Text = message;
        // The status updates right away, and the message box is shown through the dispatcher
        // queue.
        await Dispatcher.InvokeAsync(() => ThemedMessageBox.Show(DialogOwner, message, "3D Preview", MessageBoxButton.OK, MessageBoxImage.Warning));
    }

    /// <summary>
    /// A null snapshot is passed straight to the progress strip; the null-forgiving operator only
    /// silences the compiler.
    /// </summary>
    public void ShowWorkProgress(WorkTimingSnapshot? snapshot, string detail) => workProgress.Apply(snapshot!, detail);

    /// <summary>Renders the active saved camera; null when this preview no longer shows that run.</summary>
    public async Task<RenderImage?> RequestCurrentViewCaptureAsync(string run)
        => run == this.run ? (await PrepareCurrentRender(run)).Image : null;

    async Task ApplyOpeningAsync(AddOpeningRequest request)
    {
        try
        {
            // A missing host delegate or a failed wall flush ends the action without a message.
            if (AddOpeningRequested is null || !FlushWallSave()) return;
            await AddOpeningRequested(request, run);
            status.Text = request.Kind + " queued · saving in the background.";
        }
        catch (Exception ex)
        {
            // The draft is already shown, so the saved model is restored before the error.
            await RefreshSavedPreview();
            status.Text = ex.Message;
        }
    }

    void ElectricalSuggestions()
    {
        try
        {
            // Electrical planning needs the editable scene of the project's current native run.
            if (editableScene is null || externalMesh || project.CurrentRun != run)
                throw new IOException("Open the current saved native preview first.");
            new ElectricalPlannerWindow(project, editableScene) { Owner = DialogOwner }.ShowDialog();
            // After the modal planner closes, the boards are reloaded from the project and
            // redrawn.
            electricalBoards = ElectricalLayout.Load(project);
            DrawElectrical();
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>The run's preview.stl, or null while it is missing or older than the scene it shows.</summary>
    PreviewMesh? LoadPreferredMesh(string run, DateTime created)
    {
        var path = project.Resolve(run + "/preview.stl");
        // The created time is compared with the file's UTC write time, so it must be in UTC too. A
        // preview.stl written before the scene was created is treated as missing.
        if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) < created) return null;
        return PreviewMeshReader.Read(path, litWork.Token);
    }

    /// <summary>Shows the saved preview mesh without editable objects.</summary>
    async Task<bool> FallbackAsync(FileFormat format)
    {
        // The editable state is cleared first, so no stale objects stay selectable over the
        // fallback mesh.
        editableScene = null; objectRanges = [];
        await Load(project.Resolve(run + "/preview.stl"), format + " unavailable · saved preview without editable objects");
        // Success means Load set loadedMesh. The format only appears in the status text.
        return loadedMesh is not null;
    }
}
