/*
 * Turns edits requested from 3D preview windows into queued jobs and runs them one at a time. Each
 * Capture method checks that its project is still the open one and builds a PreviewQueuedEdit. It
 * saves a chat entry to Chat/modeling-messages.json and calls EnqueuePreviewEdit, which journals
 * the job to Chat/preview-edit-queue.json and schedules DrainPreviewEdits on the dispatcher. The
 * drain shares the previewEdits queue, the drainingPreviewEdits flag, the capturingPreviewEdits
 * counter and the work field with the undo, redo and refresh paths, and it starts nothing while
 * any of them is busy. After a restart, RecoverPreviewEdits and AddPendingLocalEdits rebuild state
 * from the journal.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;

namespace ElviTia;
public partial class MainWindow
{
    void ModelUndoKeyDown(object sender, KeyEventArgs e)
    {
        // Acts only while the first workspace tab is selected; a null workspaceTabs gives null !=
        // 0, which is true, so the key is ignored. Any key matching neither the undo nor the redo
        // shortcut is also left unhandled.
        if (workspaceTabs?.SelectedIndex != 0 || (!ModelUndoShortcut.Matches(e) && !ModelUndoShortcut.RedoMatches(e))) return;
        e.Handled = true;
        // Y is taken as redo; every other matching key, including the undo shortcut, runs undo.
        if (e.Key == Key.Y) RedoCorrection(this, new RoutedEventArgs());
        else UndoCorrection(this, new RoutedEventArgs());
    }
    void ModelItemsMouseWheel(object sender, MouseWheelEventArgs e)
        => NestedScroll.HandOff(sender, e);

    /// <summary>
    /// Accepted only for the open project whose current modeler is Blender.
    /// </summary>
    Task CaptureObjectTransform(ModelPreviewWindow window, Project owner, ObjectTransformRequest request)
    {
        if (!ReferenceEquals(project, owner) || owner.CurrentModeler != "Blender") throw new IOException("Open this Blender project's preview again.");
        ModelPlacement.CheckProject(owner);
        // The edit is built from the window's live move snapshot, not the saved scene.json, so it
        // reflects what the preview currently shows.
        var current = window.MoveSnapshot() ?? throw new IOException("Reload preview.");
        // The result is discarded; it runs on the snapshot before anything is written, so if it
        // throws, no chat entry or journal row is created.
        ObjectTransformEdit.Create(current, request);
        // For Rotate 90, Scale 1.25 and Mirror, the text becomes "Object group · Mirror horizontal
        // · Rotate 90 degrees / Scale 125%". A pelmet width request replaces the whole text with
        // the pelmet label.
        var entry = new ModelingChatEntry
        {
            SentAt = DateTime.UtcNow,
            Text = request.PelmetWidth is { } pelmet ? $"Resize pelmet width · left/right sides" : (request.TextureOnly ? "Image / texture" : "Object group") + (request.Mirror ? " · Mirror horizontal" : "") + $" · Rotate {request.RotateDegrees:0.##} degrees / Scale {request.Scale * 100:0.##}%",
            Status = "Queued", HistoryCount = owner.History.Count
        };
        // Before holds the snapshot objects whose ids are in request.Ids. An id that is not in the
        // snapshot is simply absent from the list.
        var job = new PreviewQueuedEdit
        {
            Owner = owner, ObjectTransform = request, TargetIds = request.Ids,
            Before = current.Objects.Where(o => request.Ids.Contains(o.Id)).ToList(), Entry = entry
        };
        // The entry is saved to the chat file before enqueueing because UpdateQueuedChat finds it
        // by id and does nothing if it is missing.
        var chat = ModelingChat.Read(owner);
        chat.Add(entry);
        Json.Save(owner.Resolve("Chat/modeling-messages.json"), chat);
        // Nothing is awaited here; EnqueuePreviewEdit schedules the drain, so the edit runs after
        // this call returns.
        EnqueuePreviewEdit(job);
        AddSentMessage(entry);
        return Task.CompletedTask;
    }

    void OwnerApiSettings(object sender, RoutedEventArgs e)
    {
        SettingsPopup.IsOpen = false;
        // The settings window opens only when the owner API is enabled, but the popup closes in
        // either case.
        if (OwnerApi.Enabled) new OwnerApiWindow { Owner = this }.ShowDialog();
    }

    async Task CaptureAddOpening(Project owner, AddOpeningRequest request, string run)
    {
        // The project is checked twice, here and after the awaits below, because the user can
        // switch projects while credits are checked or the opening is built.
        if (!ReferenceEquals(project, owner)) throw new IOException("Open this project's preview again.");
        // Requires one unit of work credit before anything is built or queued.
        if (!await CustomerWorkAccess.Ensure(this, 1)) throw new IOException("Sign in with available credits before adding a window.");
        ModelPlacement.CheckProject(owner);
        // Works from the saved scene.json of the given run, not from the preview's live snapshot.
        var original = Json.Read<Scene>(owner.Resolve(run + "/scene.json"));
        // Runs on a thread-pool thread and its result is discarded, so a throw here stops the
        // request before anything is queued.
        await Task.Run(() => AddOpening.Create(original, request));
        if (!ReferenceEquals(project, owner)) throw new IOException("Project changed. Open its preview again.");
        // The job targets the wall objects that AddOpening.Hosts returns, and Before captures
        // those hosts as they are in the run's scene.
        var ids = AddOpening.Hosts(original, request);
        var entry = new ModelingChatEntry
        {
            SentAt = DateTime.UtcNow,
            Text = request.FillExistingGap ? "Fit window in existing opening" : $"Add {request.Kind} and cut its wall opening",
            Status = "Queued", HistoryCount = owner.History.Count
        };
        var job = new PreviewQueuedEdit
        {
            Owner = owner,
            OpeningCreation = request,
            TargetIds = ids,
            Before = original.Objects.Where(o => ids.Contains(o.Id)).ToList(),
            Entry = entry
        };
        var chat = ModelingChat.Read(owner);
        chat.Add(entry);
        Json.Save(owner.Resolve("Chat/modeling-messages.json"), chat);
        EnqueuePreviewEdit(job);
        AddSentMessage(entry);
        // EnqueuePreviewEdit has already scheduled a drain; this second request returns at once if
        // a drain is already running.
        AddAssistant("Queued: " + entry.Text);
        Dispatcher.BeginInvoke(new Action(() => _ = DrainPreviewEdits()));
    }

    Task CaptureTextureRemoval(ModelPreviewWindow window, Project owner, string[] ids)
    {
        if (!ReferenceEquals(project, owner)) throw new IOException("Open this project's preview again.");
        ModelPlacement.CheckProject(owner);
        var current = window.MoveSnapshot() ?? throw new IOException("Reload the editable preview.");
        // Applied to the snapshot before queueing, so if it throws, nothing is recorded.
        LocalTextureEdit.Remove(current, ids);
        // Object labels are joined with ", " for the chat text, for example "Remove texture ·
        // restore default: Sofa, Rug".
        var names = string.Join(", ", current.Objects.Where(o => ids.Contains(o.Id)).Select(o => o.Label));
        var entry = new ModelingChatEntry { SentAt = DateTime.UtcNow, Text = "Remove texture · restore default: " + names, Status = "Queued", HistoryCount = owner.History.Count };
        // Texture and RemoveTexture are both set, which routes the job to RunLocalTexture in
        // DrainPreviewEdits.
        var job = new PreviewQueuedEdit { Owner = owner, Texture = true, RemoveTexture = true, TargetIds = ids,
            Before = current.Objects.Where(o => ids.Contains(o.Id)).ToList(), Entry = entry };
        var chat = ModelingChat.Read(owner);
        chat.Add(entry);
        Json.Save(owner.Resolve("Chat/modeling-messages.json"), chat);
        EnqueuePreviewEdit(job);
        AddSentMessage(entry);
        return Task.CompletedTask;
    }

    void EnsureDrawingReady(ModelPreviewWindow window, Project owner, string expected)
    {
        // The open project, its current run and the run shown in the window must all match;
        // otherwise the drawing is from an older model.
        if (!ReferenceEquals(project, owner) || owner.CurrentRun != expected || window.DisplayedRun != expected)
            throw new IOException("The model changed. Refresh the drawing before editing.");
        // Refuses while any model work, drain, queued edit or file-dialog capture is pending, or
        // while a preview of this project is dragging or showing a move that has not been saved
        // yet.
        if (work != null || drainingPreviewEdits || previewEdits.Count > 0 || capturingPreviewEdits > 0 || previewEditWindows.Any(x => ReferenceEquals(x.Project, owner) && (x.Window.EditingMove || x.Window.HasQueuedMovePreview)))
            throw new IOException("Finish the current model edit first.");
    }

    async Task RefreshLinkedDrawingPreview(ModelPreviewWindow window, Project owner)
    {
        // Retries up to 100 times with 100 ms pauses, about ten seconds of waiting, and stops at
        // the first successful refresh.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            if (await window.RefreshSavedInPlace()) break;
            await Task.Delay(100);
        }
        // Even after a successful refresh, a window that still shows a different run than the
        // project's current one is treated as a failure.
        if (window.DisplayedRun != owner.CurrentRun)
            throw new IOException("Model saved, but the 3D preview could not refresh. Reopen the preview to view the updated model.");
    }

    void ConnectPreviewEditing(ModelPreviewWindow window, Project owner)
    {
        window.OpenDrawingTabRequested = factory => OpenDrawingsTab(owner, factory);
        ConnectWorkProgress(window, owner);
        // Undo and redo from the preview are dropped silently unless the queue, the drain, any
        // capture and model work are all idle, so they cannot interleave with a queued edit.
        window.UndoModelRequested = async () =>
        { try { if (work == null && !drainingPreviewEdits && previewEdits.Count == 0 && capturingPreviewEdits == 0) await UndoCorrection(owner); } catch (Exception ex) { AddAssistant("Undo failed: " + ex.Message); } };
        window.RedoModelRequested = async () =>
        { try { if (work == null && !drainingPreviewEdits && previewEdits.Count == 0 && capturingPreviewEdits == 0) await RedoCorrection(owner); } catch (Exception ex) { AddAssistant("Redo failed: " + ex.Message); } };
        // The preview raises true for "Remove texture" on a clicked face and false for "Add
        // texture"; both change only that face's finish panels.
        window.FaceTextureRequested = async (face, remove) =>
        {
            try { await CaptureFaceTexture(window, owner, face, remove); }
            catch (Exception exception) { window.ShowTextureUploadFailure(exception); }
        };
        // Deletions go through DeleteRecovery rather than a capture method here; the drain later
        // waits on DeleteRecovery.WaitAsync after a delete job.
        window.DeleteObjectsRequested = ids => DeleteRecovery.QueueAsync(this, owner, ids);
        window.RemoveTextureRequested = ids => CaptureTextureRemoval(window, owner, ids);
        window.RenderCurrentViewRequested = async run =>
        {
            try
            {
                // Throws if the model changed or an edit is pending, so the render always matches
                // the saved run.
                EnsureDrawingReady(window, owner, run);
                var copied = await window.RequestCurrentViewCaptureAsync(run) ?? throw new IOException("Reload this preview.");
                await OpenRealisticPreviewRender(owner, run, copied);
            }
            catch (Exception exception)
            {
                // Errors appear inside the preview while its project is still open; otherwise they
                // fall back to a message box owned by this window.
                if (ReferenceEquals(project, owner)) await window.ShowLoadFailureAsync("Save current view failed: " + exception.Message);
                else MessageBox.Show(this, "Save current view failed: " + exception.Message, "Save Current View", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        // Registration lets the drain, the refresh logic and EnsureDrawingReady find this window
        // by project.
        previewEditWindows.Add((window, owner));
        // Every preview unregisters itself on Closed (ConnectPreviewHandlers). A standalone window
        // also clears the open project if that project was its own.
        window.Closed += (_, _) =>
        {
            // A preview hosted in a page has a non-null OwnerPage and leaves the open project as
            // it is.
            if (window.OwnerPage != null) return;
            if (ReferenceEquals(project, owner)) project = null;
        };
        // Kitchen work may continue only for the open project while its current run is the kitchen
        // run, and only when no work is running or the running work belongs to this project and
        // outputs to this same window.
        window.CanContinueKitchenQueue = () => ReferenceEquals(project, owner) && owner.CurrentRun == owner.CurrentKitchenRun && (work == null || (ReferenceEquals(workProject, owner) && ReferenceEquals(workDestination, window)));
        window.ObjectTransformRequested = request => CaptureObjectTransform(window, owner, request);
        // The ceiling height is computed once from the room setup at connect time.
        window.WardrobeCeilingInches = WardrobeDesign.Ceiling(owner.RoomSetup);
        window.ObjectInstructionsRequested = (ids, instructions) => CaptureObjectInstructions(window, owner, ids, instructions);
        window.AddOpeningRequested = (request, run) => CaptureAddOpening(owner, request, run);
        window.ObjectCopyRequested = copies => CaptureObjectCopy(owner, copies);
        ConnectPreviewHandlers(window, owner);
    }

    /// <summary>
    /// Offers a resume button only for kitchen edits the current user holds a billing receipt for.
    /// The saved entry is reused so the charge is committed against the same entry
    /// id.
    /// </summary>
    void AddPendingLocalEdits()
    {
        // Needs an open project and an existing journal file; otherwise no buttons are added.
        if (project == null || !File.Exists(QueuePath(project))) return;
        var owner = project;
        var receipts = WorkBilling.Read(owner);
        var journal = Json.Read<List<PreviewQueuedEdit>>(QueuePath(owner));
        // A resumed edit is journalled again under the same chat entry, so an edit counts as done
        // when any of its journal rows completed.
        foreach (var saved in journal
            .Where(edit => edit.LocalKitchen != null && !journal.Any(done => done.Entry.Id == edit.Entry.Id && done.Status == "Completed") &&
                receipts.Any(r => r.Id == WorkBilling.Id(edit) && r.UserId == CustomerAccount.UserId)).DistinctBy(edit => edit.Entry.Id))
        {
            // The button starts enabled only if no model work is running at the moment it is
            // built.
            var button = new Button { Content = "Resume local edit: " + saved.LocalKitchen!.Design, Margin = new Thickness(0, 6, 0, 6), HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = work == null };
            button.ToolTip = "Retry this saved edit using its original billing transaction. No duplicate charge.";
            button.Click += async (_, _) =>
            {
                try
                {
                    // The session is refreshed first so access reflects current credits, not the
                    // state from when the edit was saved.
                    await _session.RefreshSilentlyAsync(default);
                    if (!_session.HasAccess)
                        throw new IOException("This saved edit is waiting for available work credits. Sign in, then use Update Session.");
                    // Only the kitchen plan, targets, Before objects and entry are carried over,
                    // so the new job starts with a fresh status.
                    var job = new PreviewQueuedEdit
                    {
                        Owner = owner,
                        LocalKitchen = saved.LocalKitchen,
                        TargetIds = saved.TargetIds,
                        Before = saved.Before,
                        Entry = saved.Entry
                    };
                    EnqueuePreviewEdit(job);
                    AddAssistant("Queued: resume kitchen plan — " + saved.Entry.Text);
                    // Awaits the drain directly. It returns immediately if another drain, model
                    // work or a capture is active, and the job then waits for a later drain.
                    await DrainPreviewEdits();
                }
                catch (Exception exception) { AddAssistant("Resume failed: " + exception.Message); }
            };
            ChatMessages.Children.Add(button);
        }
    }

    static string QueuePath(Project p) => p.Resolve("Chat/preview-edit-queue.json");

    void SavePreviewQueue(Project owner)
    {
        // Every journal row for this project is written, finished ones included, so the file is
        // the full session history that recovery and resume read back.
        Json.Save(QueuePath(owner),
            previewEditJournal.Where(j => ReferenceEquals(j.Owner, owner)).ToList());
    }

    void UpdateQueuedChat(PreviewQueuedEdit job, string state, string detail = "")
    {
        // The in-memory status is set first. If the chat entry is gone, the method returns before
        // the journal is saved, and the new status exists only in memory until the next save.
        job.Status = state;
        var data = ModelingChat.Read(job.Owner);
        var entry = data.SingleOrDefault(e => e.Id == job.Entry.Id);
        if (entry == null) return;
        entry.Status = state;
        // Detail text is converted to the project's units before it is stored.
        entry.Detail = ProjectUnitText.Convert(detail, ProjectUnits.ForProject(job.Owner));
        entry.HistoryCount = job.Entry.HistoryCount;
        // Completed, Stopped and Needs attention are the terminal states that get a finish time;
        // only Completed records the run it produced.
        if (state is "Completed" or "Stopped" or "Needs attention")
        {
            entry.FinishedAt = DateTime.UtcNow;
            if (state == "Completed") entry.CompletedRun = job.Owner.CurrentRun;
        }
        Json.Save(job.Owner.Resolve("Chat/modeling-messages.json"), data);
        SavePreviewQueue(job.Owner);
    }

    async Task CapturePreviewEdit(ModelPreviewWindow window, Project owner, string[] ids, bool texture, string run)
    {
        if (!ReferenceEquals(project, owner)) throw new IOException("Open this project's preview again before editing.");
        // While this counter is above zero, DrainPreviewEdits refuses to start, and a running
        // drain returns before dequeuing, so no edit runs while the file dialog or placement
        // review is open.
        capturingPreviewEdits++;
        try
        {
            ModelPlacement.CheckProject(owner);
            var original = Json.Read<Scene>(owner.Resolve(run + "/scene.json"));
            // Single throws if an id is missing from the run's scene or appears more than once,
            // and this happens before the dialog opens.
            var before = ids.Select(id => original.Objects.Single(o => o.Id == id)).ToList();
            var dialog = new OpenFileDialog
            {
                Title = texture ? "Choose texture" : "Choose replacement model",
                Filter = texture ? "Texture images|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff"
                    : owner.Modeler == "Blender"
                        ? "Blender-compatible models|*.max;*.blend;*.fbx;*.obj;*.stl;*.ply;*.glb;*.gltf;*.usd;*.usda;*.usdc;*.usdz;*.abc|3ds Max (conversion)|*.max|Blender|*.blend|FBX|*.fbx|OBJ|*.obj|glTF / GLB|*.gltf;*.glb|STL / PLY|*.stl;*.ply|USD|*.usd;*.usda;*.usdc;*.usdz|Alembic|*.abc"
                        : owner.Modeler + " model|*" + Modelers.Extension(owner.Modeler),
                CheckFileExists = true
            };
            // Cancelling returns without queueing, but the finally block still lowers the counter
            // and schedules a drain.
            if (dialog.ShowDialog(window.DialogOwner) != true) return;
            SceneObject? replacement = null;
            var replacements = new List<SceneObject>();
            if (!texture)
            {
                // The placeholder asset id is "a_" followed by the first 12 hex digits of a new
                // GUID. Replacement objects are recognised below by carrying this id.
                var placeholder = new ProjectAsset { Id = "a_" + Guid.NewGuid().ToString("N")[..12], Name = Path.GetFileName(dialog.FileName) };
                // The replacement targets come from ChairSelection.Replacements, so they can
                // differ from the selected ids; the prepared scene marks them with the placeholder
                // asset.
                var chairTargets = ChairSelection.Replacements(original, ids);
                var candidate = ModelReplacement.Prepare(original, placeholder, chairTargets);
                var targets = candidate.Objects.Where(o => o.AssetId == placeholder.Id).Select(o => o.Id).ToArray();
                // The review gets a single focus id only when exactly one object is being
                // replaced; otherwise it gets null plus the full target list.
                var review = new PlacementReviewWindow(owner, candidate, targets.Length == 1 ? targets[0] : null, targets) { Owner = window.DialogOwner };
                if (review.ShowDialog() != true) return;
                // Checks the reviewed scene against the original and the selected ids before the
                // job is built.
                ModelReplacement.Validate(original, review.ResultScene, ids);
                replacements = review.ResultScene.Objects.Where(o => targets.Contains(o.Id)).ToList();
                replacement = replacements[0];
            }
            // Only the first selected object's label appears, for example "Replace model: Chair —
            // oak.fbx".
            var instruction = (texture ? "Apply texture: " : "Replace model: ") + before[0].Label + " — " + Path.GetFileName(dialog.FileName);
            var entry = new ModelingChatEntry { SentAt = DateTime.UtcNow, Text = instruction, Status = "Queued", HistoryCount = owner.History.Count };
            var job = new PreviewQueuedEdit
            {
                Owner = owner,
                Source = dialog.FileName,
                SourceStamp = WorkingModel.Stamp(dialog.FileName),
                Texture = texture,
                TargetIds = ids.ToArray(),
                Before = before,
                Replacement = replacement,
                Replacements = replacements,
                Entry = entry
            };
            var data = ModelingChat.Read(owner);
            data.Add(entry);
            Json.Save(owner.Resolve("Chat/modeling-messages.json"), data);
            EnqueuePreviewEdit(job);
            AddSentMessage(entry);
            // The waiting count includes this job, since it has already been enqueued.
            AddAssistant("Queued: " + instruction + " · " + previewEdits.Count + " waiting");
        }
        finally
        {
            // The counter is lowered before the drain is scheduled, so the scheduled drain is not
            // blocked by this capture.
            capturingPreviewEdits--;
            Dispatcher.BeginInvoke(new Action(() => _ = DrainPreviewEdits()));
        }
        await Task.CompletedTask;
    }

    void EnqueuePreviewEdit(PreviewQueuedEdit job)
    {
        // The job goes into the run queue and into the journal, and the journal is saved right
        // away so a crash after this point leaves a recoverable row.
        previewEdits.Enqueue(job);
        previewEditJournal.Add(job);
        SavePreviewQueue(job.Owner);
        // Stamping the time restarts the 1200 ms settle window that the drain waits out before it
        // starts numeric edits.
        if (job.NumericEdit) lastNumericPreviewEdit = DateTime.UtcNow;
        // BeginInvoke defers the drain until the current dispatcher work finishes, so callers can
        // still add chat messages first.
        Dispatcher.BeginInvoke(new Action(() => _ = DrainPreviewEdits()));
    }

    async Task DrainPreviewEdits()
    {
        // Only one drain runs at a time, and none starts while model work or a capture is in
        // progress.
        if (drainingPreviewEdits || work != null || capturingPreviewEdits > 0) return;
        drainingPreviewEdits = true;
        try
        {
            while (previewEdits.Count > 0)
            {
                // Holds back a numeric edit until 1200 ms have passed since the last one and no
                // preview of that project is mid-move. With the last edit 400 ms ago, remaining is
                // 800 ms and the wait is clamped to 150 ms; the loop then checks again.
                while (previewEdits.TryPeek(out var pending) && pending.NumericEdit)
                {
                    var remaining = TimeSpan.FromMilliseconds(1200) - (DateTime.UtcNow - lastNumericPreviewEdit);
                    var live = previewEditWindows.Any(p => ReferenceEquals(p.Project, pending.Owner) && p.Window.IsDocumentOpen && p.Window.EditingMove);
                    if (remaining <= TimeSpan.Zero && !live) break;
                    await Task.Delay(live ? 150 : Math.Clamp((int)remaining.TotalMilliseconds, 1, 150));
                }
                // Returning here leaves the rest of the queue in place; finally clears the flag so
                // a later drain can pick it up.
                if (work != null || capturingPreviewEdits > 0) return;
                if (previewEdits.Count == 0) break;
                var job = previewEdits.Dequeue();
                var batch = new List<PreviewQueuedEdit> { job };
                // Joins up to 100 consecutive numeric edits of the same project into one batch,
                // and only if all are kitchen edits or none are. A non-numeric job always runs
                // alone.
                while (batch.Count < 100 && job.NumericEdit && previewEdits.TryPeek(out var next)
                       && next.NumericEdit && (job.LocalKitchen != null) == (next.LocalKitchen != null)
                       && ReferenceEquals(next.Owner, job.Owner)) batch.Add(previewEdits.Dequeue());
                var success = false;
                (drainingJob, drainingBatch) = (job, batch);
                await Execute(async token =>
                {
                    try
                    {
                        // The open project is checked again because the settle wait above can
                        // outlast a project switch.
                        if (!ReferenceEquals(project, job.Owner)) throw new IOException("Saving failed: project changed before queued edit started.");
                        // Kitchen plans go to SubmitLocalKitchen. Openings, transforms, copies,
                        // coverings, library additions, moves, deletes and instruction remodels go
                        // to SubmitLocalMove. Texture removal and face textures go to
                        // RunLocalTexture. File-based replacements and textures go to the model
                        // pipeline below.
                        if (job.LocalKitchen != null) await SubmitLocalKitchen(job.LocalKitchen, job, token);
                        else if (job.OpeningCreation != null || job.InstructionRemodel || job.ObjectTransform != null || job.CopiedObjects.Count > 0 || job.WindowCovering != null || job.LibraryAddition != null || job.MovedObjects.Count > 0 || job.DeleteObjects || job.RemoveTexture || job.FaceTexture != null)
                        {
                            if (job.OpeningCreation != null || job.ObjectTransform != null || job.CopiedObjects.Count > 0 || job.WindowCovering != null || job.LibraryAddition != null || job.MovedObjects.Count > 0 || job.DeleteObjects || job.InstructionRemodel)
                            {
                                await SubmitLocalMove(job, token);
                                if (job.DeleteObjects) await DeleteRecovery.WaitAsync(job.Owner);
                            }
                            else await RunLocalTexture(job);
                        }
                        else
                        {
                            var preview = previewEditWindows.FirstOrDefault(p => ReferenceEquals(p.Project, job.Owner)).Window;
                            // Before a file-based edit runs, the preview is refreshed, and the job
                            // fails if any of its Before objects is missing from the refreshed
                            // snapshot.
                            if (project != null && preview?.DisplayedRun != null)
                            {
                                await preview.RefreshSavedInPlace();
                                var current = preview.MoveSnapshot();
                                if (current != null && job.Before.Any(before => current.Objects.All(o => o.Id != before.Id)))
                                    throw new IOException("The selected parts are not present in the version opened in this preview. Reopen the preview, then queue the edit.");
                            }
                            // The model pipeline takes its instruction from the instruction box,
                            // so the box is set to the queued text first.
                            instructionBox.Text = job.Entry.Text;
                            await SubmitModel(job.Replacement == null);
                        }
                        // Output rows are paired with batch entries by index, up to the shorter of
                        // the two lists.
                        for (var i = 0; i < Math.Min(batch.Count, outputs.Count); i++) outputs[i].Entry = batch[i].Entry;
                        // The charge is committed under the job's chat entry id, and only after
                        // the edit itself returned without throwing. Every job of the batch
                        // becomes Completed only after that.
                        await CustomerWorkAccess.CommitChargeAsync(_session, currentModelingRunId, job.Entry.Id);
                        foreach (var queued in batch) UpdateQueuedChat(queued, "Completed");
                        var refreshed = false;
                        // Up to 80 refresh tries: 20 with a 50 ms pause, then 60 with 250 ms,
                        // about 16 seconds. When the last output is missing or behind, bubble
                        // contact is detected again, the project is saved and outputs are rebuilt.
                        // The loop stops if no output window exists.
                        for (var i = 0; i < 80; i++)
                        {
                            var preview = outputs.LastOrDefault()?.Window;
                            if (preview == null || preview.DisplayedRun != job.Owner.CurrentRun)
                            {
                                job.Owner.BubbleContact = BubbleContactResolver.Detect(job.Owner);
                                job.Owner.Save();
                                RefreshOutputs(false);
                                preview = outputs.LastOrDefault()?.Window;
                            }
                            if (preview != null)
                            {
                                refreshed = await preview.RefreshSavedInPlace();
                                if (refreshed) break;
                            }
                            else break;
                            RecreatePreview();
                            await Task.Delay(i < 20 ? 50 : 250);
                        }
                        // A failed refresh does not fail the job, because it is already charged
                        // and marked Completed.
                        if (!refreshed) AddAssistant("Saved edit is complete; the preview will refresh from the saved drawing when the 3D viewer is ready.");
                        success = true;
                        // When more numeric edits for this project are still queued, this waits
                        // up to 30 × 100 ms for the preview to show the new
                        // run. That way the next edit starts from the saved result.
                        if (job.NumericEdit && previewEdits.Any(p => p.Owner == job.Owner && p.NumericEdit))
                        {
                            for (var i = 0; i < 30 && outputs.Count > 0 && outputs[^1].Window.DisplayedRun != job.Owner.CurrentRun; i++)
                            {
                                RecreatePreview();
                                await Task.Delay(100);
                            }
                        }
                    }
                    catch (CustomerWorkAccessException)
                    {
                        StopPendingPreviewEdits("Interrupted because Available credits are not confirmed. Sign in or Update Session, then select this text again.");
                        throw;
                    }
                    catch (Exception exception)
                    {
                        // The current job is marked Needs attention with the error message before
                        // the exception propagates.
                        UpdateQueuedChat(job, "Needs attention", exception.Message);
                        throw;
                    }
                });
                // Any job that did not reach success stops kitchen drafts in the previews this
                // window owns and stops the rest of the queue, so later edits never build on an
                // unfinished one.
                if (!success)
                {
                    foreach (var (host, _) in previewEditWindows.Where(p => ReferenceEquals(p.Window.Owner, this)))
                        host.StopKitchenDraft();
                    StopPendingPreviewEdits("Queue stopped because the previous edit did not complete. Select these edits again after resolving it.");
                    RefreshOutputs();
                    break;
                }
            }
        }
        finally
        {
            drainingPreviewEdits = false;
        }
        // Queued previews are refreshed only when nothing else is pending, so no preview reloads
        // between two queued edits.
        if (work == null && previewEdits.Count == 0 && capturingPreviewEdits == 0)
            RefreshQueuedPreviews();
    }

    void StopPendingPreviewEdits(string reason)
    {
        while (previewEdits.TryDequeue(out var job)) UpdateQueuedChat(job, "Stopped", reason);
    }

    void RefreshQueuedPreviews()
    {
        // Iterates a copy, because the in-place refreshes it starts are not awaited and the window
        // list may change meanwhile.
        foreach (var (window, owner) in previewEditWindows.ToArray())
        {
            if (!window.IsDocumentOpen) continue;
            // A preview is refreshed when it shows an older run or still displays an unsaved
            // queued move. While the user is mid-move, the refresh is deferred to the timer.
            if (window.DisplayedRun != owner.CurrentRun || window.HasQueuedMovePreview)
            {
                if (window.EditingMove) SchedulePreviewRefresh();
                else _ = RefreshPreviewInPlace(window);
            }
        }
    }

    async Task RefreshPreviewInPlace(ModelPreviewWindow window)
    {
        // A refresh that reports failure is retried through the one-second timer.
        if (!await window.RefreshSavedInPlace()) SchedulePreviewRefresh();
    }

    void SchedulePreviewRefresh()
    {
        // At most one timer is pending, so repeated requests collapse into a single retry.
        if (pendingPreviewRefresh != null) return;
        pendingPreviewRefresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        pendingPreviewRefresh.Tick += (_, _) =>
        {
            pendingPreviewRefresh.Stop();
            pendingPreviewRefresh = null;
            // At the tick, the refresh is skipped unless model work, the drain and the queue are
            // all idle.
            if (work == null && !drainingPreviewEdits && previewEdits.Count == 0)
                RefreshQueuedPreviews();
        };
        pendingPreviewRefresh.Start();
    }

    void RecoverPreviewEdits(Project owner)
    {
        // Recovery runs only when nothing is queued or draining, so it cannot mark jobs of a live
        // session as interrupted.
        if (previewEdits.Count > 0 || drainingPreviewEdits || !File.Exists(QueuePath(owner))) return;
        var journal = Json.Read<List<PreviewQueuedEdit>>(QueuePath(owner));
        foreach (var job in journal)
        {
            // The project is attached again after the rows are read back from the journal.
            job.Owner = owner;
            if (job.Status is "Queued" or "Running")
            {
                var data = ModelingChat.Read(owner);
                var entry = data.SingleOrDefault(e => e.Id == job.Entry.Id);
                if (entry != null)
                {
                    // Only a Running job can be found finished: history after its entry's
                    // HistoryCount is searched for its batch instruction or entry text. With
                    // HistoryCount 5 and seven history items, only items 6 and 7 are searched. A
                    // Queued job is never treated as finished.
                    var completed = job.Status == "Running" ? owner.History.Skip(job.Entry.HistoryCount)
                        .FirstOrDefault(h => h.Instruction == (job.BatchInstruction.Length > 0 ? job.BatchInstruction : job.Entry.Text)) : null;
                    if (completed != null)
                    {
                        entry.Status = "Completed"; entry.CompletedRun = completed.Run;
                        entry.Detail = "Recovered completed queued edit.";
                        job.Status = "Completed";
                    }
                    else
                    {
                        entry.Status = "Needs attention";
                        entry.Detail = "This queued edit was interrupted when the app closed. Select it again from the preview.";
                    }
                    Json.Save(owner.Resolve("Chat/modeling-messages.json"), data);
                }
                // A job that was not found finished becomes Interrupted; this includes a Running
                // job whose chat entry is gone. Recovered rows are journalled but not re-queued,
                // so nothing runs again automatically.
                if (job.Status != "Completed") job.Status = "Interrupted";
            }
        }
        previewEditJournal.AddRange(journal);
        Json.Save(QueuePath(owner), journal);
    }

    Task CaptureObjectCopy(Project owner, List<SceneObject> copies)
    {
        if (!ReferenceEquals(project, owner)) throw new IOException("Open this project's preview again.");
        ModelPlacement.CheckProject(owner);
        var entry = new ModelingChatEntry { SentAt = DateTime.UtcNow, Text = "Copy selected objects", Status = "Queued", HistoryCount = owner.History.Count };
        // The copies come already built from the preview; their ids become the targets, and no
        // Before objects are kept.
        var job = new PreviewQueuedEdit { Owner = owner, CopiedObjects = copies, TargetIds = copies.Select(o => o.Id).ToArray(), Entry = entry };
        var data = ModelingChat.Read(owner);
        data.Add(entry);
        Json.Save(owner.Resolve("Chat/modeling-messages.json"), data);
        EnqueuePreviewEdit(job);
        AddSentMessage(entry);
        return Task.CompletedTask;
    }

    Task CaptureObjectInstructions(ModelPreviewWindow window, Project owner, string[] ids, string instructions)
    {
        if (!ReferenceEquals(project, owner)) throw new IOException("Open this project's preview again.");
        ModelPlacement.CheckProject(owner);
        // ObjectInstructions.Prepare builds the whole job, chat entry included, from the preview's
        // live snapshot. It throws before anything is saved if the snapshot is unavailable.
        var job = ObjectInstructions.Prepare(window.MoveSnapshot() ?? throw new IOException("Reload the editable preview."), ids, instructions);
        job.Owner = owner;
        // The entry's history count is set here so recovery searches history only from this point
        // on.
        job.Entry.HistoryCount = owner.History.Count;
        var data = ModelingChat.Read(owner);
        data.Add(job.Entry);
        Json.Save(owner.Resolve("Chat/modeling-messages.json"), data);
        EnqueuePreviewEdit(job);
        AddSentMessage(job.Entry);
        return Task.CompletedTask;
    }
}
