/*
 * Saves the project brief from the window's controls and runs modeling from it, including the
 * modal prompts the pipeline calls back into for units, placement review and layout choice. It
 * also manages the reference files attached to a revision and the flow that places or swaps an
 * imported model in the current scene. Brief and attachment edits take `LockForEdit()` and call
 * `project.Save()`. A changed brief input clears `PendingRun` and `PendingRevision`, and
 * attachment edits call `RevisionFiles.InvalidateDraft`, so pending drafts are rebuilt. `work`
 * being non-null means a job is running, and the attachment and placement handlers return early in
 * that case.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ElviTia;

public partial class MainWindow
{
    /// <summary>
    /// Copies every brief control into `project`, creating the project on first save. Each input is
    /// compared with its saved value first, by JSON text or sequence equality, and any difference
    /// clears both pending ids so a draft built from old inputs is dropped.
    /// </summary>
    private void SaveBrief()
    {
        // The kitchen editor is read only when the layout and the model contents select a kitchen.
        // Its counter choices are then pushed back into the matching model-content checkboxes, so
        // the next `ReadModelContents()` reflects them.
        if (SpaceLayouts.KitchenSelected(selectedLayout, ReadModelContents())
            && KitchenConfigurationButton.Content is KitchenConfigurationEditor editor)
        {
            kitchenSettings = editor.Read();
            modelContentChecks.FirstOrDefault(c => (string)c.Tag == "Breakfast counter")?.IsChecked = kitchenSettings.Items.Contains("Breakfast counter");
            modelContentChecks.FirstOrDefault(c => (string)c.Tag == "Service counter")?.IsChecked = kitchenSettings.Items.Contains("Service counter");
        }
        var setup = ReadRoomSetup();
        // Validation runs after the checkboxes are synced and before the lock is taken, so a
        // validation exception leaves the project untouched.
        if (SpaceLayouts.KitchenSelected(selectedLayout, ReadModelContents()))
            kitchenSettings.Validate(setup);
        // The edit lock is held until the method returns, because the `using var` is disposed at
        // the end of scope.
        using var _ = LockForEdit();
        // The first save turns the collected `references` into a new project and then empties the
        // list, so they are not added twice.
        if (project == null) { project = Project.Create(storage, ProjectName.Text, input, references); references.Clear(); }
        if (pendingAssets.Count > 0)
        {
            AssetLibrary.Add(project, pendingAssets);
            AssetLibrary.Prefer(project, pendingAssets);
            pendingAssets.Clear(); UpdateAssets();
        }
        var newEffort = ((ComboBoxItem)AiEffortChoice.SelectedItem).Tag.ToString()!;
        // This compares against the old planning model, effort and units before they are
        // overwritten below. Changing any of them drops the pending run and revision.
        if (project.PlanningModel != "gpt-6-astra" || project.PlanningEffort != newEffort || project.Units != Choice(Units))
        { project.PendingRun = ""; project.PendingRevision = ""; }
        project.PlanningEffort = newEffort;
        if (Json.Encode(project.RoomSetup) != Json.Encode(setup)) { project.PendingRun = ""; project.PendingRevision = ""; }
        project.RoomSetup = setup;
        if (Json.Encode(project.Kitchen) != Json.Encode(kitchenSettings)) { project.PendingRun = ""; project.PendingRevision = ""; }
        project.Kitchen = kitchenSettings;
        if (ReadModelContents().Contains("Stairs"))
            stairSettings.Validate();
        if (Json.Encode(project.Staircase) != Json.Encode(stairSettings)) { project.PendingRun = ""; project.PendingRevision = ""; }
        // Only the railing setting is copied into a fresh object, rather than storing
        // `stairSettings` itself.
        project.Staircase = new() { Railing = stairSettings.Railing };
        var floors = floorEditor?.Read() ?? [];
        RoomFloors.Prompt(floors, ReadModelContents());
        if (Json.Encode(project.RoomFloorFinishes) != Json.Encode(floors)) { project.PendingRun = ""; project.PendingRevision = ""; }
        project.RoomFloorFinishes = floors;
        if (project.SpaceLayout != selectedLayout || project.FloorFinish != (string)FloorFinishChoice.SelectedItem)
        { project.PendingRun = ""; project.PendingRevision = ""; }
        project.SpaceLayout = selectedLayout;
        project.FloorFinish = (string)FloorFinishChoice.SelectedItem;
        var selection = ReadModelContents();
        if (!project.ModelContentsSelection.SequenceEqual(selection)) { project.PendingRun = ""; project.PendingRevision = ""; }
        project.ModelContentsSelection = selection;
        project.Type = Choice(ProjectType);
        project.Units = Choice(Units);
        // An imported 3ds Max model is changed in 3ds Max.
        if (project.ImportedMax) Select(ModelerChoice, "3ds Max");
        project.Modeler = Choice(ModelerChoice);
        project.PlanningModel = "gpt-6-astra";
        project.Instructions = Instructions.Text;
        if (project.CadAgent != CadAgentCheck.IsChecked.GetValueOrDefault())
        {
            project.PendingRun = "";
            project.PendingRevision = "";
        }
        project.CadAgent = CadAgentCheck.IsChecked.GetValueOrDefault();
        project.EconomyRevisions = false;
        // `SelectedIndex` is zero-based and the stored option count is one-based. For example, the
        // first entry stores 1.
        project.LayoutOptions = LayoutOptionsChoice.SelectedIndex + 1;
        project.Save(); AddRecent(project);
        // After saving, the name and the input folder are locked, because the project now exists
        // on disk under that name.
        ProjectName.IsReadOnly = true; BrowseInputButton.IsEnabled = false; FolderButton.IsEnabled = false;
        Heading.Text = project.Name;
    }

    /// <summary>
    /// Pipeline callback that asks for one known real-world dimension in a modal dialog and wraps
    /// the answer in a completed task. Both declining and closing the dialog raise
    /// `OperationCanceledException`, so modeling stops and waits. Cancellation is checked before
    /// the dialog opens and after it closes.
    /// </summary>
    private Task<MeasurementInfo> AskMeasurements(string file, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var dialog = new Window { Title = "Confirm units and dimensions", Width = 560, Height = 600, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var panel = new StackPanel { Margin = new(24) };
        // Local helper that appends a label and a wrapping text box to `panel` and returns the box
        // for reading later.
        TextBox AddLabeledTextBox(string label, string hint, int height)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new(0, 6, 0, 3) });
            var box = new TextBox { Height = height, ToolTip = hint, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(box);
            return box;
        }
        panel.Children.Add(new TextBlock { Text = "Confirm a known dimension", FontSize = 21, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = file + "\nUnits or scale are not confirmed. Modeling will wait for your answers.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 15) });
        panel.Children.Add(new TextBlock { Text = "Units follow the project setting." });
        panel.Children.Add(new TextBlock { Text = "Project units: " + Choice(Units), Margin = new(0, 5, 0, 12) });
        var feature = AddLabeledTextBox("Which wall or object has a known size?", "Example: bottom horizontal living-room wall", 34);
        var size = AddLabeledTextBox("What is its actual size? Include the unit.", "Example: 12 ft 6 in long, or 380 cm long", 34);
        var other = AddLabeledTextBox("Other known sizes: wall height, doors, cabinets, etc.", "Name each item and its width / depth / height.", 75);
        var error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap }; panel.Children.Add(error);
        MeasurementInfo? answer = null;
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        var ok = new Button { Content = "CONFIRM & CONTINUE", Padding = new(12, 8, 12, 8) };
        var later = new Button { Content = "Not sure / answer later", Padding = new(12, 8, 12, 8) };
        ok.Click += (_, _) =>
        {
            answer = new() { Feature = feature.Text, Size = size.Text, OtherDimensions = other.Text };
            // An invalid answer keeps the dialog open: `answer` is reset and `DialogResult` is not
            // set, so the user can correct the input or choose later.
            if (!MeasurementProtocol.Valid(answer)) { answer = null; error.Text = "Enter the object and its real size with a unit, or choose later."; return; }
            dialog.DialogResult = true;
        };
        later.Click += (_, _) => dialog.DialogResult = false;
        controls.Children.Add(ok); controls.Children.Add(later); panel.Children.Add(controls);
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Both a false dialog result and a null answer end the wait with a cancellation.
        if (!DialogLayout.Show(dialog).GetValueOrDefault() || answer == null)
            throw new OperationCanceledException("Waiting for confirmed units and dimensions.");
        token.ThrowIfCancellationRequested();
        return Task.FromResult(answer);
    }

    /// <summary>
    /// Pipeline callback that shows the placement review modally and returns the edited scene. If
    /// the review is dismissed, any edited scene is kept as `draft-scene.json` inside the pending
    /// run folder before the step is cancelled.
    /// </summary>
    private Task<Scene> ReviewPlacement(Scene scene, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var review = new PlacementReviewWindow(project, scene) { Owner = this };
        if (!review.ShowDialog().GetValueOrDefault())
        {
            // The draft is saved only when a pending run id exists, because the path is built from
            // it.
            if (review.ResultScene != null && project?.PendingRun is { Length: > 0 })
                Json.Save(project.Resolve(project.PendingRun + "/draft-scene.json"), review.ResultScene);
            throw new OperationCanceledException("Placement review deferred.");
        }
        token.ThrowIfCancellationRequested();
        return Task.FromResult(review.ResultScene!);
    }

    /// <summary>
    /// An `async void` handler is used because WPF events need a void signature. Errors are left to
    /// `Execute`, which receives the token.
    /// </summary>
    private async void Generate(object sender, RoutedEventArgs e)
    {
        // Once a model exists, further changes go through revisions rather than a fresh
        // generation.
        if (project?.CurrentRun is { Length: > 0 })
        {
            StatusText.Text = "Enter a revision below to change this model.";
            return;
        }
        await Execute(async token =>
        {
            // The brief is saved inside the job, so `project` is non-null for the pipeline below
            // even on a first run.
            SaveBrief();
            var startedAt = DateTime.UtcNow;
            // A "Please clarify" failure is recorded in the chat, so its question and option buttons show there.
            try { await new Pipeline(installed, Report, null, project!.CurrentRun.Length > 0, null).Generate(project!, "", token, ReviewPlacement, AskMeasurements, ReviewLivePreview, ChooseLayout); }
            catch (Exception ex) { ModelingChat.RecordUntrackedClarification(project!, ex.Message, startedAt); throw; }
        });
    }

    /// <summary>
    /// Rebuilds the attachment list from scratch on each call. Each row gets an optional thumbnail,
    /// the file name, an optional wall-face picker with a preview button, and a delete button. The
    /// list is hidden when nothing is attached.
    /// </summary>
    private void UpdateRevisionAttachments()
    {
        RevisionFileList.Items.Clear();
        if (project != null)
        {
            foreach (var file in project.RevisionAttachments)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                if (RevisionFiles.IsImage(file))
                {
                    try
                    {
                        var thumb = new System.Windows.Media.Imaging.BitmapImage();
                        thumb.BeginInit();
                        // `OnLoad` reads the file fully during `EndInit`, and `DecodePixelWidth`
                        // 120 decodes a small copy. `Freeze` then makes the image read-only.
                        thumb.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        thumb.DecodePixelWidth = 120;
                        thumb.UriSource = new(project.Resolve(file), UriKind.Absolute);
                        thumb.EndInit();
                        thumb.Freeze();
                        row.Children.Add(new Image
                        {
                            Source = thumb,
                            Width = 70,
                            Height = 48,
                            Stretch = Stretch.Uniform,
                            Margin = new(0, 0, 8, 0)
                        });
                    }
                    catch { }
                }
                row.Children.Add(new TextBlock { Text = Path.GetFileName(file), VerticalAlignment = VerticalAlignment.Center });
                if (RevisionFiles.IsImage(file))
                {
                    var faces = ReferenceAssignments.Faces(project);
                    if (faces.Count > 0)
                    {
                        var choose = new ComboBox
                        {
                            Width = 310,
                            Margin = new(12, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            ToolTip = "Which wall side should use this reference?"
                        };
                        // The placeholder's empty tag stands for "no face chosen". It is also the
                        // fallback when the saved target matches no current face.
                        choose.Items.Add(new ComboBoxItem { Content = "Choose wall / side…", Tag = "" });
                        foreach (var face in faces) choose.Items.Add(new ComboBoxItem { Content = face.Id + " — " + face.Name, Tag = face.Id });
                        var saved = project.ReferenceTargets.GetValueOrDefault(file);
                        // The selection is restored before the handler is attached, so restoring
                        // it does not trigger a save.
                        choose.SelectedItem = choose.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == saved) ?? choose.Items[0];
                        choose.SelectionChanged += (_, _) =>
                        {
                            // Choices made while a job runs are ignored, so the saved target is
                            // not changed mid-run.
                            if (project == null || work != null) return;
                            Try(() =>
                            {
                                using var _ = LockForEdit();
                                project.ReferenceTargets[file] = (string)((ComboBoxItem)choose.SelectedItem).Tag;
                                // Changing where a reference applies invalidates any draft built
                                // with the old assignment.
                                RevisionFiles.InvalidateDraft(project);
                                project.Save();
                                StatusText.Text = "Reference destination saved. Assign other images, then Send Change.";
                            });
                        };
                        row.Children.Add(choose);
                        var show = new Button
                        {
                            Content = "Show wall",
                            Margin = new(6, 0, 0, 0),
                            Padding = new(8, 4, 8, 4),
                            ToolTip = "Preview the exact side that will receive this image"
                        };
                        show.Click += (_, _) => Try(() =>
                        {
                            if (project == null) return;
                            var face = (string)((ComboBoxItem)choose.SelectedItem).Tag;
                            // The placeholder selection has an empty tag, so the preview refuses
                            // to open until a real face is chosen.
                            if (face.Length == 0) throw new InvalidOperationException("Choose a wall / side first.");
                            var preview = new ModelPreviewWindow(project, face) { Owner = this };
                            ConnectPreviewEditing(preview, project);
                            // The preview is modeless. Its edits may change faces, so the list is
                            // rebuilt on close unless a job is running.
                            preview.Closed += (_, _) => { if (work == null) UpdateRevisionAttachments(); };
                            preview.Show();
                        });
                        // The wall preview button is not offered for the 2D layout modeler.
                        if (project.CurrentModeler != "AutoCAD 2D Layout")
                            row.Children.Add(show);
                    }
                }
                var remove = new Button
                {
                    Margin = new(6, 0, 0, 0),
                    Padding = new(9, 6, 9, 6),
                    ToolTip = "Delete attachment"
                };
                var trash = new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse(
                        "M 3,5 L 17,5 M 7,5 L 7,2 L 13,2 L 13,5 M 5,5 L 6,19 L 14,19 L 15,5 M 8,8 L 8,16 M 12,8 L 12,16"),
                    Stroke = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(210, 45, 45)),
                    StrokeThickness = 1.7,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                    Width = 18,
                    Height = 20,
                    Stretch = System.Windows.Media.Stretch.Uniform
                };
                remove.Content = trash;
                // The button's content is only a drawn shape, so screen readers need this explicit
                // automation name.
                System.Windows.Automation.AutomationProperties.SetName(remove, "Delete attachment");
                remove.Click += (_, _) => RemoveRevisionAttachment(file);
                row.Children.Add(remove);
                RevisionFileList.Items.Add(new ListBoxItem { Content = row, Tag = file, ToolTip = file });
            }
        }
        RevisionFileList.Visibility = RevisionFileList.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Lets the user pick reference files of several types, then copies them into the project's
    /// revision attachments under the edit lock and refreshes the list. Cancelling the picker
    /// changes nothing.
    /// </summary>
    private void AttachRevisionFiles(object sender, RoutedEventArgs e)
    {
        if (project == null || work != null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Attach references for this modeling change",
            Multiselect = true,
            Filter = "Supported references|*.png;*.jpg;*.jpeg;*.webp;*.dwg;*.pdf;*.doc;*.docx;*.rtf;*.odt;*.txt;*.md;*.csv;*.xls;*.xlsx;*.ppt;*.pptx" +
                "|Images|*.png;*.jpg;*.jpeg;*.webp|AutoCAD drawings|*.dwg|PDF files|*.pdf" +
                "|Documents|*.doc;*.docx;*.rtf;*.odt;*.txt;*.md;*.csv;*.xls;*.xlsx;*.ppt;*.pptx"
        };
        if (dialog.ShowDialog() != true) return;
        Try(() =>
        {
            using var _ = LockForEdit();
            RevisionFiles.Add(project, dialog.FileNames);
            project.Save();
            UpdateRevisionAttachments();
            // The apply button is relabelled so the next press sends the change with these
            // references.
            ApplyButton.Content = "SEND CHANGE";
            StatusText.Text = "Files attached. Describe which item to change and how to use these references.";
        });
    }

    /// <summary>
    /// Detaches one file and forgets its wall-face target together with it, so no stale mapping
    /// remains. The draft is invalidated and the project saved. Files not in the list, or calls
    /// made during a running job, are ignored.
    /// </summary>
    private void RemoveRevisionAttachment(string file)
    {
        if (project == null || work != null || !project.RevisionAttachments.Contains(file)) return;
        Try(() =>
        {
            using var _ = LockForEdit();
            project.RevisionAttachments.Remove(file);
            project.ReferenceTargets.Remove(file);
            RevisionFiles.InvalidateDraft(project);
            project.Save();
            UpdateRevisionAttachments();
            ApplyButton.Content = "SEND CHANGE";
        });
    }
    private async void PlaceModel(object sender, RoutedEventArgs e) => await PlaceModelCore();

    /// <summary>
    /// Places a chosen model file into the current scene, either as a new object or as a
    /// replacement for existing objects, and shows a review before the pipeline applies it.
    /// `targetIds` skips the replacement chooser. `expectedRun` refuses to proceed if a newer run
    /// has replaced the preview the user was editing. Every error is shown in the status text
    /// instead of being thrown.
    /// </summary>
    private async Task PlaceModelCore(string[]? targetIds = null, string? expectedRun = null)
    {
        if (project == null || work != null) return;
        try
        {
            ModelPlacement.CheckProject(project);
            if (expectedRun != null && project.CurrentRun != expectedRun)
                throw new IOException("Open the latest preview before editing.");
            var ext = Modelers.Extension(project.Modeler);
            var picker = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose a " + project.Modeler + " model to place",
                Filter = project.Modeler == "Blender"
                    ? "Blender-compatible models|*.max;*.blend;*.fbx;*.obj;*.stl;*.ply;*.glb;*.gltf;*.usd;*.usda;*.usdc;*.usdz;*.abc" +
                        "|3ds Max (conversion)|*.max|Blender|*.blend|FBX|*.fbx|OBJ|*.obj" +
                        "|glTF / GLB|*.gltf;*.glb|STL / PLY|*.stl;*.ply|USD|*.usd;*.usda;*.usdc;*.usdz" +
                        "|Alembic|*.abc"
                    : project.Modeler + " model|*" + ext,
                CheckFileExists = true
            };
            if (picker.ShowDialog(this) != true) return;
            var asset = new ProjectAsset
            {
                Id = "a_" + System.Guid.NewGuid().ToString("N")[..12],
                Name = Path.GetFileName(picker.FileName),
                Kind = "model"
            };
            var scene = Json.Read<Scene>(project.Resolve(project.CurrentRun + "/scene.json"));
            // Given target ids form one group, labelled by the first matching object. Otherwise
            // the chooser returns null for cancel or an empty list for "add as new".
            var choices = targetIds != null
                ? [new ObjectGroup("preview", scene.Objects.First(o => targetIds.Contains(o.Id)).Label, targetIds)]
                : ChooseReplacement(scene);
            if (choices == null) return;
            var replacedIds = choices.SelectMany(g => g.ObjectIds).ToArray();
            var preview = choices.Count == 0
                ? ModelPlacement.Prepare(scene, asset)
                : ModelReplacement.Prepare(scene, asset, choices);
            var placed = preview.Objects.Where(o => o.AssetId == asset.Id).ToList();
            // A new object is labelled with the file name, without its extension, cut to 140
            // characters. For example, a 200-character name keeps its first 140 characters.
            if (choices.Count == 0) placed[0].Label = Path.GetFileNameWithoutExtension(picker.FileName)[..Math.Min(140, Path.GetFileNameWithoutExtension(picker.FileName).Length)];
            var review = new PlacementReviewWindow(project, preview, placed[0].Id,
                placed.Select(o => o.Id).ToArray()) { Owner = this };
            if (review.ShowDialog() != true) return; // leave the generated model exactly as it was
            var ready = review.ResultScene!;
            // The check must match the preparation step: additions must not remove objects, and
            // replacements are checked against the ids they replace.
            if (replacedIds.Length == 0) ModelPlacement.ValidateAddition(scene, ready);
            else ModelReplacement.Validate(scene, ready, replacedIds);
            var instruction = (replacedIds.Length == 0
                    ? "Place imported model: " : "Replace selected objects :")
                + string.Join(", ", placed.Select(o => o.Label));
            // Only the reviewed scene is passed on, as `existing`, so the pipeline applies exactly
            // what the user accepted.
            await Execute(async token =>
            {
                await new Pipeline(installed, Report).ApplyPlacement(
                    project, project.Resolve(picker.FileName), asset, replacedIds, instruction,
                    token, existing: ready);
            });
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }
}
