using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ElviTia;

public partial class MainWindow
{
    readonly Queue<PreviewQueuedEdit> previewEdits = new();
    /// <summary>Every job queued in this session or read back from the queue file, finished ones included; saved per owner as the queue file.</summary>
    readonly List<PreviewQueuedEdit> previewEditJournal = [];
    readonly List<(ModelPreviewWindow Window, Project Project)> previewEditWindows = [];
    int capturingPreviewEdits;
    bool drainingPreviewEdits;
    DateTime lastNumericPreviewEdit;
    DispatcherTimer? pendingPreviewRefresh;
    CancellationTokenSource? chatPreviewWork;
    /// <summary>The job and numeric batch the drain is running; the Submit methods apply them.</summary>
    PreviewQueuedEdit? drainingJob;
    List<PreviewQueuedEdit> drainingBatch = [];
    readonly TextBox instructionBox = new();
    readonly CustomerWorkSession _session = new();
    string? creditReadStamp;
    Project? workProject, progressOwner;
    ModelPreviewWindow? workDestination;
    readonly WorkTimingPanel WorkTiming = new();
    readonly List<PreviewOutput> outputs = [];
    string? currentModelingRunId => project?.CurrentRun;

    sealed class PreviewOutput
    {
        public required ModelPreviewWindow Window;
        public ModelingChatEntry? Entry;
    }

    private sealed partial class PreviewCaptureHandlers
    {
        public MainWindow Host = null!;
        public Project owner = null!;
        public ModelPreviewWindow window = null!;
        public Predicate<ValueTuple<ModelPreviewWindow, Project>>? MatchProjectPreview;
        public Func<CancellationToken, Task>? UndoRevisionWork;
        public Func<PreviewQueuedEdit, bool>? BoundaryResizeFilter, OwnerEditFilter;
    }

    /// <summary>The preview shows this window's work timing while its project owns the progress, until it closes.</summary>
    void ConnectWorkProgress(ModelPreviewWindow window, Project owner)
    {
        var context = new ProgressRefreshContext { window = window, mainWindow = this, owner = owner };
        WorkTiming.Changed += context.PushWorkProgress;
        window.Closed += context.DetachWorkProgress;
        context.PushWorkProgress();
    }

    void AddReserveCoins(ReserveCoinsNotice reserve) => AddMessage(reserve.Message, false);

    static ReserveCoinsScope ReserveNotices(Project owner, ModelingChatEntry entry) =>
        new(notice => { notice.TaskId = entry.Id; ReserveCoinsNotice.Save(owner, notice); return Task.CompletedTask; });

    void DrainPreviewEditQueue() => Dispatcher.BeginInvoke(new Action(() => _ = DrainPreviewEdits()));

    /// <summary>Mirrors the open previews of the current project, newest last.</summary>
    void RecreatePreview()
    {
        outputs.RemoveAll(o => !previewEditWindows.Any(p => ReferenceEquals(p.Window, o.Window) && ReferenceEquals(p.Project, project)));
        foreach (var (window, owner) in previewEditWindows)
            if (ReferenceEquals(owner, project) && window.IsDocumentOpen && !outputs.Any(o => ReferenceEquals(o.Window, window)))
                outputs.Add(new PreviewOutput { Window = window });
    }

    void RefreshOutputs(bool rebuildChat)
    {
        if (rebuildChat) RefreshOutputs();
        RecreatePreview();
    }

    // ---------------- Queue engine: every kind of queued edit saves a new run through ApplyQueuedPreviewJob ----------------

    Task SubmitLocalKitchen(LocalKitchenRequest request, PreviewQueuedEdit job, CancellationToken token) => SubmitQueued(job, token);

    Task SubmitLocalMove(PreviewQueuedEdit job, CancellationToken token) => SubmitQueued(job, token);

    Task RunLocalTexture(PreviewQueuedEdit job) => SubmitQueued(job, work?.Token ?? CancellationToken.None);

    /// <summary>
    /// Runs the job being drained, whose text the drain put in the instruction box: a model
    /// replacement when aiEdit is false, otherwise a texture file or an AI edit.
    /// </summary>
    Task SubmitModel(bool aiEdit) => SubmitQueued(drainingJob ?? throw new IOException("No queued edit is running."), work?.Token ?? CancellationToken.None);

