/*
 * Imports picked model files, renders the modeling chat history, and retries interrupted
 * generation for the main window. ModelImportFlow can convert a picked file through Blender first.
 * It then adds the file to the asset library, points the placed scene objects at the new asset,
 * and persists a chat entry. After that it runs the generation pipeline and records how the entry
 * finished. ChatHistoryRenderer and the small row classes add method delegates to
 * host.chatPageRows, and each one reaches host, project, costs and notices through its parent
 * context. PendingRecoveryScope reruns generation only while the project still matches its saved
 * recovery context, and restores the project's attachments afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Path = System.IO.Path;
using WpfButton = System.Windows.Controls.Button;

namespace ElviTia;

public partial class MainWindow
{
    private sealed partial class ModelImportFlow
    {
        /// <summary>
        /// Reads the picked path, optionally converts it, imports it as a model asset and then
        /// generates with the stored instruction. Cancellation reaches both the Blender conversion
        /// and the pipeline through the same token.
        /// </summary>
        internal async Task ImportAndGenerate(CancellationToken token)
        {
            MainWindow window = targetContext.ownerWindow;
            string path = picker.FileName;
            // Conversion runs only for Blender projects and non-.blend files. The extension test
            // ignores case, so "Chair.BLEND" is imported as is. Guid "N" gives 32 hex digits
            // without hyphens, so every conversion writes into its own folder under
            // Input/Converted.
            if (window.project.Modeler == "Blender" && !Path.GetExtension(path).Equals(".blend", StringComparison.OrdinalIgnoreCase))
            {
                window.Report("Importing model into Blender and packing its textures…");
                // A null Blender install becomes an IOException before any conversion starts. The
                // returned path replaces the picked one for the import below.
                path = await BlenderModelImport.Convert(
                    window.installed.Blender ?? throw new IOException("Blender is not installed."),
                    path,
                    window.project.Resolve("Input/Converted/" + Guid.NewGuid().ToString("N")),
                    token,
                    window.installed.MaxBatch);
            }
            // The asset add, the object relinking and the save all happen under the edit lock,
            // which is released when the using block exits, even on an exception.
            using (window.LockForEdit())
            {
                // The asset name is the picked file name without extension, " · ", the first 8 hex
                // digits of a new GUID, then ext. For example, "sofa.fbx" gives "sofa · 3f2a9c1b"
                // followed by ext.
                AssetLibrary.Add(window.project, [new LibraryCandidate("model", path, Path.GetFileNameWithoutExtension(picker.FileName) + " · " + Guid.NewGuid().ToString("N").Substring(0, 8) + ext, "")]);
                // matchPredicate is built once with ??= and then reused. It selects the ready
                // objects whose Id appears among placed, and each match is pointed at whichever
                // asset is last in project.Assets after the Add call.
                foreach (SceneObject placedObject in ready.Objects.Where(matchPredicate ??= o => placed.Any(p => p.Id == o.Id)))
                {
                    placedObject.AssetId = window.project.Assets.Last().Id;
                }
                window.project.Save();
                window.UpdateAssets();
            }
            // HistoryCount stores how many revisions existed at send time. IsOpenEntry and
            // IsEntryForRevision later compare it with the history to decide where this message
            // belongs.
            var entry = new ModelingChatEntry
            {
                SentAt = DateTime.UtcNow,
                Text = instruction,
                HistoryCount = window.project.History.Count
            };
            // The whole message list is read, extended and rewritten before generation starts, so
            // the sent message stays in the history even if the pipeline throws.
            List<ModelingChatEntry> messages = ModelingChat.Read(window.project);
            messages.Add(entry);
            Json.Save(window.project.Resolve("Chat/modeling-messages.json"), messages);
            window.AddSentMessage(entry);
            try
            {
                // The reserve scope is disposed when the try block exits. On failure that happens
                // before the catch block records the outcome.
                using var reserve = ReserveNotices(window.project, entry);
                // Unlike the retry path, no review, measurement or layout callbacks are passed
                // here. The ready scene and replacedIds are the only scene inputs given.
                await new Pipeline(window.installed, window.Report, null, true, null).Generate(
                    window.project, instruction, token, null, null, null, null, ready, replacedIds, null, null, false, null, false, null, null, "", false, null, false, null, null, null, null, null, null, null, null);
                ModelingChat.Finish(window.project, entry, "Completed", "");
            }
            catch (Exception ex)
            {
                // Cancellation is recorded as "Stopped" and any other error as "Needs attention",
                // with the exception message as detail. The rethrow still lets the caller see the
                // failure.
                ModelingChat.Finish(window.project, entry, ex is OperationCanceledException ? "Stopped" : "Needs attention", ex.Message);
                throw;
            }
        }
    }

    /// <summary>
    /// Recognises chat entries that failed with the same detail text at or after startedAt.
    /// </summary>
    private sealed class FailedAttemptFilter
    {
        public string failureDetail;
        public DateTime startedAt;
        public MainWindow host;

        internal bool IsSameFailure(ModelingChatEntry entry)
        {
            // Entries with no FinishedAt never match, whatever their status or detail.
            return entry.Status == "Needs attention"
                && entry.Detail == failureDetail
                && entry.FinishedAt is DateTime finished
                && finished >= startedAt;
        }

        internal void DrainEdits()
        {
            host.DrainPreviewEdits();
        }
    }

    /// <summary>
    /// Holds the state shared by every row context in one history render. The caller sets its
    /// fields, and the nested contexts reach host, costs and notices through their renderer
    /// reference.
    /// </summary>
    private sealed class ChatHistoryRenderer
    {
        public MainWindow host;
        public List<ReserveCoinsNotice> reserveNotices;
        public UsageLedger costs;
        public List<ModelApproval> approvals;
        public List<ModelingChatEntry> sentMessages;
        public Project previewSnapshot;
        public Func<Revision, bool> revisionFilter;
        public Action pendingAction;
        public Action secondaryAction;
        public Action tertiaryAction;
        public Func<ModelingChatEntry, bool> entryFilter;

        /// <summary>
        /// Queues rows in a fixed order: the sent message, its reserve notices, an optional status
        /// reply, the clarification choices, then one reply per failed usage step. All of these
        /// delegates share one SentMessageContext.
        /// </summary>
        internal void AddMessageRows(ModelingChatEntry message)
        {
            var context = new SentMessageContext { renderer = this, message = message };
            host.chatPageRows.Add(context.AddMessageToChat);
            // reserveFilter is cached on the context, so it is built at most once per message.
            foreach (ReserveCoinsNotice reserve in reserveNotices.Where(context.reserveFilter ??= new Func<ReserveCoinsNotice, bool>(context.IsReserveForMessage)))
            {
                var row = new ReserveNoticeRow { parent = context, reserve = reserve };
                host.chatPageRows.Add(row.AddReserveRow);
            }
            // The status reply is skipped only for an unfinished message whose detail needs a
            // top-up and that has an unpaid reserve for the current user. For example, "Needs
            // attention" with a top-up detail and a reserve Shortfall of 5 for this user shows the
            // reserve row but no status reply.
            if (context.message.Status != "Completed"
                && (!CreditTopUps.Needed(context.message.Detail) || !reserveNotices.Any(context.IsUnpaidReserveForMessage)))
            {
                host.chatPageRows.Add(context.AddStatusReply);
            }
            host.chatPageRows.Add(context.AddClarificationRow);
            // Failed steps are looked up against the costs ledger, this message, and the runs of
            // every revision in the history.
            foreach (UsageStep failed in CreditPricing.FailedSteps(costs, context.message, host.project.History.Select(r => r.Run)))
            {
                var row = new FailedStepRow { parent = context, failed = failed };
                host.chatPageRows.Add(row.AddFailedStepReply);
            }
        }

        /// <summary>
        /// Adds one "approved" row for each approval whose Run equals run. The filter delegate is
        /// cached on ApprovalRunFilter.
        /// </summary>
        internal void AddApprovalRows(string run)
        {
            var filter = new ApprovalRunFilter { renderer = this, run = run };
            foreach (ModelApproval approval in approvals.Where(filter.approvalFilter ??= new Func<ModelApproval, bool>(filter.IsRunMatch)))
            {
                var row = new ApprovalRow { parent = filter, approval = approval };
                host.chatPageRows.Add(row.AddApprovalMessage);
            }
        }

        internal void AddNextStepPrompt()
        {
            // Prompt priority: a pending placement run wins, then any earlier sent message, then
            // the modeler-specific first-run text.
            host.AddAssistant(host.project.PendingRun != ""
                ? "Placement review is waiting. Continue with the review button."
                : sentMessages.Count > 0
                    ? "The first model is not ready yet. Reply below with the missing details; earlier requirements are kept."
                    : host.project.Modeler == "AutoCAD 2D Layout"
                        ? "Your wall plan is ready. Choose 1–3 layouts and describe furniture positions, then Generate 2D Layout."
                        : "Your project is ready. Click Generate 3D Model; I will show model views here for review before anything else.");
        }

        internal bool IsNotUndone(Revision r)
        {
            return !host.project.UndoneRuns.Contains(r.Run);
        }

        internal void AddCreateRequest()
        {
            host.AddUser("Create a " + host.project.Type.ToLowerInvariant() + " model from " + Path.GetFileName(host.project.Input) + ". " + host.project.Instructions);
        }

        internal void AddImportRequest()
        {
            host.AddUser("Import existing 3ds Max model: " + Path.GetFileName(host.project.Input));
        }

        internal void AddImportedModelReply()
        {
            host.AddAssistant("Existing 3ds Max model imported. The source file is preserved in Input. Review this native preview, then describe the changes you want. Changes update the main model and keep a backup.");
            string preview = host.project.Resolve("Renders/imported/view-01.png");
            if (File.Exists(preview))
            {
                host.AddCameraView(preview, false, "", null);
            }
        }

        /// <summary>
        /// Open means not completed by any run and sent when the history was at least as long as it
        /// is now. With History.Count 3, an entry with HistoryCount 3 is open, and one with
        /// HistoryCount 2 is not.
        /// </summary>
        internal bool IsOpenEntry(ModelingChatEntry m)
        {
            return m.CompletedRun == "" && m.HistoryCount >= host.project.History.Count;
        }
    }

    private sealed class SentMessageContext
    {
        public ModelingChatEntry message;
        public ChatHistoryRenderer renderer;
        public Func<ReserveCoinsNotice, bool> reserveFilter;

        internal void AddMessageToChat()
        {
            renderer.host.AddSentMessage(message);
        }

        internal bool IsReserveForMessage(ReserveCoinsNotice n)
        {
            return n.TaskId == message.Id;
        }

        internal bool IsUnpaidReserveForMessage(ReserveCoinsNotice n)
        {
            // Unpaid means the same task, a positive shortfall, and the user of the current
            // customer account.
            return n.TaskId == message.Id && n.Shortfall > 0m && n.UserId == CustomerAccount.UserId;
        }

        /// <summary>
        /// "Sent" is shown as "Submitted · completion not recorded". The finish time follows " · "
        /// when present, and a non-empty detail goes on its own line. For example, Status "Stopped"
        /// with FinishedAt set and an empty Detail gives "Stopped · " plus the time.
        /// </summary>
        internal void AddStatusReply()
        {
            renderer.host.AddAssistant(
                (message.Status == "Sent" ? "Submitted · completion not recorded" : message.Status)
                + (message.FinishedAt.HasValue ? " · " + ChatTime(message.FinishedAt) : "")
                + (message.Detail.Length > 0 ? "\n" + message.Detail : ""));
        }

        internal void AddClarificationRow()
        {
            renderer.host.AddClarificationChoices(message);
        }
    }

    private sealed class ReserveNoticeRow
    {
        public ReserveCoinsNotice reserve;
        public SentMessageContext parent;

        internal void AddReserveRow()
        {
            parent.renderer.host.AddReserveCoins(reserve);
        }
    }

    private sealed class FailedStepRow
    {
        public UsageStep failed;
        public SentMessageContext parent;

        internal void AddFailedStepReply()
        {
            // Appends a fixed sentence to the pricing summary of the failed step.
            parent.renderer.host.AddAssistant(CreditPricing.StepSummary(failed, parent.renderer.host.project)
                + "\nModel change was not completed; the AI charge is separate from model validation.");
        }
    }

    private sealed class ApprovalRunFilter
    {
        public string run;
        public ChatHistoryRenderer renderer;
        public Func<ModelApproval, bool> approvalFilter;

        internal bool IsRunMatch(ModelApproval approval)
        {
            return approval.Run == run;
        }
    }

    private sealed class ApprovalRow
    {
        public ModelApproval approval;
        public ApprovalRunFilter parent;

        internal void AddApprovalMessage()
        {
            parent.renderer.host.AddAssistant("Model approved by you · " + ChatTime(approval.At));
        }
    }

    /// <summary>
    /// Per-revision state used while rendering one history entry. IsStepOfRun and IsRevisionRunStep
    /// apply the same Run test, and costStepFilter caches the latter.
    /// </summary>
    private sealed class RevisionRowContext
    {
        public Revision revision;
        public ChatHistoryRenderer renderer;
        public Func<ModelingChatEntry, bool> entryFilter;
        public Func<UsageStep, bool> stepRunFilter;
        public Func<UsageStep, bool> costStepFilter;

        internal bool IsEntryForRevision(ModelingChatEntry m)
        {
            // Matches uncompleted entries whose HistoryCount equals this revision's index in
            // History. If the revision is not in History, IndexOf returns -1 and no count can
            // match.
            return m.CompletedRun == "" && m.HistoryCount == renderer.host.project.History.IndexOf(revision);
        }

        internal bool IsCompletedByRevision(ModelingChatEntry m)
        {
            return m.CompletedRun == revision.Run;
        }

        internal void AddRevisionInstruction()
        {
            renderer.host.AddUser(revision.Instruction);
        }

        internal bool IsStepOfRun(UsageStep s)
        {
            return s.Run == revision.Run;
        }

        internal void AddReferenceImageRow()
        {
            renderer.host.AddReferenceImages(revision.Attachments);
        }

        internal bool IsRevisionRunStep(UsageStep s)
        {
            return s.Run == revision.Run;
        }
    }

    private sealed class RevisionVersionRow
    {
        public ModelingChatEntry submitted;
        public int versionNumber;
        public RevisionRowContext context;

        internal void AddSubmittedMessage()
        {
            context.renderer.host.AddSentMessage(submitted);
        }

        /// <summary>
        /// Renders the headline, a collapsed details expander and the previews for one saved
        /// version.
        /// </summary>
        internal void AddVersionDetails()
        {
            MainWindow window = context.renderer.host;
            Revision revision = context.revision;
            try
            {
                // If scene.json is missing or unreadable with an IOException, everything below is
                // replaced by one assistant message. Other exception types are not caught here.
                Scene scene = Json.Read<Scene>(window.project.Resolve(revision.Run + "/scene.json"));
                UsageStep[] steps = context.renderer.costs.Steps
                    .Where(context.costStepFilter ??= new Func<UsageStep, bool>(context.IsRevisionRunStep))
                    .ToArray();
                // A run counts as AI-backed when any request in its steps has a non-empty model
                // name or response id.
                bool usedAi = steps.Any(s => s.Requests.Any(r => r.Model.Length > 0 || r.ResponseId.Length > 0));
                // Local-only steps summarise the revision instruction, AI steps summarise the
                // scene summary, and anything else shows the cleaned scene summary unchanged.
                string summary = steps.Any(s => CreditPricing.IsLocal(s)) && !usedAi
                    ? CustomerCopy.Completed(revision.Instruction, false)
                    : usedAi
                        ? CustomerCopy.Completed(scene.Summary, true)
                        : CustomerCopy.Clean(scene.Summary);
                // The headline is the first non-empty line, or "Model ready." when the summary has
                // no text.
                string headline = summary.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "Model ready.";
                // Long headlines are cut to 157 characters plus an ellipsis, which gives 158
                // characters in all.
                if (headline.Length > 160)
                {
                    headline = headline.Substring(0, 157) + "…";
                }
                window.AddAssistant(headline + "\nModel version " + versionNumber + " · " + ChatTime(revision.Created));
                var details = new Expander
                {
                    Header = "Model details",
                    IsExpanded = false,
                    Margin = new System.Windows.Thickness(4, 0, 4, 8)
                };
                details.Content = SelectableChatText.Create(
                    "Version " + versionNumber + " · " + revision.Modeler + " · " + revision.PlanningModel + "\n" + summary + "\n" + string.Join("\n", scene.Assumptions),
                    null,
                    12,
                    null,
                    new System.Windows.Thickness(8));
                window.ChatMessages.Children.Add(details);
                // Only the last segment of the run path names the renders folder.
                string renders = window.project.Resolve("Renders/" + Path.GetFileName(revision.Run));
                if (revision.Modeler == "AutoCAD 2D Layout")
                {
                    // For 2D layouts the saved drawing preview is regenerated into view-01.png
                    // before the saved views are listed below.
                    LayoutDrawingPreview.RefreshSaved(window.project, revision.Run, Path.Combine(renders, "view-01.png"));
                }
                if (revision.Modeler != "AutoCAD 2D Layout")
                {
                    // 3D previews load lazily. The panel first holds only a button, and the token
                    // is taken from chatPreviewWork when the row is built.
                    var loader = new CameraPreviewLoader { row = this, cameraHost = new StackPanel() };
                    window.ChatMessages.Children.Add(loader.cameraHost);
                    loader.previewToken = window.chatPreviewWork.Token;
                    var showPreviews = new WpfButton
                    {
                        Content = "Show camera previews",
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                        Margin = new System.Windows.Thickness(8),
                        Padding = new System.Windows.Thickness(10, 5, 10, 5)
                    };
                    showPreviews.Click += loader.OnPreviewButtonClick;
                    loader.cameraHost.Children.Add(showPreviews);
                }
                else
                {
                    // View numbers are zero-based, while the files are one-based with two digits,
                    // so index 0 maps to view-01.png. Missing files are skipped, and the camera
                    // name serves as the caption.
                    int[] views = ChatRevisionViews.Read(window.project, revision, scene);
                    if (Directory.Exists(renders))
                    {
                        foreach (int index in views)
                        {
                            string preview = Path.Combine(renders, $"view-{index + 1:00}.png");
                            if (File.Exists(preview))
                            {
                                window.AddCameraView(preview, true, scene.Cameras[index].Name, null);
                            }
                        }
                    }
                }
            }
            catch (IOException)
            {
                window.AddAssistant("A previous model version could not be loaded from disk.");
            }
        }
    }

    private sealed class StepSummaryRow
    {
        public UsageStep step;
        public RevisionVersionRow parent;

        internal void AddStepSummary()
        {
            parent.context.renderer.host.AddAssistant(CreditPricing.StepSummary(step, parent.context.renderer.host.project));
        }
    }

    private sealed class CameraPreviewLoader
    {
        public StackPanel cameraHost;
        public CancellationToken previewToken;
        public RevisionVersionRow row;

        /// <summary>
        /// Clears the panel, which also removes the button, shows a loading line, and then hands
        /// the panel to ShowSavedChatCameras along with the preview snapshot.
        /// </summary>
        internal void LoadCameraPreviews()
        {
            cameraHost.Children.Clear();
            cameraHost.Children.Add(new TextBlock
            {
                Text = "Loading saved camera previews…",
                Margin = new System.Windows.Thickness(12)
            });
            row.context.renderer.host.ShowSavedChatCameras(row.context.renderer.previewSnapshot, row.context.revision, cameraHost, previewToken);
        }

        internal void OnPreviewButtonClick(object sender, System.Windows.RoutedEventArgs e)
        {
            LoadCameraPreviews();
        }
    }

    private sealed class PendingRecoveryScope
    {
        public MainWindow host;
        public Project target;
        public PendingAiRecovery saved;
        public Func<CancellationToken, Task> generateRunner;

        /// <summary>
        /// Clicks are ignored while other work runs or once a different project is open. The runner
        /// delegate is created only once per scope.
        /// </summary>
        internal async void OnRetryClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (host.work != null || host.project != target) return;
            await host.Execute(generateRunner ??= new Func<CancellationToken, Task>(RunRetryGeneration));
        }

        /// <summary>
        /// Both guards throw before any pipeline call, so no new request is made when the project
        /// no longer matches.
        /// </summary>
        internal async Task RunRetryGeneration(CancellationToken token)
        {
            // A saved context is valid only while the project keeps the same current run and
            // modeler.
            if (saved != null && (saved.CurrentRun != target.CurrentRun || saved.Modeler != target.Modeler))
            {
                throw new InvalidOperationException("The project model changed after this request. No new request was sent.");
            }
            // Without a saved context, a retry is allowed only when the project has no current
            // run.
            if (saved == null && target.CurrentRun.Length > 0)
            {
                throw new InvalidOperationException("This older revision has no saved recovery context. No new request was sent. Check its job and billing status first.");
            }
            // The current attachments are kept so that the finally block can restore them after
            // the saved ones are swapped in.
            List<string> attachments = target.RevisionAttachments;
            PendingAiRecovery.ReadOnly.Value = true;
            try
            {
                if (saved != null)
                {
                    // A copy of the saved attachments is used, so the recovery record's own list
                    // is not shared with the project.
                    target.RevisionAttachments = saved.Attachments.ToList();
                }
                // With no saved context this passes an empty revision, no reference ids,
                // AdditionsOnly false and an empty window action.
                await new Pipeline(host.installed, host.Report, null, true, null).Generate(
                    target, saved?.Revision ?? "", token,
                    host.ReviewPlacement, host.AskMeasurements, host.ReviewLivePreview, host.ChooseLayout,
                    null, null, null, saved?.ReferenceIds, saved?.AdditionsOnly ?? false, null, false, null, null, saved?.WindowAction ?? "", false, null, false, null, null, null, null, null, null, null, null);
            }
            finally
            {
                // Runs on success, failure and cancellation alike. It clears the read-only flag,
                // restores the attachments and saves the project.
                PendingAiRecovery.ReadOnly.Value = false;
                target.RevisionAttachments = attachments;
                target.Save();
            }
        }
    }
}
