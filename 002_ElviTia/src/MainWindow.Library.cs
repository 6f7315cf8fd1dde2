/*
 * Lets the user pick library models and textures, shows credit usage, and runs queued edit jobs
 * for the main window. AddLibrary_Click and PreselectLibrary follow the same path: load a
 * LibraryCatalog through LibraryCache.Load, turn its entries into sorted candidates, preselect
 * some, show AssetPickerWindow, then pass the choice through PrepareLocalModels. The prepared
 * assets go into pendingAssets while no project exists; otherwise they are written into the
 * project. RefreshCreditsAsync reloads wallet and ledger only when the ledger file's timestamp
 * changes. RunEditJob swaps the owner's attachments and reference targets for a single pipeline
 * run and always restores them afterwards.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ElviTia.Commercial;

namespace ElviTia;

public partial class MainWindow : Window
{
    private async void AddLibrary_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Captured so the checks after each await can tell whether the user switched projects
            // meanwhile.
            var startProject = this.project;
            var settings = LibrarySettings.Load();
            string modeler = Choice(ModelerChoice);
            // These modelers are rejected before any folder scan, and the message reaches the user
            // through the catch below.
            if (modeler is "AutoCAD 3D" or "Rhino" or "AutoCAD 2D Layout")
                throw new InvalidOperationException("AutoCAD and Rhino library assets are not supported yet; generate solids from the drawing instead.");
            LibraryCatalog catalog = await LibraryCache.Load(settings, modeler, true);
            // If the project or modeler choice changed during the scan, the result is dropped
            // without any message.
            if (this.project != startProject || Choice(ModelerChoice) != modeler) return;
            var candidates = catalog.Entries.Select(e => e.Candidate()).OrderBy(x => x.Kind).ThenBy(x => x.Display, StringComparer.OrdinalIgnoreCase).ToList();
            if (candidates.Count == 0)
            {
                ThemedMessageBox.Show(this, "Set your model and texture folders in Model library settings first.",
                    "No assets found", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            foreach (var candidate in candidates)
                candidate.IsSelected = project?.Assets.Any(a => a.Preferred && a.Name == candidate.Display) == true;
            var picker = new AssetPickerWindow(modeler, candidates) { Owner = this };
            if (picker.ShowDialog() != true) return;
            var selected = await PrepareLocalModels(picker.SelectedCandidates, modeler, CancellationToken.None);
            if (this.project != startProject || Choice(ModelerChoice) != modeler) return;
            // With no project, picks are appended to pendingAssets, skipping any whose Path is
            // already pending (case-insensitive), so picking twice adds no duplicates.
            if (this.project == null)
            {
                // A search during project setup is not a concrete revision. Keep the
                // selection and commit it when the project is actually created.
                pendingAssets.AddRange(selected.Where(c => !pendingAssets.Any(p => p.Path.Equals(c.Path, StringComparison.OrdinalIgnoreCase))));
                UpdateAssets();
            }
            else
            {
                // The lock is held across add, prefer and save and released when the else block
                // ends.
                using var editLock = LockForEdit();
                AssetLibrary.Add(this.project, selected);
                AssetLibrary.Prefer(this.project, selected);
                this.project.LocalLibrarySelection = true;
                this.project.Save();
                UpdateAssets();
            }
            StatusText.Text = $"{selected.Count} asset(s) added to this project.";
        }
        catch (Exception ex) { ThemedMessageBox.Show(this, ex.Message, "Model library", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void OpenLibrarySettings(object sender, RoutedEventArgs e) => new LibrarySettingsWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// Runs during new-project setup and only for Blender, SketchUp and 3ds Max. Declining the
    /// picker clears pendingAssets, and more than 30 picks throws. Cancellation is checked after
    /// the scan and again after the modal dialog closes.
    /// </summary>
    private async Task PreselectLibrary(CancellationToken token)
    {
        string modeler = Choice(ModelerChoice);
        if (modeler is not ("Blender" or "SketchUp" or "3ds Max")) return;

        var settings = LibrarySettings.Load();
        // If every category folder, modeler folder and the texture folder is blank, it returns
        // without scanning or asking.
        if (!settings.CategoryFolders.Values.Concat(new[] { settings.BlenderModels, settings.MaxModels, settings.SketchUpModels, settings.Textures }).Any(path => !string.IsNullOrWhiteSpace(path))) return;
        Report("Scanning model folders — no library upload…");
        LibraryCatalog catalog = await LibraryCache.Load(settings, modeler, true, token);
        token.ThrowIfCancellationRequested();
        // Sorted by Category then Display, unlike the Kind-based, case-insensitive order in
        // AddLibrary_Click.
        var candidates = catalog.Entries.Select(e => e.Candidate()).OrderBy(c => c.Category).ThenBy(c => c.Display).ToList();
        foreach (var c in candidates)
            c.IsSelected = pendingAssets.Any(a => a.Display == c.Display) || project?.Assets.Any(a => a.Preferred && a.Name == c.Display) == true;
        var picker = new AssetPickerWindow(modeler, candidates) { Owner = this, AllowEmpty = true, Title = "New project · choose models (no API upload)" };
        bool? accepted = picker.ShowDialog();
        token.ThrowIfCancellationRequested();
        if (accepted != true) { pendingAssets.Clear(); UpdateAssets(); Report("Continuing without new library models or textures. Generating from your drawing and instructions; models can be added later."); return; }
        if (picker.SelectedCandidates.Count > 30)
            throw new IOException("Choose at most 30 models/textures.");
        var selected = await PrepareLocalModels(picker.SelectedCandidates, modeler, token);
        // Replaces the pending list with this pick rather than merging it.
        pendingAssets.Clear();
        pendingAssets.AddRange(selected);
    }

    private async Task RefreshCreditsAsync()
    {
        // Guards against overlapping refreshes; the flag is cleared in finally even when loading
        // throws.
        if (readingCredits) return;
        readingCredits = true;
        var current = project;
        try
        {
            // The stamp is the ledger file's last-write time in round-trip "O" format, or null
            // when the file is absent; it is read off the UI thread.
            string? walletStamp = await Task.Run(() => File.Exists(UsageLedger.PathFor(current))
                ? File.GetLastWriteTimeUtc(UsageLedger.PathFor(current)).ToString("O") : null);
            if (walletStamp == creditReadStamp) return;
            var (wallet, ledger) = await Task.Run(() => (CreditWallet.Load(null), UsageLedger.Load(current)));
            // On a project switch, neither the text nor the stamp is updated, so the next call
            // reads again.
            if (project != current) return;
            creditReadStamp = walletStamp;
            CreditBalance.Text = CreditWallet.Summary(wallet);
            var step = ledger?.Steps.LastOrDefault();
            CreditTask.Text = step == null ? "Per-task cost appears after an API request." : CreditPricing.StepSummary(step, current);
            // With a null ledger the Length check is null > 0, which is false, so no line is
            // appended.
            if (ledger?.CreditTrackingError.Length > 0) CreditTask.Text += "\nAccounting sync needs checking: " + ledger.CreditTrackingError;
        }
        catch (Exception ex) { CreditBalance.Text = "Credit tracking unavailable: " + ex.Message; }
        finally { readingCredits = false; }
    }

    private async Task RunEditJob(PreviewQueuedEdit job, CancellationToken token)
    {
        // Copies are taken so the finally block can put back the owner's attachments and targets
        // exactly as they were.
        var owner = job.Owner;
        var revisionAttachments = owner.RevisionAttachments.ToList();
        var referenceTargets = new Dictionary<string, string>(owner.ReferenceTargets);
        try
        {
            // The job's source file becomes the only attachment, stored relative to the owner's
            // root; an empty source clears them.
            owner.RevisionAttachments = job.Source.Length > 0
                ? new List<string> { Path.GetRelativePath(owner.Root, job.Source) }
                : new List<string>();
            if (job.WallAddition && owner.RevisionAttachments.Count > 0)
                owner.ReferenceTargets[owner.RevisionAttachments[0]] = job.WallFaceId;
            if (job.AdditionFace is not null)
                FaceTextureEdit.Resolve(Json.Read<Scene>(owner.Resolve(owner.CurrentRun + "/scene.json")), job.AdditionFace);
            if (job.MarkedStorage != null)
                MarkedStorage.Check(Json.Read<Scene>(owner.Resolve(owner.CurrentRun + "/scene.json")), job.MarkedStorage);
            Scene? draft = null;
            var elevation = job.ElevationImport;
            if (elevation != null)
            {
                // Elevation edits are tied to the run they were set up on; any newer run aborts
                // the job.
                if (owner.CurrentRun != elevation.BaselineRun)
                    throw new IOException("Model changed since elevation setup. Reopen the current wall.");
                string draftPath = owner.Resolve(elevation.Folder + "/draft-scene.json");
                // The draft is optional; when present it is validated against the current scene
                // before use.
                if (File.Exists(draftPath))
                {
                    draft = Json.Read<Scene>(draftPath);
                    elevation.Validate(Json.Read<Scene>(owner.Resolve(owner.CurrentRun + "/scene.json")), draft);
                }
            }
            RevisionFiles.InvalidateDraft(owner);
            owner.Save();
            var pipeline = new Pipeline(installed, Report, null, false, null);
            // Measurement and draft-review callbacks are supplied only for elevation imports.
            var measurements = job.ElevationImport == null
                ? null
                : new Func<string, CancellationToken, Task<MeasurementInfo>>(AskMeasurements);
            WallFace? face = job.AdditionFace ?? (job.WallAddition
                ? BuiltInWallLibrary.Face(Json.Read<Scene>(owner.Resolve(owner.CurrentRun + "/scene.json")), job.WallFaceId)
                : null);
            var review = job.ElevationImport == null
                ? null
                : new Func<Scene, CancellationToken, Task<Scene>>((scene, ct) => ReviewDraft(job, scene, ct));
            // The addition flag is set for wall additions and for window actions that
            // WindowOptions treats as additions.
            await pipeline.Generate(owner, job.Entry.Text, token, null, measurements, null, null, draft, null, null,
                job.TargetIds, job.WallAddition || WindowOptions.IsAddition(job.WindowAction), null, false, null, null,
                job.WindowAction, false, null, false, null, face, null, null, job.MarkedStorage, null, null, review);
        }
        finally
        {
            // Restoring, saving and refreshing run even on failure or cancellation, so the
            // temporary attachments never outlive the job.
            owner.RevisionAttachments = revisionAttachments;
            owner.ReferenceTargets = referenceTargets;
            owner.Save();
            UpdateRevisionAttachments();
        }
    }
}