    async Task SubmitQueued(PreviewQueuedEdit job, CancellationToken token)
    {
        var batch = ReferenceEquals(drainingJob, job) ? drainingBatch : [job];
        (workProject, progressOwner) = (job.Owner, job.Owner);
        workDestination = previewEditWindows.FirstOrDefault(p => ReferenceEquals(p.Project, job.Owner)).Window;
        WorkTiming.Begin("Model edit", batch.Count);
        var done = false;
        try { using var reserve = ReserveNotices(job.Owner, job.Entry); await ApplyQueuedPreviewJob(job, batch, token); done = true; }
        finally { WorkTiming.Finish(done); (workProject, workDestination) = (null, null); }
        RecreatePreview();
    }

    /// <summary>AI edits of the queue (reference redesigns, wall additions, elevations, window options, custom storage).</summary>
    Task RunReferenceEdit(PreviewQueuedEdit job, CancellationToken token) => RunEditJob(job, token);

    Task<Scene> ReviewDraft(PreviewQueuedEdit job, Scene draft, CancellationToken token) =>
        new EditJobContext { host = this, job = job }.ReviewDraft(draft, token);

    // ---------------- Capture: each preview request becomes a queued job ----------------

    void ConnectPreviewHandlers(ModelPreviewWindow window, Project owner)
    {
        var handlers = new PreviewCaptureHandlers { Host = this, owner = owner, window = window };
        window.LocalKitchenRequested = handlers.RunLocalKitchenCapture;
        window.DrawingResizeRequested = handlers.ResizeModelAndRefresh;
        window.DrawingUndoRequested = handlers.UndoEditAndRefresh;
        window.WindowOptionRequested = handlers.RunWindowOption;
        window.MarkedStorageRequested = handlers.RunMarkedStorage;
        window.WallAdditionRequested = handlers.RunWallAddition;
        window.ElevationRequested = handlers.RunElevation;
        window.ReferenceRequested = handlers.RunReferenceCapture;
        window.OpeningResizeRequested = handlers.RunOpeningResize;
        window.ObjectMoveRequested = handlers.RunObjectMove;
        window.PlanMoveRequested = handlers.RunPlanMove;
        window.EditRequested = handlers.RunPreviewEdit;
        window.RenderRealisticPreviewRequested = handlers.OpenRealisticPreview;
        window.Closed += handlers.OnPreviewWindowClosed;
    }

    /// <summary>Saves the chat entry as Queued, then queues the job.</summary>
    void QueueCaptured(PreviewQueuedEdit job)
    {
        var chat = ModelingChat.Read(job.Owner!);
        chat.Add(job.Entry);
        Json.Save(job.Owner!.Resolve("Chat/modeling-messages.json"), chat);
        EnqueuePreviewEdit(job);
        AddSentMessage(job.Entry);
    }

    PreviewQueuedEdit CapturedJob(Project owner, Scene before, string[] ids, string text) => new()
    {
        Owner = owner, TargetIds = ids, Before = before.Objects.Where(o => ids.Contains(o.Id)).ToList(),
        Entry = new ModelingChatEntry { SentAt = DateTime.UtcNow, Text = text, Status = "Queued", HistoryCount = owner.History.Count }
    };

    /// <summary>Objects of after that exist in before with any difference.</summary>
    static List<SceneObject> ChangedObjects(Scene before, Scene after) =>
        after.Objects.Where(o => before.Objects.FirstOrDefault(b => b.Id == o.Id) is { } b && Json.Encode(b) != Json.Encode(o)).ToList();

    Task CaptureLocalKitchen(ModelPreviewWindow window, Project owner, LocalKitchenRequest request) =>
        CaptureLocalKitchen(window.MoveSnapshot() ?? Json.Read<Scene>(owner.Resolve(owner.CurrentRun + "/scene.json")), owner, request);

