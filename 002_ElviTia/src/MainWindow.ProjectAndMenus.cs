/*
 * Holds the open project and the window state tied to it, and connects the menu, chat-thread,
 * asset-pack, update-check and DXF-plan handlers to it. LoadProject is the hub: it copies an
 * opened Project's saved values into the brief controls, then refreshes threads, assets,
 * attachments, outputs and layout controls. Handlers that write into the project folder usually
 * hold LockForEdit while writing and run inside Try. Many of them return early while work is
 * non-null. Fixed-text commands go through PassRevision, which fills the prompt box and calls
 * ApplyChange, so they follow the same send path as a typed request.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace ElviTia;

public partial class MainWindow
{
    /// <summary>
    /// Null until a project is created or opened. Some handlers return early on null, while others
    /// use project! and so must only be reachable with a project open.
    /// </summary>
    Project? project;
    /// <summary>
    /// Used here only as a gate: while it is non-null, creating, opening, importing, thread changes
    /// and asset edits return without doing anything.
    /// </summary>
    CancellationTokenSource? work;
    /// <summary>
    /// Detected once when the window is built; RefreshBlenderInstallation runs detection again.
    /// </summary>
    Installation installed = Installation.Detect();
    KitchenConfiguration kitchenSettings = new();
    /// <summary>
    /// Library candidates that are picked but not yet in the project. UpdateAssets lists them after
    /// the project's assets, and DeleteAsset drops them from this list only.
    /// </summary>
    readonly List<LibraryCandidate> pendingAssets = [];
    TabControl? workspaceTabs;
    Grid? workspaceViews;
    Button? softwareUpdateButton;
    readonly Dictionary<string, (TabItem, FrameworkElement, WorkspaceDocumentWindow)> workspaceDocuments = [];
    /// <summary>
    /// Parent folder of the project folder. LoadProject sets it from the project root and
    /// ChooseFolder sets it from the dialog; CreateProject uses it with storage!, so it must be set
    /// before a project is created.
    /// </summary>
    string? storage;
    string input = "";
    /// <summary>
    /// Extra files handed to Project.Create and then cleared, so the next new project starts with
    /// none.
    /// </summary>
    readonly List<string> references = [];
    string selectedLayout = "From drawing / Custom";
    readonly List<CheckBox> modelContentChecks = [];
    readonly Dictionary<string, Expander> modelGroups = [];
    readonly Dictionary<string, string[]> layoutSelections = [];
    readonly Dictionary<string, Dictionary<string, string>> layoutFloorSelections = [];
    bool loadingLayout, refreshingRecent, openingRecent, exportingModel, projectFolderChosen, readingCredits;
    StaircaseConfiguration stairSettings = new();
    FrameworkElement? stairSettingsPanel;
    FloorFinishEditor? floorEditor;
    /// <summary>
    /// balanceRevision goes up by one on every UpdateBillingBalance call.
    /// </summary>
    int balanceRevision, activeHistoryCount;
    /// <summary>
    /// Last balance text confirmed by a billing update. MarkCredits appends a status to it instead
    /// of replacing it.
    /// </summary>
    string? lastBalanceText;
    readonly DispatcherTimer creditTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Plan file picked on the DXF tab. GenerateDxfPlan refuses to run while this is null.
    /// </summary>
    string? dxfDrawing;

    public MainWindow()
    {
        // Must run first, because every call below reads or sets named controls from the markup.
        InitializeComponent();
        InitializeWorkspace();
        InitializeModelContents();
        // Selecting a modeler before credits and recent lists load gives the brief a defined
        // modeler even when no project is opened.
        ModelerChoice.SelectedIndex = 0;
        SetupCredits();
        UpdateSidebarAccount();
        RefreshRecent();
        RefreshOutputs();
        // Handlers are attached last, after the controls they touch are filled.
        Loaded += RestoreConversationHeightOnLoad;
        Closing += OnWindowClosing;
        Closed += OnWindowClosed;
        PreviewKeyDown += ModelUndoKeyDown;
    }

    internal void RefreshBlenderInstallation() => installed = Installation.Detect();

    /// <summary>
    /// Returns the shown text of the selection: the Content of a ComboBoxItem, otherwise the item's
    /// own text, otherwise "" when nothing is selected. For example, a ComboBoxItem with Content
    /// "Feet" gives "Feet".
    /// </summary>
    static string Choice(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? box.SelectedItem?.ToString() ?? "";

    /// <summary>
    /// Picks the first item whose text, read the same way as in Choice, equals value exactly
    /// (case-sensitive). With no match the current selection stays, so an unknown saved value
    /// leaves the control as it was.
    /// </summary>
    static void Select(ComboBox box, string value) =>
        box.SelectedItem = box.Items.Cast<object>().FirstOrDefault(i => ((i as ComboBoxItem)?.Content ?? i)?.ToString() == value) ?? box.SelectedItem;

    /// <summary>
    /// Opens a lock file with FileShare.None in the project root, or a fixed-name file in the temp
    /// folder when no project is open. A second open while the stream is held fails with an
    /// IOException. Callers release the lock by disposing the stream, and the file itself is left
    /// on disk.
    /// </summary>
    FileStream LockForEdit() =>
        new(Path.Combine(project?.Root ?? Path.GetTempPath(), project is null ? "ElviTia-new-project.lock" : ".generation.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    /// <summary>
    /// Compares full paths without regard to case or trailing separators, so "C:\P\Foo\" and
    /// "c:\p\foo" count as the same project.
    /// </summary>
    static bool SameProject(string first, string second) =>
        string.Equals(Path.GetFullPath(first).TrimEnd('\\', '/'), Path.GetFullPath(second).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a file extension to its application name, ignoring case and a leading dot. For example,
    /// ".MAX" gives "3ds Max", and an unlisted "fbx" gives "FBX".
    /// </summary>
    static string RecordedFormat(string format) => format.ToLowerInvariant().TrimStart('.') switch
    {
        "max" => "3ds Max", "blend" => "Blender", "skp" => "SketchUp", "dwg" => "AutoCAD", "3dm" => "Rhino",
        var other => other.ToUpperInvariant()
    };

    RoomSetup ReadRoomSetup()
    {
        // "From drawing" keeps the open project's unit, or Feet when no project is open. Any other
        // choice is normalized before the heights are parsed in it.
        var units = Choice(Units) == "From drawing" ? project?.RoomSetup.Units ?? "Feet" : ProjectUnits.Normalize(Choice(Units));
        var setup = new RoomSetup
        {
            Units = units,
            WallHeight = RoomSetup.ParseHeight(WallHeightBox.Text, units, "Wall height"),
            LintelLevel = RoomSetup.ParseHeight(LintelBox.Text, units, "Lintel level"),
            SillLevel = RoomSetup.ParseHeight(SillBox.Text, units, "Window sill"),
            KitchenSillLevel = RoomSetup.ParseHeight(KitchenSillBox.Text, units, "Kitchen window sill"),
            KitchenSillConfigured = KitchenSillBox.Text.Trim().Length > 0,
            DoorPosition = Choice(DoorChoice)
        };
        // Runs before returning, so a setup that fails validation never reaches a caller.
        setup.Validate();
        return setup;
    }

    /// <summary>
    /// Uses invariant culture with up to six decimals and no trailing zeros. For example, 2.5 gives
    /// "2.5", 3.0 gives "3", and null gives "".
    /// </summary>
    static string HeightText(double? value) => value?.ToString("0.######", CultureInfo.InvariantCulture) ?? "";

    void ShowRoomHeights(RoomSetup setup)
    {
        WallHeightBox.Text = HeightText(setup.WallHeight); LintelBox.Text = HeightText(setup.LintelLevel);
        SillBox.Text = HeightText(setup.SillLevel); KitchenSillBox.Text = HeightText(setup.KitchenSillLevel);
    }

    void LoadProject(string manifest)
    {
        // Opened before any field changes, so if Open throws, the window keeps its previous
        // project.
        var opened = Project.Open(manifest);
        project = opened;
        input = opened.Input;
        storage = Path.GetDirectoryName(opened.Root);
        // An opened project's name, drawing and folder can't be changed here: the name box becomes
        // read-only and both pickers are disabled.
        ProjectName.Text = opened.Name; ProjectName.IsReadOnly = true;
        BrowseInputButton.IsEnabled = FolderButton.IsEnabled = false;
        GenerateButton.IsEnabled = true;
        Heading.Text = ProjectText.Text = opened.Name;
        StorageLabel.Text = opened.Root;
        Select(ProjectType, opened.Type); Select(Units, opened.Units); Select(ModelerChoice, opened.Modeler);
        AiEffortChoice.SelectedItem = AiEffortChoice.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == opened.PlanningEffort) ?? AiEffortChoice.SelectedItem;
        Instructions.Text = opened.Instructions;
        CadAgentCheck.IsChecked = opened.CadAgent;
        // The saved count starts at 1, so a LayoutOptions of 1 selects the first entry.
        LayoutOptionsChoice.SelectedIndex = opened.LayoutOptions - 1;
        kitchenSettings = opened.Kitchen;
        KitchenConfigurationButton.Content = null; KitchenConfigurationButton.IsExpanded = false;
        ShowRoomHeights(opened.RoomSetup);
        Select(DoorChoice, opened.RoomSetup.DoorPosition);
        // A project with no saved space layout starts from the default model contents, not its
        // saved selection.
        LoadSpaceLayout(opened.SpaceLayout, opened.SpaceLayout.Length == 0 ? ModelContents.Defaults : opened.ModelContentsSelection, opened.FloorFinish, opened.RoomFloorFinishes, opened.Staircase);
        // Lists every image under Renders/ChatGPT in all subfolders, or clears the list when that
        // folder doesn't exist.
        RenderHistory.ItemsSource = Directory.Exists(opened.Resolve("Renders/ChatGPT"))
            ? Directory.EnumerateFiles(opened.Resolve("Renders/ChatGPT"), "*.*", SearchOption.AllDirectories).Where(ChatGptRender.IsImage).ToList() : null;
        AddRecent(opened);
        RefreshSessions();
        UpdateAssets();
        UpdateRevisionAttachments();
        RecoverPreviewEdits(opened);
        // Billing recovery runs only when no preview edits were recovered and none are draining.
        if (previewEdits.Count == 0 && !drainingPreviewEdits) RecoverWorkBilling(opened);
        RefreshOutputs();
        UpdateLayoutControls();
    }

    /// <summary>
    /// Because this is async void, its caller can't observe the result. Every exception is caught
    /// here and shown, so none escapes to the dispatcher.
    /// </summary>
    async void RecoverWorkBilling(Project owner)
    {
        try { await WorkBilling.Recover(owner); }
        catch (Exception ex) { ThemedMessageBox.Show(this, ex.Message, "Console3D"); }
    }

    void BuildModelContents(IEnumerable<string> selected)
    {
        var chosen = selected.ToHashSet();
        // The panel and both lookups are cleared first, so calling this again rebuilds them
        // instead of adding duplicates.
        ModelContentsPanel.Children.Clear(); modelContentChecks.Clear(); modelGroups.Clear();
        foreach (var group in ModelContents.Options.GroupBy(SpaceLayouts.Group))
        {
            var items = new StackPanel();
            var expander = new Expander { Header = group.Key, Content = items };
            modelGroups[group.Key] = expander;
            ModelContentsPanel.Children.Add(expander);
            foreach (var option in group)
            {
                // Tag holds the option name; a box starts checked only when that name is in the
                // selected set.
                var check = new CheckBox { Content = option, Tag = option, IsChecked = chosen.Contains(option) };
                check.Click += (_, _) => RefreshScopeControls();
                modelContentChecks.Add(check);
                items.Children.Add(check);
            }
        }
        // Built from the current stairSettings after all groups have been added, so stairSettings
        // must already hold the wanted values when this runs.
        stairSettingsPanel = new StaircaseSettingsPanel(stairSettings);
        ModelContentsPanel.Children.Add(stairSettingsPanel);
        // Runs once after the rebuild so the scope controls match the new boxes even before any
        // click.
        RefreshScopeControls();
    }

    void BuildFloorEditor(Dictionary<string, string>? floors)
    {
        // Null floors become an empty map. A floor finish selection that isn't a string counts as
        // "From drawing". The callback writes the editor's chosen finish back into
        // FloorFinishChoice.
        floorEditor = new FloorFinishEditor(selectedLayout, FloorFinishChoice.SelectedItem as string ?? "From drawing", floors ?? [],
            finish => FloorFinishChoice.SelectedItem = finish);
        FloorEditorHost.Content = floorEditor;
    }

    void UpdateAssets()
    {
        AssetList.Items.Clear();
        foreach (var asset in project?.Assets ?? [])
            AssetList.Items.Add(new ListBoxItem { Content = (asset.Preferred ? "✓ " : "") + asset.Name + " · " + asset.Kind, Tag = asset });
        foreach (var candidate in pendingAssets)
            AssetList.Items.Add(new ListBoxItem { Content = candidate.Display + " · selected", Tag = candidate });
        // The column and its splitter shrink to zero width when the list is empty, which hides the
        // asset pane.
        AssetColumn.Width = new GridLength(AssetList.Items.Count > 0 ? 220 : 0);
        AssetSplitter.Width = AssetList.Items.Count > 0 ? 5 : 0;
    }

    internal void UpdateSidebarAccount() =>
        AccountBriefingText.Text = CustomerAccount.Email is null ? "Not signed in" : CustomerAccount.DisplayName ?? CustomerAccount.Email;

    internal void UpdateBillingBalance(CustomerAccount.BillingState state)
    {
        balanceRevision++;
        // Kept in lastBalanceText so that later offline or retry notices can still show this
        // value.
        CreditBalance.Text = lastBalanceText = CustomerAccount.BalanceText(state);
    }

    void MarkCreditsOffline(string user) => MarkCredits(user, "Offline");

    void MarkCreditsIncomplete(string user) => MarkCredits(user, "Check incomplete · retrying");

    void MarkCredits(string user, string state)
    {
        // Ignores notices for any user other than the one signed in now, so a late result for an
        // earlier account can't overwrite the display.
        if (CustomerAccount.UserId != user) return;
        // With a stored text T, the display becomes T followed by a line "Last confirmed ·
        // Offline". With no stored text, it shows only that the balance is unavailable.
        CreditBalance.Text = lastBalanceText is null ? $"Credit balance unavailable · {state}" : $"{lastBalanceText}\nLast confirmed · {state}";
    }

    void Open2DPreview()
    {
        // Built from the last segment of CurrentRun, so a run path ending in a folder F points to
        // Renders/F/view-01.png. Needs an open project.
        var image = project!.Resolve("Renders/" + Path.GetFileName(project.CurrentRun) + "/view-01.png");
        LayoutDrawingPreview.RefreshSaved(project, project.CurrentRun, image);
        // Opens the image in its default application through the shell.
        Process.Start(new ProcessStartInfo(image) { UseShellExecute = true });
    }

    Task Suggestions()
    {
        var last = project is null ? null : ModelingChat.Read(project).LastOrDefault();
        // Only when the last chat entry needs attention are its details parsed into choice labels.
        // Otherwise the suggestion list is cleared.
        SessionList.ItemsSource = last?.Status == "Needs attention" ? ClarificationChoices.Parse(last.Detail).Select(c => c.Label).ToList() : null;
        return Task.CompletedTask;
    }

    void AlertPendingPlacementDecision()
    {
        // Returns when PendingRun is null or empty.
        if (project?.PendingRun is not { Length: > 0 }) return;
        ApplyButton.Content = "CONTINUE REVIEW";
        StatusText.Text = "A placement decision is waiting. Send with an empty message to continue the review.";
    }

    async Task UndoCorrection(Project owner)
    {
        // Both checks throw before Execute starts, so nothing runs against a project that is no
        // longer open or has nothing to undo.
        if (!ReferenceEquals(project, owner)) throw new IOException("Open this project's preview again.");
        if (RevisionUndo.Read(owner).Count == 0) throw new InvalidOperationException("No saved correction to undo yet.");
        await Execute(async token => { await RevisionUndo.Undo(owner, token); Report("Last correction undone. Previous model restored."); });
        // Runs after Execute completes, so the preview list reflects the restored model.
        RefreshQueuedPreviews();
    }

    async Task RedoCorrection(Project owner)
    {
        if (!ReferenceEquals(project, owner)) throw new IOException("Open this project's preview again.");
        // Same guard order as UndoCorrection, checked against the redo stack.
        if (RevisionUndo.ReadRedo(owner).Count == 0) throw new InvalidOperationException("No undone correction to redo.");
        await Execute(async token => { await RevisionUndo.Redo(owner, token); Report("Correction redone."); });
        RefreshQueuedPreviews();
    }

    void AddCameraChatView(Revision revision, Project snapshot) => new RevisionVersionRow
    {
        versionNumber = project!.History.Where(r => r.Run.Length != 0).ToList().IndexOf(revision) + 1,
        context = new RevisionRowContext { revision = revision, renderer = new ChatHistoryRenderer { host = this, previewSnapshot = snapshot, costs = UsageLedger.Load(snapshot) } }
    }.AddVersionDetails();

    async void CheckSoftwareUpdates(object sender, RoutedEventArgs e)
    {
        try
        {
            // The 20-second timeout and every other failure, including a null response or an
            // unparsable version, end in the catch below as a single message.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var latest = await http.GetFromJsonAsync<SoftwareRelease>(new Uri(CustomerAccount.Configuration.Backend(), "v1/software/latest"))
                ?? throw new IOException("No release information.");
            // An equal version counts as up to date; only a strictly newer one offers the
            // download.
            if (Version.Parse(latest.Version) <= SoftwareUpdates.Installed)
                ThemedMessageBox.Show(this, "ElviTia v" + SoftwareUpdates.Installed.ToString(3) + " is up to date.", "Check updates");
            else if (ThemedMessageBox.Show(this, "Version " + latest.Version + " is available. Download it now?", "Check updates", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(latest.Url) { UseShellExecute = true });
        }
        catch (Exception ex) { ThemedMessageBox.Show(this, "Update check unavailable: " + ex.Message, "Check updates"); }
    }

    /// <summary>
    /// Filled by GetFromJsonAsync, whose web defaults match JSON property names without regard to
    /// case.
    /// </summary>
    sealed record SoftwareRelease(string Version, string Url);

    // ---------------- XAML handlers ----------------

    void CreateProject(object sender, RoutedEventArgs e)
    {
        // Ignored while a job is running.
        if (work != null) return;
        var picker = new Microsoft.Win32.OpenFileDialog { Title = "Choose the drawing for a new project", Filter = ProjectInputs.ImportFilter };
        if (picker.ShowDialog(this) != true) return;
        Try(() =>
        {
            ProjectInputs.Validate(picker.FileName);
            AssignDrawingFolder(picker.FileName);
            // The typed name is used only when it is non-blank and no project is open yet.
            // Otherwise the drawing's file name without extension becomes the project name.
            var created = Project.Create(storage!, ProjectName.Text.Trim().Length > 0 && project == null ? ProjectName.Text : Path.GetFileNameWithoutExtension(picker.FileName), picker.FileName, references);
            // Cleared only after Create succeeds, so a failed creation keeps the chosen references
            // for a retry.
            references.Clear();
            LoadProject(created.Manifest);
            SetBriefVisible(true);
        });
    }

    void OpenProject(object sender, RoutedEventArgs e)
    {
        if (work != null) return;
        // The filter only lets the user pick a project manifest file.
        var picker = new Microsoft.Win32.OpenFileDialog { Title = "Open project", Filter = "ElviTia project|" + Project.ManifestName };
        if (picker.ShowDialog(this) == true) Try(() => LoadProject(picker.FileName));
    }

    void BrowseInput(object sender, RoutedEventArgs e)
    {
        var picker = new Microsoft.Win32.OpenFileDialog { Title = "Choose the drawing", Filter = ProjectInputs.ImportFilter };
        if (picker.ShowDialog(this) != true) return;
        // input changes only after validation passes; a rejected file leaves the previous drawing
        // in place.
        Try(() => { ProjectInputs.Validate(picker.FileName); input = picker.FileName; AssignDrawingFolder(input); });
    }

    void ChooseFolder(object sender, RoutedEventArgs e)
    {
        var picker = new Microsoft.Win32.OpenFolderDialog { Title = "Choose where the project folder is created" };
        if (picker.ShowDialog(this) != true) return;
        // Records the folder and marks it as picked by the user.
        storage = picker.FolderName; projectFolderChosen = true; StorageLabel.Text = storage;
    }

    void ConfigureDelegation(object sender, RoutedEventArgs e)
    {
        SetBriefVisible(true);
        AiEffortChoice.Focus(); AiEffortChoice.IsDropDownOpen = true;
    }

    void ConfigureModelApp(object sender, RoutedEventArgs e)
    {
        SetBriefVisible(true);
        ModelerChoice.Focus(); ModelerChoice.IsDropDownOpen = true;
    }

    void SetUnits(object sender, RoutedEventArgs e) => Try(() =>
    {
        // The room heights are read in the old unit and written back in the new one before saving.
        var setup = ReadRoomSetup();
        // Any tag other than in, ft, mm or cm falls through to Meters.
        Select(Units, (string)((MenuItem)sender).Tag switch { "in" => "Inches", "ft" => "Feet", "mm" => "Millimeters", "cm" => "Centimeters", _ => "Meters" });
        setup = ProjectUnits.Convert(setup, Choice(Units));
        ShowRoomHeights(setup);
        // The unit change is saved only when a project is open and no job is running. Otherwise it
        // stays in the controls.
        if (project != null && work == null) SaveBrief();
    });

    async void OpenAccount(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the payment window closes, and only then is the balance synced
        // again.
        new RazorpayPaymentWindow { Owner = this }.ShowDialog();
        await RefreshSyncedBalance();
    }

    void ExportPack(object sender, RoutedEventArgs e)
    {
        if (project == null) return;
        var picker = new Microsoft.Win32.SaveFileDialog { Title = "Export asset pack", Filter = "Asset pack|*.zip", FileName = project.Name + " assets" };
        if (picker.ShowDialog(this) != true) return;
        Try(() =>
        {
            // The zip is opened in Create mode, which fails if the file already exists, so any
            // file the save dialog agreed to overwrite is removed first.
            File.Delete(picker.FileName);
            using var zip = ZipFile.Open(picker.FileName, ZipArchiveMode.Create);
            // Each entry is named by the asset's project-relative path, which ImportPack later
            // resolves against its extraction folder.
            foreach (var asset in project.Assets) zip.CreateEntryFromFile(project.Resolve(asset.Path), asset.Path);
            // The asset list is written last as assets.json; ImportPack needs it to read a pack
            // back.
            using var list = new StreamWriter(zip.CreateEntry("assets.json").Open());
            list.Write(Json.Encode(project.Assets));
        });
    }

    void ImportPack(object sender, RoutedEventArgs e)
    {
        if (project == null || work != null) return;
        var picker = new Microsoft.Win32.OpenFileDialog { Title = "Import asset pack", Filter = "Asset pack|*.zip" };
        if (picker.ShowDialog(this) != true) return;
        Try(() =>
        {
            // A new GUID folder per import keeps packs from mixing with earlier extractions.
            var folder = Path.Combine(Path.GetTempPath(), "ElviTia-Pack-" + Guid.NewGuid().ToString("N"));
            ZipFile.ExtractToDirectory(picker.FileName, folder);
            var assets = Json.Read<List<ProjectAsset>>(Path.Combine(folder, "assets.json"));
            var candidates = assets.Select(a => new LibraryCandidate(a.Kind, Path.GetFullPath(Path.Combine(folder, a.Path)), a.Name, a.Category)).ToList();
            // Every listed path is checked before any project change, so a pack naming a file such
            // as "../x.obj" is rejected as a whole.
            if (candidates.Any(c => !c.Path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("The asset pack lists files outside the pack.");
            // The lock is held through adding, preferring and saving.
            using var _ = LockForEdit();
            AssetLibrary.Add(project, candidates);
            // The candidates were built from assets in the same order, so index i pairs each
            // candidate with its own pack entry's Preferred flag.
            AssetLibrary.Prefer(project, candidates.Where((c, i) => assets[i].Preferred));
            // Prefer changes categorized assets only; an uncategorized one keeps the pack's flag too.
            foreach (var asset in project.Assets.Where(p => p.Category.Length == 0 && assets.Any(a => a.Preferred && a.Kind == p.Kind && a.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)))) asset.Preferred = true;
            project.Save(); UpdateAssets();
        });
    }

    void EditCommand(RoutedUICommand command, string script)
    {
        // A focused WPF element that accepts the command handles it. Otherwise the script runs in
        // the active web view without being awaited, and nothing happens when there is none.
        if (Keyboard.FocusedElement is IInputElement focused && command.CanExecute(null, focused)) command.Execute(null, focused);
        else ActiveWebView()?.ExecuteScriptAsync(script);
    }

    WebView2? ActiveWebView()
    {
        // Searches the logical tree depth-first and returns the first WebView2 found, or null.
        static WebView2? Find(DependencyObject node) => node as WebView2 ??
            LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>().Select(Find).FirstOrDefault(w => w != null);
        // The selected workspace tab keeps its view in Tag. With no tabs, or a non-element Tag,
        // the result is null.
        return (workspaceTabs?.SelectedItem as TabItem)?.Tag is DependencyObject view ? Find(view) : null;
    }

    void CopyActive(object sender, RoutedEventArgs e) => EditCommand(ApplicationCommands.Copy, "document.execCommand('copy')");

    void CutActive(object sender, RoutedEventArgs e) => EditCommand(ApplicationCommands.Cut, "document.execCommand('cut')");

    void PasteActive(object sender, RoutedEventArgs e) => EditCommand(ApplicationCommands.Paste, "document.execCommand('paste')");

    void SelectAllActive(object sender, RoutedEventArgs e) => EditCommand(ApplicationCommands.SelectAll, "document.execCommand('selectAll')");

    /// <summary>
    /// A cancelled prompt searches for the empty string.
    /// </summary>
    void FindActive(object sender, RoutedEventArgs e) => ActiveWebView()?.ExecuteScriptAsync("window.find(prompt('Find in page') || '')");

    void OpenActiveExternal(object sender, RoutedEventArgs e) =>
        Try(() => { if (ActiveWebView()?.Source is { } page) Process.Start(new ProcessStartInfo(page.ToString()) { UseShellExecute = true }); });

    void ShowHelp(object sender, RoutedEventArgs e) => ThemedMessageBox.Show(this,
        "1 · New: choose a drawing and fill in the brief, then Generate.\n2 · Describe changes in Prompt and Send; Attach adds reference files.\n" +
        "3 · Open Window shows the model; edits made there are queued in the chat.\n4 · Ctrl+Z / Ctrl+Y undo or redo the last correction.\n" +
        "5 · The DXF / Floor Plan tab builds a plan from a DXF/DWG, PDF or image.", "Studio help");

    void ShowPreviewQueue(object sender, RoutedEventArgs e) => ThemedMessageBox.Show(this,
        (previewEdits.Count == 0 ? "No queued edits." : string.Join("\n", previewEdits.Select(j => j.Status + " · " + CustomerCopy.Clean(j.Entry.Text))))
        + (project == null ? "" : $"\n\nCorrections to undo: {RevisionUndo.Read(project).Count} · to redo: {RevisionUndo.ReadRedo(project).Count}"), "Undo queue");

    /// <summary>
    /// Replaces whatever is in the prompt box with the request and sends it through the normal send
    /// path. Without an open project it only posts a status message.
    /// </summary>
    void PassRevision(string request, object sender, RoutedEventArgs e)
    {
        if (project == null) { StatusText.Text = "Open a project first."; return; }
        RevisionInput.Text = request;
        ApplyChange(sender, e);
    }

    /// <summary>
    /// Each of these fixed requests is sent exactly like a typed prompt, so they are billed and
    /// queued the same way.
    /// </summary>
    void BlenderCleanup(object sender, RoutedEventArgs e) => PassRevision("Blender Cleanup: merge duplicate vertices, remove loose and zero-area geometry, recalculate normals. Keep every object, dimension and material.", sender, e);

    void RefineTopology(object sender, RoutedEventArgs e) => PassRevision("Enhanced geometry refinement: refine topology and bevel visible edges where needed. Keep every object, dimension and material.", sender, e);

    void ApplyPlannedFix(object sender, RoutedEventArgs e) => PassRevision("Apply colour/texture repair: fix missing, stretched or wrong colours and textures. Keep geometry unchanged.", sender, e);

    void MeasureSketch(object sender, RoutedEventArgs e) => PassRevision("Measurements and construction method: check the model's dimensions against the drawing and describe the construction method.", sender, e);

    void NormalizeTexture(object sender, RoutedEventArgs e) => PassRevision("Seamless texture ground pass: make the ground and floor textures seamless with consistent scale. Keep geometry unchanged.", sender, e);

    void OpenPromptOptions(object sender, RoutedEventArgs e)
    {
        // A new menu is built on every click and anchored to the clicked element. The sender must
        // be a UIElement, or the cast throws.
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
        foreach (var (header, action) in new (string, RoutedEventHandler)[]
            { ("Attach reference files…", AttachRevisionFiles), ("ChatGPT renderer…", OpenChatGptRender), ("Colour/texture repair", ApplyPlannedFix), ("Working drawings…", OpenDirectWorkingDrawings) })
        {
            var item = new MenuItem { Header = header };
            item.Click += action;
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    string SessionFolder => project!.Resolve("Chat/Sessions");

    /// <summary>
    /// "Current chat" is always at index 0, followed by archived thread names sorted by name. For
    /// the timestamp names ArchiveChat gives, that order puts the oldest first.
    /// </summary>
    void RefreshSessions() => ChatCombo.ItemsSource = project == null ? null :
        new[] { "Current chat" }.Concat(Directory.Exists(SessionFolder) ? Directory.EnumerateFiles(SessionFolder, "*.json").Select(Path.GetFileNameWithoutExtension).Order()! : []).ToList();

    void ArchiveChat()
    {
        var current = project!.Resolve("Chat/modeling-messages.json");
        Directory.CreateDirectory(SessionFolder);
        // The archive name is local time to the millisecond. With no current chat file nothing is
        // moved, but the sessions folder is still created.
        if (File.Exists(current)) File.Move(current, Path.Combine(SessionFolder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".json"));
    }

    void NewSession(object sender, RoutedEventArgs e)
    {
        // Blocked while a job runs or preview edits are queued, since both may still write to the
        // current chat.
        if (project == null || work != null || previewEdits.Count > 0) return;
        Try(() => { using (LockForEdit()) ArchiveChat(); RefreshSessions(); RefreshOutputs(); });
    }

    void ChatSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 is the live chat, and -1 occurs after RefreshSessions resets the list; both are
        // ignored, so the refresh below doesn't start another swap.
        if (project == null || work != null || previewEdits.Count > 0 || ChatCombo.SelectedIndex < 1) return;
        var chosen = Path.Combine(SessionFolder, ChatCombo.SelectedItem + ".json");
        Try(() =>
        {
            // The picked archive is moved to a temp name first, then the current chat is archived,
            // then the picked file becomes the current chat. After the swap the picked thread
            // leaves the archive list and the old current chat appears in it.
            using (LockForEdit()) { var moved = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); File.Move(chosen, moved); ArchiveChat(); File.Move(moved, project.Resolve("Chat/modeling-messages.json")); }
            RefreshSessions(); RefreshOutputs();
        });
    }

    void DeleteSession(object sender, RoutedEventArgs e)
    {
        if (project == null || work != null || previewEdits.Count > 0) return;
        // A picked thread is loaded as the current chat, so with no archived thread selected Delete removes the current one.
        var name = ChatCombo.SelectedIndex < 1 ? "Current chat" : (string)ChatCombo.SelectedItem;
        var file = ChatCombo.SelectedIndex < 1 ? project.Resolve("Chat/modeling-messages.json") : Path.Combine(SessionFolder, name + ".json");
        // Nothing is deleted unless the user answers Yes.
        if (ThemedMessageBox.Show(this, "Delete the chat thread " + name + "?", "Delete chat", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        Try(() => { using (LockForEdit()) File.Delete(file); RefreshSessions(); RefreshOutputs(); });
    }

    /// <summary>
    /// Selects the third dock tab.
    /// </summary>
    void ShowDetailedWork(object sender, RoutedEventArgs e) => DockTabs.SelectedIndex = 2;

    void InspectActiveChatStep(object sender, RoutedEventArgs e) =>
        ThemedMessageBox.Show(this, ActiveProgressText.Text + "\n\n" + StatusText.Text + (project == null ? "" : "\n\nProject folder: " + project.Root), "Active pipeline step");

    void ContinueInBackground(object sender, RoutedEventArgs e)
    {
        // Only hides the activity panel; the running pipeline is not stopped.
        ChatActivity.Visibility = Visibility.Collapsed;
        StatusText.Text = "The pipeline continues in the background. Progress stays in the top bar.";
    }

    async void RefreshPipelineAnswers(object sender, RoutedEventArgs e) => await Suggestions();

    ListBoxItem? SelectedAsset(object sender) =>
        (((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget as ListBox ?? AssetList).SelectedItem as ListBoxItem;

    void GenerateAsset(object sender, RoutedEventArgs e)
    {
        if (project == null || SelectedAsset(sender)?.Tag is not ProjectAsset asset) return;
        var path = project.Resolve(asset.Path);
        // Image assets are attached as revision files first. Other kinds are only named in the
        // request. If attaching fails, the request below is still sent.
        if (RevisionFiles.IsImage(path)) Try(() => { using (LockForEdit()) { RevisionFiles.Add(project, [path]); project.Save(); } UpdateRevisionAttachments(); });
        // A "texture" tag asks for a texture; any other tag asks for a 3D model.
        PassRevision((string)((MenuItem)sender).Tag == "texture"
            ? "Generate a new seamless texture from the attached reference " + asset.Name + "."
            : "Generate a new 3D model from the attached reference " + asset.Name + ".", sender, e);
    }

    void TogglePreferred(object sender, RoutedEventArgs e)
    {
        if (project == null || work != null || SelectedAsset(sender)?.Tag is not ProjectAsset asset) return;
        Try(() => { using (LockForEdit()) { asset.Preferred = !asset.Preferred; project.Save(); } UpdateAssets(); });
    }

    void DeleteAsset(object sender, RoutedEventArgs e)
    {
        // Pending candidates exist only in memory, so they are removed even without a project or
        // while a job runs.
        if (SelectedAsset(sender)?.Tag is LibraryCandidate candidate) { pendingAssets.Remove(candidate); UpdateAssets(); return; }
        if (project == null || work != null || SelectedAsset(sender)?.Tag is not ProjectAsset asset) return;
        Try(() => { using (LockForEdit()) { project.Assets.Remove(asset); project.Save(); } UpdateAssets(); });
    }

    void PreviewAsset(object sender, MouseButtonEventArgs e) => Try(() =>
    {
        // Project assets are resolved against the project root, while candidates already carry
        // absolute paths.
        var path = SelectedAsset(sender)?.Tag switch { ProjectAsset a when project != null => project.Resolve(a.Path), LibraryCandidate c => c.Path, _ => null };
        if (path != null) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    });

    void OpenRender(object sender, MouseButtonEventArgs e) =>
        Try(() => { if (RenderHistory.SelectedItem is string path) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); });

    void OpenDrawingOutput(object sender, MouseButtonEventArgs e) => Try(() =>
    {
        // The selected row index is used directly as an index into project.History. An entry with
        // an empty Run opens nothing.
        if (project != null && PlanHistory.SelectedIndex >= 0 && project.History[PlanHistory.SelectedIndex].Run is { Length: > 0 } run)
            Process.Start(new ProcessStartInfo(project.Resolve(run)) { UseShellExecute = true });
    });

    void AttachDxfPlanFile(object sender, RoutedEventArgs e)
    {
        var picker = new Microsoft.Win32.OpenFileDialog { Title = "Open DXF/DWG plan, image or PDF", Filter = "Plans|*.dxf;*.dwg;*.pdf;*.png;*.jpg;*.jpeg;*.webp" };
        if (picker.ShowDialog(this) != true) return;
        // Only the path is kept; the file is not copied until GenerateDxfPlan attaches it.
        dxfDrawing = picker.FileName;
        DrawingFileText.Text = dxfDrawing;
    }

    void PlacementChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null check guards against this handler running before that control is created. Top
        // alignment is enabled only for placement entries 0 and 4.
        if (DxfTopAlignment != null) DxfTopAlignment.IsEnabled = ((ComboBox)sender).SelectedIndex is 0 or 4;
    }

    void GenerateDxfPlan(object sender, RoutedEventArgs e)
    {
        if (dxfDrawing == null) { ExtractionText.Text = "Open a DXF/DWG plan, image or PDF first."; return; }
        // Corners, the keep-original clause and interior notes are added only when filled or
        // checked. For example, width 10, length 12 and Meters with no corners gives "Footprint 10
        // × 12 Meters." followed by the other choices.
        var request = $"Build a plan from {Path.GetFileName(dxfDrawing)} with Blender plan extraction. Footprint {DxfWidth.Text} × {DxfLength.Text} {Choice(DxfFootprintUnits)}"
            + (DxfCorners.Text.Length > 0 ? $", {DxfCorners.Text} corners" : "") + $". {Choice(DxfTopAlignment)}. {Choice(DxfTraceStyle)}. Level: {Choice(DxfReferenceLevel)}; placement: {Choice(DxfPlacement)}. "
            + $"Output: {Choice(DxfRenderMode)}." + (DxfPreserveOriginal.IsChecked == true ? " Keep the original render/object transform; retained stairs are covered and edited, never duplicated." : "")
            + (DxfNotes.Text.Trim().Length > 0 ? " Interior: " + DxfNotes.Text.Trim() : "");
        // With no project, the plan becomes the drawing and brief of a new generation. The name is
        // taken from the file when none was typed.
        if (project == null)
        {
            input = dxfDrawing; AssignDrawingFolder(dxfDrawing);
            if (ProjectName.Text.Trim().Length == 0) ProjectName.Text = Path.GetFileNameWithoutExtension(dxfDrawing);
            Instructions.Text = request;
            Generate(sender, e);
            return;
        }
        var attached = false;
        // attached is set only at the end of the Try body, so a failed attach leaves it false and
        // no request is sent.
        Try(() => { using (LockForEdit()) { RevisionFiles.Add(project, [dxfDrawing]); project.Save(); } UpdateRevisionAttachments(); attached = true; });
        if (attached) PassRevision(request, sender, e);
    }

    void GenerateFromDxf(object sender, RoutedEventArgs e)
    {
        StudioTabs.SelectedIndex = 1;
        // Opens the picker only when no plan file is chosen yet; it does not generate anything.
        if (dxfDrawing == null) AttachDxfPlanFile(sender, e);
    }

    void GenerateFromBlender(object sender, RoutedEventArgs e)
    {
        // If the modeler list has no "Blender" entry, Select keeps the current modeler, and the
        // plan is built with that one.
        Select(ModelerChoice, "Blender");
        GenerateDxfPlan(sender, e);
    }
}
