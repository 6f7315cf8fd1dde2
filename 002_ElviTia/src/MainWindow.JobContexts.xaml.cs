/*
 * Runs queued preview edits against a project's scene and holds small context objects that carry
 * captured state into callbacks for progress display, credit snapshots, library matching, the
 * measurement dialog and model placement. ApplyQueuedPreviewJob first checks that the job still
 * belongs to the open project and marks every batch item Running. It then takes one of four paths:
 * finish a billed job that was already delivered, run a reference edit, rebase a multi-item batch,
 * or apply a single edit before calling Pipeline.Generate. On failure it marks every batch item
 * and rethrows. Document windows get resize and undo callbacks that feed back into the edit queue
 * and Execute.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElviTia.Commercial;
using ElviTia.Identity;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Directory = System.IO.Directory;
using File = System.IO.File;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MouseButton = System.Windows.Input.MouseButton;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextWrapping = System.Windows.TextWrapping;

namespace ElviTia;
public partial class MainWindow : Window
{
    /// <summary>
    /// Binds one queued edit to the main window so ReviewDraft can be passed as a single-argument
    /// callback that forwards the draft to ReviewElevation.
    /// </summary>
    private sealed class EditJobContext
    {
        public MainWindow host = null!;
        public PreviewQueuedEdit job = null!;

        internal Task<Scene> ReviewDraft(Scene draft, CancellationToken ct) => host.ReviewElevation(job, draft, ct);
    }

    /// <summary>
    /// Captures the preview window, the main window and the project so progress updates can be
    /// pushed to that one preview window.
    /// </summary>
    private sealed class ProgressRefreshContext
    {
        public ModelPreviewWindow window = null!;
        public MainWindow mainWindow = null!;
        public Project owner = null!;

        internal void PushWorkProgress()
        {
            // The timing snapshot is sent only while this window's project is the current progress
            // owner; otherwise it is null, but the status text is always passed.
            window.ShowWorkProgress(ReferenceEquals(mainWindow.progressOwner, owner) ? mainWindow.WorkTiming.Snapshot : null, mainWindow.StatusText.Text);
        }

        internal void DetachWorkProgress(object sender, EventArgs e)
        {
            // Its signature fits an event handler; removing the subscription stops further pushes
            // to this window.
            mainWindow.WorkTiming.Changed -= PushWorkProgress;
        }
    }

    private sealed class CreditSnapshotContext
    {
        public Project? current;

        internal string BuildSnapshotKey()
        {
            // With no project the key is just "|" plus the wallet signature; otherwise the ledger
            // and work-receipts signatures are appended, so a change to any of these files yields
            // a different key.
            return current?.Root + "|" + GetFileSignature(CreditWallet.FilePath) + "|" + (current == null ? ""
                : GetFileSignature(UsageLedger.PathFor(current)) + "|" + GetFileSignature(current.Resolve("Usage/work-receipts.json")));
        }

        internal (CreditWalletState, UsageLedger?) LoadCreditState()
        {
            UsageLedger? ledger = current == null ? null : UsageLedger.Load(current);
            // A recorded credit-tracking error makes the ledger resync the wallet and then clears
            // the error on this in-memory ledger.
            if (ledger != null && ledger.CreditTrackingError.Length > 0)
            {
                CreditWallet.Sync(current!, ledger, null);
                ledger.CreditTrackingError = "";
            }
            // The wallet is loaded after the sync, so it reflects any correction just made.
            return (CreditWallet.Load(null), ledger);
        }
    }

    private sealed class LibraryCandidateContext
    {
        public LibraryCandidate Candidate = null!;

        /// <summary>
        /// Names are compared with ==, which is ordinal and case-sensitive.
        /// </summary>
        internal bool MatchesCandidateName(LibraryCandidate other) => other.Display == Candidate.Display;

        internal bool MatchesPreferredAsset(ProjectAsset asset) => asset.Preferred && asset.Name == Candidate.Display;
    }

    private sealed class PreferredAssetContext
    {
        public LibraryCandidate candidate = null!;

        /// <summary>
        /// The same rule as MatchesPreferredAsset, kept on a context that holds only the candidate.
        /// </summary>
        internal bool MatchesPreferredCandidate(ProjectAsset asset) => asset.Preferred && asset.Name == candidate.Display;
    }

    private sealed class MeasurementDialogContext
    {
        public StackPanel panel = null!;
        public MainWindow ownerWindow = null!;
        public TextBox feature = null!;
        public TextBox size = null!;
        public TextBox other = null!;
        public MeasurementInfo? answer;
        public Window dialog = null!;
        public TextBlock error = null!;

        /// <summary>
        /// Appends a caption and a box to the panel in that order; a height above the default 34
        /// turns the box into a multi-line field that accepts Enter.
        /// </summary>
        internal TextBox AddLabeledTextBox(string label, string hint, int height = 34)
        {
            panel.Children.Add(new TextBlock { Text = label });
            var box = new TextBox
            {
                Height = height,
                ToolTip = hint,
                Margin = new Thickness(0, 4, 0, 10),
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = height > 34
            };
            panel.Children.Add(box);
            return box;
        }

        internal void OnConfirmClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The units come from the owner window's Units control, so the dialog never asks
                // for them.
                string units = Choice(ownerWindow.Units);
                var info = new MeasurementInfo
                {
                    Units = units,
                    Feature = feature.Text.Trim(),
                    Size = size.Text.Trim(),
                    OtherSizes = other.Text.Trim()
                };
                // If Validate throws, the catch shows its message and the dialog stays open with
                // answer unchanged.
                info.Validate();
                answer = info;
                // Setting DialogResult closes a window shown with ShowDialog, and answer is set
                // just before it, so a true result always comes with a validated answer.
                dialog.DialogResult = true;
            }
            catch (Exception ex)
            {
                error.Text = ex.Message;
            }
        }

        internal void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            dialog.DialogResult = false;
        }
    }

    private sealed class PlaceModelState
    {
        public string[] targetIds = null!;
        public MainWindow ownerWindow = null!;

        /// <summary>
        /// Only the first id is compared, so targetIds must hold at least one element or indexing
        /// throws.
        /// </summary>
        internal bool MatchesTargetId(SceneObject o) => o.Id == targetIds[0];
    }

    private sealed partial class ModelImportFlow
    {
        public ProjectAsset asset = null!;
        public Microsoft.Win32.OpenFileDialog picker = null!;
        public string ext = "";
        public Scene ready = null!;
        public List<SceneObject> placed = null!;
        public string instruction = "";
        public string[] replacedIds = null!;
        public PlaceModelState targetContext = null!;
        /// <summary>
        /// Stays null until a caller assigns a filter for scene objects.
        /// </summary>
        public Func<SceneObject, bool>? matchPredicate;

        internal bool MatchesAsset(SceneObject o) => o.AssetId == asset.Id;

        /// <summary>
        /// Scans placed on every call, so checking many objects costs their count times the placed
        /// count.
        /// </summary>
        internal bool HasPlacedObjectWithSameId(SceneObject o) => placed.Any(p => p.Id == o.Id);
    }

    async Task<bool> ApplyQueuedPreviewJob(PreviewQueuedEdit job, List<PreviewQueuedEdit> batch, CancellationToken token)
    {
        try
        {
            // A reference comparison, so reopening or switching projects after queuing fails the
            // job even if the same folder is loaded again.
            if (!ReferenceEquals(project, job.Owner)) throw new IOException("Project changed before queued edit could start.");
            ModelPlacement.CheckProject(job.Owner);
            // Each item records the history length at the moment it starts running.
            foreach (var item in batch) { item.Entry.HistoryCount = job.Owner.History.Count; UpdateQueuedChat(item, "Running"); }
            Report("Applying queued edit: " + job.Entry.Text);
            // Any job that is none of the scene-only kinds listed depends on job.Source, so that
            // file must still exist with the stamp captured when it was queued.
            if (!job.DeleteObjects && job.FaceTexture?.Remove != true && !job.RemoveTexture && job.LocalKitchen == null
                && job.ObjectTransform == null && job.WindowCovering == null && job.LibraryAddition == null
                && job.CopiedObjects.Count == 0 && job.OpeningCreation == null && job.MovedObjects.Count == 0
                && (!job.WallAddition || job.Source.Length > 0) && !WindowOptions.Actions.Contains(job.WindowAction)
                && !(job.ReferenceDesign && job.InstructionRemodel && job.Source.Length == 0))
                if (!File.Exists(job.Source) || WorkingModel.Stamp(job.Source) != job.SourceStamp) throw new IOException("The selected source file changed or is missing. Choose it again.");
            // A billed job that was already delivered is only marked Completed, so its work is not
            // run again.
            if (WorkBilling.Category(job) != null && await WorkBilling.ResumeDelivered(job.Owner, WorkBilling.Id(job)))
            { UpdateQueuedChat(job, "Completed"); return true; }
            Scene original = Json.Read<Scene>(job.Owner.Resolve(job.Owner.CurrentRun + "/scene.json"));
            if (job.ReferenceDesign)
            {
                PreviewReferenceDesign.CheckTargets(original, job);
                await RunReferenceEdit(job, token);
                UpdateQueuedChat(job, "Completed"); return true;
            }
            Scene working;
            // For several items the edits are folded in order, e.g. Rebase(Rebase(Rebase(original,
            // a), b), c) for three items, and their target ids are merged without duplicates.
            if (batch.Count > 1)
            {
                working = batch.Aggregate(original, (current, item) => PreviewQueuedEdit.Rebase(current, item));
                string[] batchTargets = batch.SelectMany(j => j.TargetIds).Distinct().ToArray();
                bool batchOpenings = batch.Any(j => j.OpeningChange);
                string description = "Apply " + batch.Count + " preview corrections · " + job.Entry.Id;
                foreach (var item in batch) item.BatchInstruction = description;
                // Every item's shared instruction is saved to the queue before generation starts.
                SavePreviewQueue(job.Owner);
                await new Pipeline(installed, Report).Generate(job.Owner, description, token, null, null, null,
                    null, working, null, null, null, false, batchTargets, batchOpenings,
                    localKitchen: job.LocalKitchen == null ? null
                        : new LocalKitchenRequest { BoundaryBatch = batch.Select(j => j.LocalKitchen!).ToArray() });
                foreach (var item in batch) UpdateQueuedChat(item, "Completed");
                return true;
            }
            PreviewQueuedEdit.Rebase(original, job, "a_123456789abc");
            // Scene-only edits are rebased under the edit lock, which is released at the end of
            // the block.
            if (job.LocalKitchen != null || job.DeleteObjects || job.FaceTexture?.Remove == true || job.RemoveTexture || job.ObjectTransform != null
                || job.WindowCovering != null || job.LibraryAddition != null || job.CopiedObjects.Count > 0 || job.OpeningCreation != null || job.MovedObjects.Count > 0)
            {
                using FileStream editLock = LockForEdit();
                working = PreviewQueuedEdit.Rebase(original, job);
            }
            else
            {
                string source = job.Source;
                // Model edits in Blender projects are converted first unless the source is already
                // a .blend file, each conversion going into its own new folder under
                // Input/Converted.
                if (!job.Texture && job.Owner.Modeler == "Blender" && !Path.GetExtension(source).Equals(".blend", StringComparison.OrdinalIgnoreCase))
                {
                    string blender = installed.Blender ?? throw new IOException("Blender is not installed.");
                    source = await BlenderModelImport.Convert(blender, source, job.Owner.Resolve("Input/Converted/" + Guid.NewGuid().ToString("N")), token, installed.MaxBatch);
                }
                using var editLock = LockForEdit();
                // The new asset is named after the source file plus eight hex characters, e.g.
                // "chair.obj · 3f2a9c1d".
                AssetLibrary.Add(job.Owner, [new LibraryCandidate(job.Texture ? "texture" : "model", source,
                    Path.GetFileName(job.Source) + " · " + Guid.NewGuid().ToString("N")[..8])]);
                // Reads the id of the last asset, which relies on Add appending the new entry at
                // the end.
                working = PreviewQueuedEdit.Rebase(original, job, job.Owner.Assets.Last().Id);
                job.Owner.Save(); UpdateAssets();
            }
            // Texture jobs pass their targets in the texture slot and model jobs in the model
            // slot, and billing data lets a later run detect that this work was already delivered.
            await new Pipeline(installed, Report).Generate(job.Owner, job.Entry.Text, token, null, null, null,
                null, working, job.Texture ? null : job.TargetIds, job.Texture ? job.TargetIds : null, null,
                false, job.MovedObjects.Count > 0 ? job.TargetIds : null, job.OpeningChange, job.OpeningCreation,
                job.CopiedObjects.Count > 0 ? job.TargetIds : null, "", job.WindowCovering != null || job.LibraryAddition != null,
                job.ObjectTransform, job.RemoveTexture, job.FaceTexture,
                deleteObject: job.DeleteObjects ? job.TargetIds : null,
                localKitchen: job.LocalKitchen,
                billingCategory: WorkBilling.Category(job), billingId: WorkBilling.Id(job));
            UpdateQueuedChat(job, "Completed"); return true;
        }
        catch (Exception ex)
        {
            // Cancellation marks each item Stopped and any other error marks it Needs attention,
            // and the exception is rethrown to the caller.
            foreach (var item in batch)
                UpdateQueuedChat(item, ex is OperationCanceledException ? "Stopped" : "Needs attention", ex.Message);
            throw;
        }
    }

    WorkspaceDocumentWindow CreateDocumentWindow(Project owner, string path)
    {
        // Reads the scene from the given path and wires the window's resize and undo actions back
        // to this project.
        return new WorkingDrawingsWindow(owner, Json.Read<Scene>(path))
        {
            ApplyLinkedResize = (request, expected) => ApplyLinkedResizeAsync(owner, request, expected),
            UndoLinkedResize = expected => UndoLinkedResizeAsync(owner, expected)
        };
    }

    async Task ApplyLinkedResizeAsync(Project owner, LocalKitchenRequest request, string expected)
    {
        EnsureDirectDrawingReady(owner, expected);
        await CaptureLocalKitchen(Json.Read<Scene>(owner.Resolve(expected + "/scene.json")), owner,
            request);
        // Finds the latest journal entry for this exact request and project by reference; Last
        // throws if none was queued.
        var item = previewEditJournal.Last(queued => ReferenceEquals(queued.LocalKitchen, request)
            && ReferenceEquals(queued.Owner, owner));
        // Polls every 200 ms until the item leaves Queued or Running, then every 100 ms until no
        // work is active and draining has finished.
        while (item.Status == "Queued" || item.Status == "Running")
            await Task.Delay(200);
        while (work != null || drainingPreviewEdits) await Task.Delay(100);
        // Any final status other than Completed is reported as a failure.
        if (item.Status != "Completed") throw new IOException("Model resize did not complete. Your 2D draft is retained; check the modeling task details.");
        RefreshQueuedPreviews();
    }
    async Task UndoLinkedResizeAsync(Project owner, string expected)
    {
        EnsureDirectDrawingReady(owner, expected);
        // Undo needs at least one saved revision.
        if (RevisionUndo.Read(owner).Count == 0) throw new IOException("No saved model edit to undo.");
        await Execute(async token =>
        {
            await RevisionUndo.Undo(owner, token);
            Report("2D and 3D model edit undone.");
        });
        // A finished undo must move the current run away from the expected one; if it did not
        // move, the undo is treated as failed.
        if (owner.CurrentRun == expected) throw new IOException("Undo did not complete. Check the task details.");
        RefreshQueuedPreviews();
    }
}