    /// <summary>
    /// Builds the kitchen edit once on current as a check; the objects it changes or removes are the
    /// job's targets, so the drain refuses it if they change meanwhile.
    /// </summary>
    async Task CaptureLocalKitchen(Scene current, Project owner, LocalKitchenRequest request)
    {
        if (!ReferenceEquals(project, owner)) throw new IOException("Project changed. Open its preview again before editing.");
        ModelPlacement.CheckProject(owner);
        if (LocalKitchenLibrary.Cards.Any(c => c.Name == request.Design && c.Kind is "tallmicro" or "talloven" or "tallboth")) TallApplianceFaces.Attach(owner, request);
        var result = await Task.Run(() => LocalKitchenLibrary.Create(current, request));
        // The selected front stays a target even when unchanged, so billing can tell its cabinet kind.
        var ids = current.Objects.Where(o => o.Id == request.FrontId || result.Objects.FirstOrDefault(r => r.Id == o.Id) is not { } r || Json.Encode(r) != Json.Encode(o)).Select(o => o.Id).ToArray();
        var job = CapturedJob(owner, current, ids, "Kitchen: " + (request.Design.Length > 0 ? request.Design : "library edit"));
        job.LocalKitchen = request;
        if (WorkBilling.Category(job) != null) await CustomerWorkAccess.RequireAsync(1, "editing the kitchen");
        // The credit check awaits, so the project may have changed or closed in the meantime.
        if (!ReferenceEquals(project, owner)) throw new IOException("Project changed. Open its preview again before editing.");
        // The preview may chain further kitchen edits while the run stays this one.
        owner.CurrentKitchenRun = owner.CurrentRun;
        QueueCaptured(job);
    }

    /// <summary>Moves every selected object by delta (mm); the move is checked before it is queued.</summary>
    Task CaptureObjectMove(Project owner, string[] ids, double[] delta, string run, Scene? snapshot)
    {
        if (!ReferenceEquals(project, owner)) throw new IOException("Open this project's preview again.");
        ModelPlacement.CheckProject(owner);
        var current = snapshot ?? Json.Read<Scene>(owner.Resolve(run + "/scene.json"));
        // Windows and doors slide along their wall with their opening; other objects move by delta.
        var openings = OpeningGeometry.Groups(current, ids).Where(g => g.Name is "Window" or "Door").ToList();
        var moved = OpeningGeometry.Move(current, ids, delta, openings);
        var changed = ChangedObjects(current, moved);
        var targets = ids.Union(changed.Select(o => o.Id)).ToArray();
        if (openings.Count > 0) OpeningGeometry.Validate(current, moved, targets);
        else PreviewObjectMove.Validate(current, moved, targets);
        var job = CapturedJob(owner, current, targets, $"Move {ids.Length} object(s)");
        job.MovedObjects = changed;
        job.OpeningChange = openings.Count > 0;
        QueueCaptured(job);
        return Task.CompletedTask;
    }

    /// <summary>edges: left, right, bottom and top changes of the opening in mm.</summary>
    Task CaptureOpeningResize(Project owner, string[] ids, double[] edges, string run, Scene? snapshot)
    {
        if (!ReferenceEquals(project, owner)) throw new IOException("Open this project's preview again.");
        ModelPlacement.CheckProject(owner);
        var current = snapshot ?? Json.Read<Scene>(owner.Resolve(run + "/scene.json"));
        var resized = OpeningGeometry.Change(current, ids, edges[0], edges[1], edges[2], edges[3]);
        OpeningGeometry.Validate(current, resized, ids);
        var changed = ChangedObjects(current, resized);
        var job = CapturedJob(owner, current, changed.Select(o => o.Id).ToArray(), "Resize opening");
        job.MovedObjects = changed;
        job.OpeningChange = true;
        QueueCaptured(job);
        return Task.CompletedTask;
    }

    async Task CapturePlanMove(ModelPreviewWindow window, Project owner, string[] ids, string run)
    {
        if (!ReferenceEquals(project, owner)) throw new IOException("Open this project's preview again.");
        capturingPreviewEdits++;
        try
        {
            ModelPlacement.CheckProject(owner);
            var current = window.MoveSnapshot() ?? Json.Read<Scene>(owner.Resolve(run + "/scene.json"));
            var review = new PlacementReviewWindow(owner, current, ids.Length == 1 ? ids[0] : null, ids) { Owner = window.DialogOwner };
            review.ConfigureMoveOnly(ids[0]);
            if (review.ShowDialog() != true) return;
            LocalPlanMove.Validate(current, review.ResultScene, ids);
            var job = CapturedJob(owner, current, ids, $"Move {ids.Length} model(s) in plan");
            job.MovedObjects = review.ResultScene.Objects.Where(o => ids.Contains(o.Id)).ToList();
            QueueCaptured(job);
        }
        finally
        {
            capturingPreviewEdits--;
            DrainPreviewEditQueue();
        }
        await Task.CompletedTask;
    }

