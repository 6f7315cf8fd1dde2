/*
 * Holds the small state objects MainWindow uses as closure targets for event handlers and LINQ
 * predicates around preview editing. PreviewCaptureHandlers binds one preview window and its
 * project to the host window and forwards each capture request with that pair. For resize and
 * undo, it waits on the queued job before refreshing the linked drawing. The clarification classes
 * drive a paged list of answer buttons that turn a choice into a reply and apply it. The
 * pending-edit classes put a saved "Needs attention" entry back into the journal and queue, and
 * DrainBatchContext runs one local kitchen job through capture, object placement, save with an
 * undo checkpoint, and sync.
 */
using ElviTia.Commercial;
using ElviTia.Identity;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;

namespace ElviTia {
public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
	private sealed partial class PreviewCaptureHandlers {
		internal Task OpenRealisticPreview(string id, RenderImage image) => Host.OpenRealisticPreviewRender(owner, id, image);
		/// <summary>
		/// When the preview window closes, every registered pair holding that window is dropped;
		/// the predicate is created once and reused through the ??= assignment.
		/// </summary>
		internal void OnPreviewWindowClosed(object a, System.EventArgs b) => Host.previewEditWindows.RemoveAll(MatchProjectPreview ??= IsSameWindow);
		internal bool IsSameWindow(ValueTuple<ModelPreviewWindow, Project> x) => x.Item1 == window;
		internal Task RunLocalKitchenCapture(LocalKitchenRequest request) => Host.CaptureLocalKitchen(window, owner, request);
		/// <summary>
		/// Queues a local kitchen resize, then blocks until that job and all host work have
		/// settled. Only then is the drawing refreshed, so the drawing never shows a model that is
		/// still changing.
		/// </summary>
		internal async Task ResizeModelAndRefresh(LocalKitchenRequest request, string expected) {
			Host.EnsureDrawingReady(window, owner, expected);
			await Host.CaptureLocalKitchen(window, owner, request);
			// The newest journal entry with an equal request and this owner is taken, so an
			// earlier identical request is not watched instead; Last throws if the capture added
			// no such entry.
			var job = Host.previewEditJournal.Last(j => j.LocalKitchen == request && j.Owner == owner);
			while (job.Status == "Queued" || job.Status == "Running")
				await Task.Delay(200);
			// The job can leave Queued or Running while the host is still busy or draining preview
			// edits, so this second wait keeps the refresh behind that work.
			while (Host.work != null || Host.drainingPreviewEdits)
				await Task.Delay(100);
			// Any final status other than Completed stops here, before the drawing refresh, so a
			// failed resize leaves the drawing untouched.
			if (job.Status != "Completed") throw new IOException("Model resize did not complete. Check the modeling task details; no drawing-only change was applied.");
			await Host.RefreshLinkedDrawingPreview(window, owner);
		}
		internal async Task UndoEditAndRefresh(string expected) {
			Host.EnsureDrawingReady(window, owner, expected);
			// An empty undo list is rejected up front rather than running a no-op task.
			if (RevisionUndo.Read(owner).Count == 0) throw new IOException("No saved model edit to undo.");
			await Host.Execute(UndoRevisionWork ??= UndoRevision);
			// Host.Execute returning is not proof of success; the undo counts as done only if the
			// owner's current run has moved off the expected one.
			if (owner.CurrentRun == expected) throw new IOException("Undo did not complete. Check the task details.");
			Host.RefreshQueuedPreviews();
			await Host.RefreshLinkedDrawingPreview(window, owner);
		}
		internal async Task UndoRevision(CancellationToken token) {
			await RevisionUndo.Undo(owner, token);
			Host.Report("2D and 3D model edit undone.");
		}
		/// <summary>
		/// True only when the host shows this project, some journal entry of this owner is a
		/// boundary resize, and the owner's newest entry passes the cached active check. The Any
		/// test guarantees TakeLast yields one entry, so All is never true on an empty set.
		/// </summary>
		internal bool HasPendingBoundaryResize() => Host.project == owner
&& Host.previewEditJournal.Any(BoundaryResizeFilter ??= IsBoundaryResizeOwned)
&& Host.previewEditJournal.Where(OwnerEditFilter ??= IsOwnedEdit).TakeLast(1).All(DelegateCache.PreviewEditPredicate ??= DelegateCache.Instance.IsLocalBoundaryResizeActive);
		internal bool IsBoundaryResizeOwned(PreviewQueuedEdit j) => j.Owner == owner && (j.LocalKitchen?.BoundaryResize ?? false);
		internal bool IsOwnedEdit(PreviewQueuedEdit j) => j.Owner == owner;
		internal Task RunObjectTransform(ObjectTransformRequest request) => Host.CaptureObjectTransform(window, owner, request);
		internal Task RunObjectInstructions(string[] ids, string instructions) => Host.CaptureObjectInstructions(window, owner, ids, instructions);
		internal Task RunWindowOption(string[] ids, string action, string notes) => Host.CaptureWindowOption(window, owner, ids, action, notes);
		internal Task RunMarkedStorage(MarkedStorageRequest r) => Host.CaptureMarkedStorage(window, owner, r);
		internal Task RunWallAddition(string id, string kind, string run) => Host.CaptureWallAddition(window, owner, id, kind, run);
		internal Task RunElevation(string id, string run) => Host.CaptureElevation(window, owner, id, run);
		internal Task RunReferenceCapture(string[] ids, string run) => Host.CaptureReferenceEdit(window, owner, ids, run);
		internal Task RunAddOpening(AddOpeningRequest request, string run) => Host.CaptureAddOpening(owner, request, run);
		internal Task RunOpeningResize(string[] ids, double[] edges, string run) => Host.CaptureOpeningResize(owner, ids, edges, run, window.MoveSnapshot());
		internal Task RunObjectCopy(List<SceneObject> copies) => Host.CaptureObjectCopy(owner, copies);
		internal Task RunObjectMove(string[] ids, double[] delta, string run) => Host.CaptureObjectMove(owner, ids, delta, run, window.MoveSnapshot());
		internal Task RunPlanMove(string[] ids, string run) => Host.CapturePlanMove(window, owner, ids, run);
		internal Task RunPreviewEdit(string[] ids, bool texture, string run) => Host.CapturePreviewEdit(window, owner, ids, texture, run);
	}
	/// <summary>
	/// The create delegate must be set before CreateWorkspaceWindow is called; its
	/// WorkingDrawingsWindow is handed back as a WorkspaceDocumentWindow.
	/// </summary>
	sealed class WorkspaceWindowFactory {
		public Func<WorkingDrawingsWindow> create;
		internal WorkspaceDocumentWindow CreateWorkspaceWindow() => create();
	}
	sealed class LocalKitchenMatcher {
		public LocalKitchenRequest request;
		public PreviewCaptureHandlers Handlers;
		internal bool MatchesRequestAndOwner(PreviewQueuedEdit j) => j.LocalKitchen == request && j.Owner == Handlers.owner;
	}
	sealed class ClarificationChoiceState {
		public MainWindow MainWindowRef;
		public string projectRoot;
		public ModelingChatEntry message;
		public StackPanel panel;
		public List<Button> choiceRows;
	}
	sealed class ClarificationButtonState {
		public ClarificationChoice choice;
		public Button button;
		public ClarificationChoiceState PanelContext;
		/// <summary>
		/// A click is ignored unless no work is running, the same project is still open, and this
		/// message is still the newest chat entry, so answers to stale questions are dropped.
		/// </summary>
		internal void OnChoiceClicked(object a, RoutedEventArgs b) {
			if (PanelContext.MainWindowRef.work != null || PanelContext.MainWindowRef.project?.Root != PanelContext.projectRoot
|| ModelingChat.Read(PanelContext.MainWindowRef.project).LastOrDefault()?.Id != PanelContext.message.Id) return;
			// Typed text is never overwritten; the user must send or clear it first.
			if (!string.IsNullOrWhiteSpace(PanelContext.MainWindowRef.RevisionInput.Text)) {
				PanelContext.MainWindowRef.StatusText.Text = "Send or clear your typed reply before choosing an answer."; return;
			}
			// The panel is disabled before applying, so a second choice cannot be sent for the
			// same question.
			PanelContext.panel.IsEnabled = false;
			PanelContext.MainWindowRef.RevisionInput.Text = "Answer to the pending clarification: " + choice.Answer;
			PanelContext.MainWindowRef.ApplyChange(button, new RoutedEventArgs());
		}
	}
	sealed class ChoicePager {
		public int page;
		public Button back;
		public Button next;
		public TextBlock count;
		public ClarificationChoiceState PanelContext;
		/// <summary>
		/// Shows four rows per page by integer division of the row index. With 9 rows: page 0 shows
		/// rows 0–3, page 2 shows only row 8, and the label reads "3 / 3" because (9 + 3) / 4 = 3.
		/// </summary>
		internal void RefreshPage() {
			for (int a = 0; a < PanelContext.choiceRows.Count; a++) PanelContext.choiceRows[a].Visibility = a / 4 == page ? Visibility.Visible : Visibility.Collapsed;
			// Next is enabled while rows remain past this page: on page 1 with 9 rows, 8 < 9
			// enables it; on page 2, 12 < 9 disables it.
			back.IsEnabled = page > 0; next.IsEnabled = (page + 1) * 4 < PanelContext.choiceRows.Count;
			count.Text = $"{page + 1} / {(PanelContext.choiceRows.Count + 3) / 4}";
		}
		internal void GoBack(object a, RoutedEventArgs b) { page--; RefreshPage(); }
		internal void GoForward(object a, RoutedEventArgs b) { page++; RefreshPage(); }
	}
	sealed class PendingEditsContext {
		public List<WorkReceipt> receipts;
		public MainWindow Window;
		public Project owner;
		public Func<PreviewQueuedEdit, bool> EditFilter;
		/// <summary>
		/// Matches local kitchen edits marked "Needs attention" that have a receipt with the edit's
		/// billing id and the signed-in user's id.
		/// </summary>
		internal bool IsNeedsAttentionEdit(PreviewQueuedEdit j) => j.LocalKitchen != null && j.Status == "Needs attention"
	&& receipts.Any(r => r.Id == WorkBilling.Id(j) && r.UserId == CustomerAccount.UserId);
	}
	sealed class PendingEditItem {
		public PreviewQueuedEdit saved;
		public PendingEditsContext Context;
		public Func<PreviewQueuedEdit, bool> MatchFilter;
		internal bool IsSavedEditMatch(PreviewQueuedEdit j) => j.Entry.Id == saved.Entry.Id && j.Status == "Needs attention";
	}
	sealed class PendingEditButton {
		public Button button;
		public PendingEditItem Context;
		/// <summary>
		/// Puts one saved "Needs attention" edit back into the live queue, along with the other
		/// saved edits of the same project.
		/// </summary>
		internal void OnRestoreClicked(object a, RoutedEventArgs b) {
			var state = new RestoreState { Context = this };
			var main = Context.Context.Window;
			var owner = Context.Context.owner;
			// Restoring only happens when nothing is running, the project is still open, and the
			// preview queue is empty.
			if (main.work != null || main.project != owner || main.previewEdits.Count > 0) return;
			// SingleOrDefault returns null when the saved entry is gone or no longer needs
			// attention, and throws if the file holds two such entries.
			state.current = Json.Read<List<PreviewQueuedEdit>>(QueuePath(owner)).SingleOrDefault(Context.MatchFilter ??= Context.IsSavedEditMatch);
			if (state.current == null) return;
			state.current.Owner = owner;
			state.current.Status = "Queued";
			// Any journal copy of this entry for this owner is removed first, so only the freshly
			// read, re-queued copy remains.
			main.previewEditJournal.RemoveAll(state.IsSameOwnedEntry);
			// The queue file is read again here, so these objects are separate from the restored
			// one. Entries already in the journal for this owner are skipped, and added ones keep
			// their saved status.
			foreach (var other in Json.Read<List<PreviewQueuedEdit>>(QueuePath(owner)).Where(state.NotSavedFilter ??= state.IsDifferentEntry)) {
				var entry = new BatchEntryState { Context = state, other = other };
				if (!main.previewEditJournal.Any(entry.IsSameOwnedEntryAsOther)) {
					entry.other.Owner = owner;
					main.previewEditJournal.Add(entry.other);
				}
			}
			main.EnqueuePreviewEdit(state.current);
			button.IsEnabled = false;
		}
	}
	sealed class RestoreState {
		public PreviewQueuedEdit current;
		public PendingEditButton Context;
		public Func<PreviewQueuedEdit, bool> NotSavedFilter;
		/// <summary>
		/// Walks the context chain back to the pending-edits context to reach the owning project.
		/// </summary>
		internal bool IsSameOwnedEntry(PreviewQueuedEdit j) => j.Owner == Context.Context.Context.owner && j.Entry.Id == current.Entry.Id;
		internal bool IsDifferentEntry(PreviewQueuedEdit j) => j.Entry.Id != current.Entry.Id;
	}
	sealed class BatchEntryState {
		public PreviewQueuedEdit other;
		public RestoreState Context;
		internal bool IsSameOwnedEntryAsOther(PreviewQueuedEdit j) => j.Owner == Context.Context.Context.Context.owner && j.Entry.Id == other.Entry.Id;
	}
	sealed partial class DrainBatchContext {
		public PreviewQueuedEdit job;
		public List<PreviewQueuedEdit> batch;
		public bool success;
		public MainWindow Window;
		public Func<ValueTuple<ModelPreviewWindow, Project>, bool> WindowProjectFilter;
		/// <summary>
		/// Runs one local kitchen job and, on success, marks it Completed and sets success. Any
		/// exception before that leaves success false and the status unchanged.
		/// </summary>
		internal async Task ProcessJobAsync(CancellationToken token) {
			Scene s = Scene.Read(job.Owner!);
			// The request is checked against the scene as it was before the capture.
			job.LocalKitchen!.Validate(s);
			await LocalKitchen.Capture(job.Owner!, job.LocalKitchen, token);
			// Only the first preview window showing the job's project is refreshed.
			foreach (var window in Window.previewEditWindows.Where(IsJobOwnerWindow)) {
				await window.Item1.RefreshSavedInPlace();
				break;
			}
			// The checkpoint is a clone of the scene read before the capture, so the undo recorded
			// below restores the pre-capture state.
			Scene updated = Scene.Read(job.Owner!), checkpoint = s.Clone();
			// Ids with no object in the updated scene are skipped. Each remaining object is sized
			// from the margins and centred inside the bounds, based on which boundary is named.
			foreach (string id in job.LocalKitchen.Ids) {
				if (updated.Objects.FirstOrDefault(o => o.Id == id) is not { } o) continue;
				double x = job.LocalKitchen.Bounds!.X2 - job.LocalKitchen.Bounds.X1, y = job.LocalKitchen.Bounds.Y2 - job.LocalKitchen.Bounds.Y1;
				// Example for "east" with bounds X 0–300 and Y 0–200, Right 60, Top 40, Bottom 10:
				// Width = 60, Depth = 40, X = 300 − 60 − 30 = 210, and Y = 200 − 10 − 20 = 170.
				o.Width = job.LocalKitchen.Boundary switch { "northsouth" => x - (job.LocalKitchen.Top ?? 0) - (job.LocalKitchen.Bottom ?? 0), "east" => job.LocalKitchen.Right ?? 0, _ => job.LocalKitchen.Left ?? 0 };
				o.Depth = job.LocalKitchen.Boundary == "eastwest" ? y - (job.LocalKitchen.Right ?? 0) - (job.LocalKitchen.Left ?? 0) : job.LocalKitchen.Top ?? 0;
				o.X = job.LocalKitchen.Boundary is "east" or "northsouth" ? job.LocalKitchen.Bounds.X2 - (job.LocalKitchen.Right ?? 0) - o.Width / 2 : job.LocalKitchen.Bounds.X1 + (job.LocalKitchen.Left ?? 0) + o.Width / 2;
				o.Y = job.LocalKitchen.Boundary switch { "north" => job.LocalKitchen.Bounds.Y1 + (job.LocalKitchen.Top ?? 0) + o.Depth / 2, "northsouth" => (job.LocalKitchen.Bounds.Y1 + (job.LocalKitchen.Top ?? 0) + job.LocalKitchen.Bounds.Y2 - (job.LocalKitchen.Bottom ?? 0)) / 2, _ => job.LocalKitchen.Bounds.Y2 - (job.LocalKitchen.Bottom ?? 0) - o.Depth / 2 };
			}
			updated.Save(job.Owner!);
			// The checkpoint is stored under the job entry's id, which lets UndoRevision revert
			// this edit later.
			RevisionUndo.Capture(job.Owner!, job.Entry.Id, checkpoint);
			// Every job in the batch has its workspace option run synced, not just this one.
			foreach (var batchJob in batch) await Publish.SyncWorkspaceOptionRun(batchJob.Owner, token);
			job.Status = "Completed"; job.Run = job.LocalKitchen.Run; success = true;
			await job.Owner!.Sync();
		}
		internal bool IsJobOwnerWindow(ValueTuple<ModelPreviewWindow, Project> p) => p.Item2 == job.Owner;
	}
}
}
