/*
 * Runs the modeling workflow behind the main window: a revision instruction is composed, recorded
 * in the chat store and handed to a Pipeline, and afterwards the chat and history views are
 * rebuilt from the project's saved records. Execute is the single gate for long jobs. The shared
 * work CancellationTokenSource marks a running job, SetBusy toggles the UI, and Execute's finally
 * block restores the UI, refreshes outputs, drains queued preview edits, loads suggestions and
 * raises any pending placement alert. RefreshOutputs queues most chat rows as deferred actions in
 * chatPageRows, which StartChatPages then renders. The 3ds Max live handlers reuse Execute and
 * LockForEdit to update the project's selection and room.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ElviTia.Commercial;

namespace ElviTia;

public partial class MainWindow
{
    /// <summary>
    /// Starts a model revision from the input box, and does nothing while another job holds work.
    /// The instruction is either the new text or, when the box is empty and a run is pending, the
    /// project's stored PendingRevision.
    /// </summary>
    private async void ApplyChange(object sender, RoutedEventArgs e)
    {
        if (work != null) return;
        // A confirmation state already contains the instruction that was sent
        // when that work began, so an empty field continues that request.
        var continuing = RevisionInput.Text.Trim().Length == 0 &&
            project?.PendingRun is { Length: > 0 };
        var instruction = continuing ? project!.PendingRevision : RevisionInput.Text.Trim();
        // Reference assignments are composed only into newly typed text, because a continued
        // request already holds its composed form. If Compose throws, its message is shown and no
        // job starts.
        if (!continuing && project is not null)
        {
            try
            {
                instruction = ReferenceAssignments.Compose(project, instruction);
            }
            catch (Exception ex) { StatusText.Text = ex.Message; return; }
        }
        // A blank result returns before Execute is called, so the UI never enters the busy state.
        if (string.IsNullOrWhiteSpace(instruction)) { StatusText.Text = "Describe the change you want to make."; return; }
        // Exceptions rethrown inside this delegate end up in Execute, which writes their message
        // to StatusText.
        await Execute(async token =>
        {
            SaveBrief();
            // Send records the message. The returned value carries the effective text, selected
            // object ids, attachments, additions-only flag and window action used below.
            var sent = ModelingChat.Send(project!, instruction, continuing);
            AddSentMessage(sent);
            // The input box and file list are cleared only after Send returns, so if Send throws,
            // the typed text stays in the box.
            RevisionFileList.Items.Clear(); RevisionFileList.Visibility = Visibility.Collapsed;
            RevisionInput.Clear();
            try
            {
                var savedAttachments = project!.RevisionAttachments.ToList();
                // The attachment list is swapped only when the message targets selected objects or
                // its attachments differ from the project's. For example, if the project holds
                // [A,B] and the message was sent with [A], the run uses [A] and [A,B] is restored
                // afterwards.
                var restoreAttachments = sent.SelectedObjectIds.Length != 0 ||
                    !savedAttachments.SequenceEqual(sent.Attachments);
                try
                {
                    if (restoreAttachments) project!.RevisionAttachments = sent.Attachments.ToList();
                    // The reservation is held for the whole Generate call and is disposed before
                    // the finally block restores the attachments.
                    using var reserve = ReserveNotices(project!, sent);
                    // The effective text is preferred and the raw instruction is the fallback when
                    // it is empty. Selected ids are passed as null when there are none.
                    await new Pipeline(installed, Report, null, true, null).Generate(project!,
                        sent.EffectiveText.Length > 0 ? sent.EffectiveText : instruction, token,
                        ReviewPlacement, AskMeasurements, ReviewLivePreview,
                        ChooseLayout, null, null, null,
                        sent.SelectedObjectIds.Length != 0 ? sent.SelectedObjectIds : null,
                        sent.AdditionsOnly, null, false, null, null, sent.WindowAction);
                }
                finally
                {
                    // The restore runs even when Generate throws or is cancelled, and the save
                    // keeps the temporary attachment list from staying persisted.
                    if (restoreAttachments)
                    {
                        project!.RevisionAttachments = savedAttachments;
                        project.Save();
                    }
                }
                // This is reached only when Generate returns normally.
                ModelingChat.Finish(project!, sent, "Completed");
            }
            catch (OperationCanceledException ex) when (token.IsCancellationRequested || project!.PendingRun != "")
            {
                // A cancellation matches here only if this job's token was cancelled or a pending
                // run is recorded. A non-empty PendingRun is labelled "Review pending", otherwise
                // "Stopped". Any other cancellation falls through to the general catch.
                ModelingChat.Finish(project!, sent, project!.PendingRun != "" ? "Review pending" : "Stopped", ex.Message);
                // The rethrow lets Execute set the status text and run its cleanup.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is recorded in the chat as "Needs attention" with its message
                // before being rethrown.
                ModelingChat.Finish(project!, sent, "Needs attention", ex.Message);
                throw;
            }
        });
    }

    /// <summary>
    /// Runs one cancellable job at a time. A call made while work is set returns without running
    /// the action. The token is captured when the job begins, so the cancellation filter tests this
    /// job's own token.
    /// </summary>
    private async Task Execute(Func<CancellationToken, Task> action)
    {
        if (work != null) return;
        work = new CancellationTokenSource();
        var workToken = work.Token;
        SetBusy(true);
        // User cancellation becomes "Stopped by you." and any other exception's message goes to
        // the status bar. The finally block clears work before RefreshOutputs runs, so that method
        // sees no active job, re-enables the revision panel and resumes camera renders.
        try { await action(workToken); }
        catch (OperationCanceledException) when (workToken.IsCancellationRequested) { StatusText.Text = "Stopped by you."; }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { SetBusy(false); work?.Dispose(); work = null; RefreshOutputs(); DrainPreviewEditQueue(); await Suggestions(); AlertPendingPlacementDecision(); }
    }

    /// <summary>
    /// While busy, the editor, navigation and connection controls are disabled. The revision panel
    /// is enabled only when idle with a project loaded, and the cancel, progress and activity
    /// controls show only while busy.
    /// </summary>
    private void SetBusy(bool busy)
    {
        Editor.IsEnabled = !busy; Navigation.IsEnabled = !busy; ConnectionButton.IsEnabled = !busy;
        RevisionPanel.IsEnabled = !busy && project != null;
        CancelButton.Visibility = WorkProgressButton.Visibility = ChatActivity.Visibility = Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        Progress.IsIndeterminate = busy;
        // All three progress labels start from the same empty working text.
        if (busy) ActiveProgressText.Text = WorkProgressText.Text = ProgressText.Text = CustomerCopy.Working("");
    }

    /// <summary>
    /// Dispatcher.Invoke lets callers on any thread update the UI, and it blocks them until the
    /// update is applied. Text is formatted as working text while a job or a preview-edit drain is
    /// active and as clean text otherwise. Each report is also appended to the chat.
    /// </summary>
    private void Report(string text)
    {
        Dispatcher.Invoke(() =>
        {
            StatusText.Text = ActiveProgressText.Text = WorkProgressText.Text = ProgressText.Text = work != null || drainingPreviewEdits
                ? CustomerCopy.Working(text) : CustomerCopy.Clean(text);
            AddAssistant(text);
        });
    }

    /// <summary>
    /// Queued preview edits are stopped first, then the job's token is signalled. The job ends only
    /// when the running code observes the token, and Execute's catch then replaces the "Stopping"
    /// text.
    /// </summary>
    private void Cancel(object? sender, RoutedEventArgs e)
    {
        StopPendingPreviewEdits("Stopped by you.");
        work?.Cancel(); StatusText.Text = "Stopping the active job…";
    }

    /// <summary>
    /// Showing the brief gives it a 370-wide column plus a 24-wide gap. Hiding it collapses both
    /// widths to zero.
    /// </summary>
    private void SetBriefVisible(bool visible)
    {
        BriefPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        BriefColumn.Width = visible ? new GridLength(370) : new GridLength(0);
        BriefGap.Width = visible ? new GridLength(24) : new GridLength(0);
    }

    /// <summary>
    /// Rebuilds the chat, plan history and buttons from the project's stored ledger, messages,
    /// approvals and notices.
    /// </summary>
    private void RefreshOutputs()
    {
        // Camera thumbnails of an earlier refresh must not keep loading.
        chatPreviewWork?.Cancel(); chatPreviewWork?.Dispose(); chatPreviewWork = new CancellationTokenSource();
        // Queued rows are cleared together with the visible children, so rows left from a previous
        // refresh are not rendered into the new chat.
        ChatMessages.Children.Clear(); chatPageRows.Clear();
        if (project is null) { AddAssistant("Choose a project to start modeling."); return; }
        // The DXF / Floor Plan tab follows every refresh: its history and the current run's first view.
        PlanHistory.ItemsSource = project.History.Select(r => new { Selected = r.Run == project.CurrentRun ? "✓" : "", Preview = r.Modeler, Time = ChatTime(r.Created), Request = r.Instruction }).ToList();
        // The plan preview path is Renders/<run file name>/view-01.png. For example, a CurrentRun
        // of "Runs/r7" resolves "Renders/r7/view-01.png". It is shown only when a run exists and
        // the file is present.
        var planView = project.Resolve("Renders/" + Path.GetFileName(project.CurrentRun) + "/view-01.png");
        PlanPreview.Source = project.CurrentRun.Length > 0 && File.Exists(planView) ? LayoutImage(planView) : null;
        // Never resume camera renders while another AI request is still running.
        if (work is null) BackgroundCameraRenders.Resume(project);
        // The 3D preview and open buttons need both a current run and no active job.
        RevisionPanel.IsEnabled = work is null; Preview3DButton.IsEnabled = OpenModelButton.IsEnabled = project.CurrentRun.Length != 0 && work is null;
        var costs = UsageLedger.Load(project);
        var sentMessages = ModelingChat.Read(project);
        var approvals = ApprovalHistory.Read(project);
        var reserveNotices = ReserveCoinsNotice.Read(project);
        // Every record set is loaded once and shared with the renderer, so all rows of this
        // refresh read the same snapshot.
        var history = new ChatHistoryRenderer { host = this, reserveNotices = reserveNotices, costs = costs, approvals = approvals, sentMessages = sentMessages };
        if (project.CurrentRun.Length == 0)
        {
            // With no run yet, the chat opens with an import or create request, depending on
            // whether the project came from an imported Max file.
            chatPageRows.Add(project.ImportedMax ? history.AddImportRequest : history.AddCreateRequest);
            foreach (var message in sentMessages) history.AddMessageRows(message);
            chatPageRows.Add(history.AddNextStepPrompt);
            // The first version of a design is still a request, not a result.
            SetBriefVisible(true);
            chatPageRows.Add(() => ChatMessages.Children.Add(CustomerCoins.Create()));
            chatPageRows.Add(AddPendingAiRecovery);
            chatPageRows.Add(AddPendingLocalEdits);
            StartChatPages();
            return;
        }
        RevisionPanel.IsEnabled = work is null; SetBriefVisible(false);
        OpenModelButton.Content = "Open in software"; OpenModelButton.ToolTip = $"Open this model in {project.CurrentModeler}";
        UpdateLayoutControls();
        GenerateButton.Content = "MODEL SAVED  ✓"; GenerateButton.IsEnabled = false;

        // Camera rows read from a separately opened Project built from the same manifest, not from
        // the live project object.
        var previewSnapshot = Project.Open(project.Manifest);
        int versionNumber = 0;
        // Only history entries that have a run are counted. versionNumber is the 1-based position
        // among them, so the generic "Initial generation" reply appears only for the first one.
        foreach (var revision in project.History.Where(item => item.Run.Length != 0))
        {
            foreach (var message in sentMessages.Where(message => message.Manifest == revision.Manifest)) history.AddMessageRows(message);
            versionNumber++;
            // The last chat message matching this revision's manifest decides whether fallback
            // reply rows are needed.
            var submitted = sentMessages.LastOrDefault(message => message.Manifest == revision.Manifest);
            // Without a recorded message, a first initial generation gets the shape reply and an
            // import gets the import rows. Appearance-model revisions show their plan text and
            // other revisions show fixed completion text. A later "Initial generation" gets no
            // reply.
            if (submitted is not null)
            {
                // The submitted attempt is already drawn by AddMessageRows above. A skipped prompt
                // is not a model change, so no "done" row is added.
            }
            else if (revision.Instruction == "Initial generation" && versionNumber == 1)
                chatPageRows.Add(() => AddAssistant("I generated the proposed building shape from the brief. Review it below before adding details."));
            else if (revision.Instruction == "Imported existing model")
                chatPageRows.Add(() => { history.AddImportRequest(); AddAssistant("I imported this existing file. Its scale and orientation were checked against its source. The next paid edit will record its 3D context in a new design version."); });
            else if (revision.Instruction != "Initial generation") chatPageRows.Add(() => AddAssistant(revision.Model == ModelingChatStore.AppearanceModel
                ? revision.Plan
                : revision.OmittedBlueWindow
                    ? "Done. Main entrance kept; blue front-elevation window omitted by request."
                    : "Done. I made the requested change to the SketchUp model."));

            // Charges match the revision label with or without a "v" prefix, so label "3" matches
            // step versions "3" and "v3". Each matching step becomes its own row.
            foreach (var step in costs.Steps.Where(item => item.Version == revision.Label || item.Version == $"v{revision.Label}"))
                chatPageRows.Add(() => AddAssistant($"AI charge: {step.ServiceReported:C} service-reported estimate · {step.FinalCost:C} your final cost after your multipliers. {step.Model}. {step.Detail}"));
            // Attachment ids are listed only when no chat message has already shown them.
            if (submitted is null && revision.Attachments is { Length: > 0 })
                chatPageRows.Add(() => AddAssistant("Reference ID recorded: " + string.Join(", ", revision.Attachments)));

            // Imported revisions get a format row and the import reply instead of camera views.
            // Both kinds then get their approval rows.
            if (revision.Instruction == "Imported existing model")
            {
                chatPageRows.Add(() => AddAssistant($"Imported {RecordedFormat(revision.ModelFormat)} file."));
                chatPageRows.Add(history.AddImportedModelReply);
                history.AddApprovalRows(revision.Run);
            }
            else
            {
                chatPageRows.Add(() => AddCameraChatView(revision, previewSnapshot));
                history.AddApprovalRows(revision.Run);
            }
        }
        // Messages still marked pending are appended after every version.
        foreach (var message in sentMessages.Where(m => m.Model == ModelingChatStore.PendingMessage)) history.AddMessageRows(message);
        // This row is added immediately instead of being queued.
        if (project.History.Count == 0) AddAssistant("A saved model is available. Open it in the modeling software to inspect it.");
        chatPageRows.Add(AddPendingAiRecovery);
        chatPageRows.Add(AddPendingLocalEdits);
        StartChatPages();
    }

    private void AddUser(string text) => AddMessage(text, true);

    /// <summary>
    /// Offers recovery of an AI request that is still pending, and is skipped entirely when
    /// OwnerApi is enabled. The saved error text is shown when a recovery file exists, otherwise a
    /// fixed explanation.
    /// </summary>
    private void AddPendingAiRecovery()
    {
        if (project is null || OwnerApi.Enabled) return;
        var saved = PendingAiRecovery.Read(project);
        // The file is optional. Older failures may be pending without the file
        // and must still be recoverable through Check.
        if (saved is null && !PendingAiRecovery.LegacyPending(project)) return;
        AddAssistant(saved?.Error ?? "Connection timed out while contacting the service. You did not stop this task. The server may still be processing it; charges are not yet confirmed. Use Check / resume pending request to retrieve the same request without submitting new AI work.");
        // The button acts on the project that was open when the row was drawn, even if another
        // project is opened later.
        var target = project;
        Button check = new() { Content = "Check / resume pending request", Margin = new Thickness(0, 8, 0, 8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, IsEnabled = work is null,
            ToolTip = "Retrieve the same saved AI job only. Never starts a replacement paid request." };
        // The button runs through Execute, so it cannot overlap another job. Its IsEnabled
        // reflects only the state at creation. A null result becomes an error shown in the status
        // bar.
        check.Click += async (_, _) => await Execute(async token =>
        {
            if (await target.ResumePendingAiRequest(token) is null) throw new InvalidOperationException("This Project pending request was not found.");
            Report("Returned the original result without repeating the AI job.");
        });
        ChatMessages.Children.Add(check);
    }

    private void AddAssistant(string text)
    {
        AddMessage(CustomerCopy.Clean(text), false);
    }

    /// <summary>
    /// User bubbles sit right on a dark green background with white text. Assistant bubbles sit
    /// left on a pale background. Both are capped at 680 wide.
    /// </summary>
    private void AddMessage(string text, bool user)
    {
        var message = new Border { Background = new SolidColorBrush(user ? Color.FromRgb(36, 92, 78) : Color.FromRgb(236, 242, 235)), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(13, 10, 13, 10), Margin = new Thickness(user ? 80 : 0, 5, user ? 0 : 50, 5),
            HorizontalAlignment = user ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left, MaxWidth = 680 };
        message.Child = SelectableChatText.Create(text, user
            ? Brushes.White
            : new SolidColorBrush(Color.FromRgb(32, 58, 60)), 12);
        // Credit replies must retain the original diagnostic above the top-up action.
        if (!user && CreditTopUps.Needed(text))
        {
            // The callback must act for the account that was signed in when
            // this message was shown.
            var account = CustomerAccount.UserId;
            var panel = new StackPanel();
            // The text element is detached before it is added to the panel, because a WPF element
            // can have only one parent.
            var original = message.Child!;
            message.Child = null; panel.Children.Add(original);
            panel.Children.Add(CreditTopUps.Create(plan => OpenCreditTopUp(plan, account)));
            message.Child = panel;
        }
        ChatMessages.Children.Add(message);

        // Scrolling is suppressed while pages are being rendered. BeginInvoke defers the scroll
        // until after layout has run.
        if (!pagingChat) Dispatcher.BeginInvoke(ChatScroll.ScrollToEnd);
    }

    /// <summary>
    /// Adds a labelled camera image to the chat or to a given panel. The returned Image keeps its
    /// label text box in Tag, so callers can relabel it later.
    /// </summary>
    private System.Windows.Controls.Image AddCameraView(string path, bool schematic = false,
        string label = "", Panel? container = null)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file at EndInit, so the image file is not kept open afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        // A complete saved viewport is retained. Do not crop it into a square.
        image.DecodePixelWidth = 700;
        image.UriSource = new Uri(path);
        image.EndInit();
        // A frozen image is read-only and can be shared across threads.
        image.Freeze();

        var stack = new StackPanel();
        if (!string.IsNullOrWhiteSpace(label))
            stack.Children.Add(SelectableChatText.Create(label, null, 12, FontWeights.SemiBold));
        // Make the camera use explicit so the technical layer is not mistaken
        // for the primary client-facing result.
        var labelBox = SelectableChatText.Create((schematic ? "SCHEMATIC GEOMETRY PREVIEW · " : "NATIVE MODEL VIEW · ")
            + Path.GetFileName(path), new SolidColorBrush(Color.FromRgb(91, 119, 99)), 10, FontWeights.Bold,
            new Thickness(0, 0, 0, 7));
        stack.Children.Add(labelBox);
        var preview = new System.Windows.Controls.Image
        {
            Source = image, Stretch = Stretch.Uniform, MaxHeight = 320,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Tag = labelBox
        };
        stack.Children.Add(preview);
        (container ?? ChatMessages).Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(246, 248, 243)), BorderBrush = new SolidColorBrush(Color.FromRgb(217, 228, 216)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11),
            Padding = new Thickness(12), Margin = new Thickness(0, 4, 55, 9),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MaxWidth = 700,
            Child = stack
        });
        return preview;
    }

    /// <summary>
    /// Replaces the host's contents with a revision's saved camera images. Rhino and AutoCAD 3D
    /// views are labelled schematic.
    /// </summary>
    private async Task ShowSavedChatCameras(Project snapshot, Revision revision, StackPanel host, CancellationToken token)
    {
        try
        {
            var images = await ChatColourPreview.SavedCameraImages(snapshot, token, revision);
            // A cancelled refresh returns without touching the host, which may belong to a chat
            // that has since been rebuilt.
            if (token.IsCancellationRequested) return;
            host.Children.Clear();
            foreach (var item in images)
            {
                if (AddCameraView(item.Path, revision.Modeler is "Rhino" or "AutoCAD 3D", item.Name,
                    host).Tag is TextBox status)
                    status.Text = "SAVED CAMERA VIEW · Model version from " + ChatTime(revision.Created);
            }
            // With no images, a hint to add a camera replaces the host's contents.
            if (images.Count == 0)
                host.Children.Add(new TextBlock { Text = "No saved cameras are visible. Add or restore a camera in 3D Preview.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors are shown only for a refresh that is still current. The exception text goes
            // into the tooltip.
            if (!token.IsCancellationRequested)
            {
                host.Children.Clear();
                host.Children.Add(new TextBlock { Text = "Saved camera previews unavailable for this version. Open 3D Preview to inspect it.", ToolTip = ex.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) });
            }
        }
    }

    /// <summary>
    /// Replaces camera images, keyed by camera index, with coloured studio renders as each one
    /// finishes.
    /// </summary>
    private async Task UpgradeChatColours(Project snapshot, Revision revision, Scene scene,
        Dictionary<int, System.Windows.Controls.Image> images, CancellationToken token)
    {
        // Deliver each view as soon as it is ready. Unrelated cameras must not
        // visibly wait until the whole chat piece finishes.
        try
        {
            await ChatColourPreview.Generate(snapshot, revision, scene, images.Keys,
                (index, path) =>
                {
                    // Views that finish after cancellation are discarded so stale chat images are
                    // not updated.
                    if (token.IsCancellationRequested) return;
                    var image = new BitmapImage();
                    image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
                    image.DecodePixelWidth = 700; image.UriSource = new Uri(path);
                    image.EndInit(); image.Freeze();
                    images[index].Source = image;
                    if (images[index].Tag is TextBox status)
                        status.Text = (revision.Modeler is "Rhino" or "AutoCAD 3D"
                            ? "SCHEMATIC GEOMETRY" : "NATIVE GEOMETRY")
                            + " · COLOURED STUDIO PREVIEW · Base colours, not texture maps";
                }, token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // On failure, the original images stay and each one gets a tooltip with the reason.
            if (!token.IsCancellationRequested)
                foreach (var image in images.Values) image.ToolTip = "Original camera image. Coloured preview unavailable: " + ex.Message;
        }
    }

    /// <summary>
    /// Opens the 3D preview tab for the current run, or the 2D preview for AutoCAD layouts. Closing
    /// the preview refreshes attachments and the chat only when no job is running.
    /// </summary>
    private void Open3DPreview(object? sender, RoutedEventArgs e)
    {
        Try(() =>
        {
            var run = project?.CurrentRun;
            if (run is not { Length: > 0 }) throw new InvalidOperationException("Generate or import a model first.");
            if (project!.CurrentModeler == "AutoCAD 2D Layout") { Open2DPreview(); return; }
            OpenWorkspaceTab("preview:" + project.Manifest, "3D Preview - " + project.Name,
                () =>
            {
                var preview = new ModelPreviewWindow(project, null);
                ConnectPreviewEditing(preview, project);
                preview.Closed += (_, _) => { if (work is null) { UpdateRevisionAttachments(); RefreshOutputs(); } };
                return preview;
            });
        });
    }

    /// <summary>
    /// Maps the project's modeler to its installed executable, with 3ds Max as the default for any
    /// other value. Without a current run, nothing happens.
    /// </summary>
    private void OpenModel(object? sender, RoutedEventArgs e)
    {
        Try(() =>
        {
            if (project?.CurrentRun is not { Length: > 0 }) return;
            var executable = project.CurrentModeler switch
            {
                "SketchUp" => installed.SketchUp, "Blender" => installed.Blender,
                "AutoCAD 3D" or "AutoCAD 2D Layout" => installed.AutoCad,
                "Rhino" => installed.Rhino, _ => installed.Max
            };
            // An empty slot for that software stops the launch with an error.
            if (executable is null) throw new IOException("The selected modeling software is not installed.");
            var model = WorkingModel.Current(project);
            // Pass the local file as one literal argument so its path cannot
            // rewrite adjacent command arguments.
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true,
                ArgumentList = { model } });
        });
    }

    /// <summary>
    /// Enables live 3ds Max mode and clears any pending run and revision. It also copies the value
    /// returned by Prepare to the clipboard and opens Explorer with that file selected. All of this
    /// happens under the edit lock and only while idle.
    /// </summary>
    private void ConnectLiveMax(object? sender, RoutedEventArgs e)
    {
        Try(() => { if (project is null || work != null) return; using (LockForEdit()) { var script = MaxLive.Prepare(project); project.LiveMax = true; project.PendingRun = ""; project.PendingRevision = "";
            project.Save(); System.Windows.Clipboard.SetText(script); AddAssistant("Open this project's model in 3ds Max, then Scripting → Run Script → Connect Console3D.ms. The script path is copied. Select the objects and click Use Max selection. Live mode is enabled but not connected until the script runs.");
            Process.Start(new ProcessStartInfo("explorer.exe") { Arguments = $"/select,\"{script}\"", UseShellExecute = true }); } });
    }

    /// <summary>
    /// Reads the current Max selection and stores it as the active objects for later changes,
    /// clearing any pending run.
    /// </summary>
    private async void CaptureLiveSelection(object? sender, RoutedEventArgs e)
    {
        if (project is null) return;
        await Execute(async token => { using var editLock = LockForEdit();
        var context = await MaxLive.Refresh(project, token);
        // The context must contain a "selection" array of strings. Otherwise the thrown error ends
        // up in the status bar through Execute.
        var selected = context.GetProperty("selection").EnumerateArray().Select(x => x.GetString()!).ToArray();
        if (selected.Length == 0) throw new InvalidOperationException("Select target objects in Max first.");
        project.ActiveObjectIds = selected;
        project.LiveMax = true;
        MaxLive.Context(project, context);
        project.PendingRun = ""; project.PendingRevision = "";
        project.Save();
        Report($"Live Max: {selected.Length} target objects selected. These remain active for follow-up changes.");
    });
    }

    /// <summary>
    /// Asks for a room name in a modal dialog whose button closes it only for non-blank text. The
    /// trimmed name is sent to Max first and saved to the project only after the send succeeds.
    /// </summary>
    private async void AssignLiveRoom(object? sender, RoutedEventArgs e)
    {
        if (project is null || work != null) return;
        var dialog = new Window { Title = "Assign selected Max objects to a room", Width = 440, Height = 200,
            Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(20) };
        var input = new TextBox { Text = project.ActiveRoom, Margin = new Thickness(0, 10, 0, 10) };
        panel.Children.Add(new TextBlock { Text = "Room name for the selected objects in Max" });
        panel.Children.Add(input);
        var ok = new Button { Content = "Assign room" }; ok.Click += (_, _) =>
        { if (!string.IsNullOrWhiteSpace(input.Text)) dialog.DialogResult = true; };
        panel.Children.Add(ok); dialog.Content = panel;
        if (dialog.ShowDialog() != true) return;
        await Execute(async token => { using var editLock = LockForEdit();
        await MaxLive.Send(project, "room", new Dictionary<string, object?> { ["room"] = input.Text.Trim() }, token);
        project.ActiveRoom = input.Text.Trim();
        project.Save();
    });
    }
}