    /// <summary>Copies the chosen reference image into references/ and queues an AI redesign of the selection.</summary>
    async Task CaptureReferenceEdit(ModelPreviewWindow window, Project owner, string[] ids, string run)
    {
        EnsureDrawingReady(window, owner, run);
        capturingPreviewEdits++;
        try
        {
            var current = Json.Read<Scene>(owner.Resolve(run + "/scene.json"));
            ids = ids.SelectMany(id => PreviewSelection.Group(current, id)).Distinct().ToArray();
            var targets = ids.Select(id => current.Objects.Single(o => o.Id == id)).ToList();
            var dialog = new OpenFileDialog { Title = "Choose reference image", Filter = "Reference images|*.jpg;*.jpeg;*.png" };
            if (dialog.ShowDialog(window.DialogOwner) != true) return;
            await CustomerWorkAccess.RequireAsync(1, "assigning references");
            var reference = "references/" + Guid.NewGuid().ToString("N") + Path.GetExtension(dialog.FileName);
            Directory.CreateDirectory(owner.Resolve("references"));
            File.Copy(dialog.FileName, owner.Resolve(reference));
            var job = CapturedJob(owner, current, ids, PreviewReferenceDesign.Instruction(targets));
            job.ReferenceDesign = true;
            job.Source = owner.Resolve(reference);
            job.SourceStamp = WorkingModel.Stamp(job.Source);
            job.Entry.Attachments = [reference];
            QueueCaptured(job);
        }
        finally
        {
            capturingPreviewEdits--;
            DrainPreviewEditQueue();
        }
    }

    /// <summary>
    /// notes starting "builtin:" carry a library covering (blinds, curtains, pelmet); any other
    /// action is an AI window redesign with the notes as details.
    /// </summary>
    async Task CaptureWindowOption(ModelPreviewWindow window, Project owner, string[] ids, string action, string notes)
    {
        if (!ReferenceEquals(project, owner)) throw new IOException("Open this project's preview again.");
        ModelPlacement.CheckProject(owner);
        await CustomerWorkAccess.RequireAsync(1, "editing a window");
        var current = window.MoveSnapshot() ?? throw new IOException("Reload the editable preview.");
        var targets = current.Objects.Where(o => ids.Contains(o.Id)).ToList();
        PreviewQueuedEdit job;
        if (notes.StartsWith("builtin:", StringComparison.Ordinal))
        {
            var covering = System.Text.Json.JsonSerializer.Deserialize<WindowCoveringRequest>(notes["builtin:".Length..], Json.Options)!;
            WindowCoveringLibrary.Create(current, covering);
            job = CapturedJob(owner, current, ids, action + " · built-in");
            job.WindowCovering = covering;
        }
        else
        {
            job = CapturedJob(owner, current, ids, action + " on the selected window (" + string.Join(", ", ids) + ")" + (notes.Length > 0 ? ". Details: " + notes : ""));
            job.ReferenceDesign = true;
        }
        job.WindowAction = action;
        if (!ReferenceEquals(project, owner)) throw new IOException("Project changed. Open its preview again.");
        QueueCaptured(job);
    }

    /// <summary>The realistic preview image of the run is saved with its views, then ChatGPT Render opens for it.</summary>
    async Task OpenRealisticPreviewRender(Project owner, string run, RenderImage image)
    {
        if (!ReferenceEquals(project, owner) || owner.CurrentRun != run) throw new IOException("The model changed. Open a fresh realistic preview.");
        await CurrentViewRender.SaveAsync(owner, run, image);
        if (!await CustomerWorkAccess.Ensure(this, 50)) return;
        var snapshot = Project.Open(owner.Manifest);
        OpenWorkspaceTab($"render:{snapshot.Manifest}", $"ChatGPT Render - {snapshot.Name}", () => new ChatGptRenderWindow(snapshot));
    }

    /// <summary>Queues deleting the selected objects; DeleteRecovery keeps a copy of them first.</summary>
    internal async Task QueueObjectDelete(Project owner, string[] ids, Func<Scene, Task> recover)
    {
        if (!ReferenceEquals(project, owner)) throw new IOException("Open this project's preview again.");
        ModelPlacement.CheckProject(owner);
        var current = Json.Read<Scene>(owner.Resolve(owner.CurrentRun + "/scene.json"));
        LocalObjectDelete.Create(current, ids);
        var job = CapturedJob(owner, current, ids, "Delete: " + string.Join(", ", current.Objects.Where(o => ids.Contains(o.Id)).Select(o => o.Label)));
        job.DeleteObjects = true;
        await recover(current);
        if (!ReferenceEquals(project, owner)) throw new IOException("Project changed. Open its preview again.");
        QueueCaptured(job);
    }
}
