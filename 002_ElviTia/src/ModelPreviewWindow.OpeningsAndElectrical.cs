/*
 * Handles the preview window's editing actions for pelmets, window and door openings, wall
 * switchboards, in-place refresh and cabinet-boundary controls. The opening path goes from
 * ChooseWindowOpening or a wall click into OpenAddOpening. That dialog builds an
 * AddOpeningRequest, shows the resulting scene through ShowDraftScene, and then starts
 * ApplyOpeningAsync. For switchboards, AddElectricalTools arms placement by setting
 * electricalModules, PlaceElectrical turns a click into a saved board, and DrawElectrical projects
 * every saved board onto the 2D overlay. These methods share editableScene, loadedMesh,
 * electricalBoards, electricalModules, openingPreview and the status text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Automation;

namespace ElviTia;

public sealed partial class ModelPreviewWindow : WorkspaceDocumentWindow
{
    /// <summary>
    /// Callback for adding an opening. When it is null, ChooseWindowOpening reports an error and
    /// OpenAddOpening returns without showing a dialog.
    /// </summary>
    public Func<AddOpeningRequest, string, Task>? AddOpeningRequested { get; set; }
    /// <summary>
    /// Adds an AC move item when the object belongs to an AC block, then a pelmet resize item when
    /// PelmetEditing.Parts finds pelmet part ids for the object.
    /// </summary>
    void AddPelmetEditing(ContextMenu menu, SceneObject obj)
    {
        if (editableScene == null) return;
        if (PelmetEditing.IsAc(editableScene, obj.Id))
        {
            // Enabled only when a move handler is attached; clicking starts the normal move edit.
            MenuItem wholeAc = new() { Header = "Move complete AC block (M)…", IsEnabled = ObjectMoveRequested != null };
            wholeAc.Click += (_, _) => EditMove();
            menu.Items.Add(wholeAc);
        }
        // A null result means the object is not a pelmet part, so no resize item is added.
        string[]? ids = PelmetEditing.Parts(editableScene, obj.Id);
        if (ids == null) return;
        MenuItem item = new() { Header = "Resize pelmet · left / right…", IsEnabled = ObjectTransformRequested != null };
        item.Click += (_, _) =>
        {
            // right is true only for Yes; both No and Cancel lead to the left-end branch.
            bool right = System.Windows.MessageBox.Show(
                DialogOwner,
                "Yes = right end.\nNo = left end.\nCancel = both ends.",
                "Pelmet ends",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question) is System.Windows.MessageBoxResult.Yes;
            // The wording of the second prompt depends on the first answer, but both is again true
            // only for Yes.
            bool both = System.Windows.MessageBox.Show(
                DialogOwner,
                right
                    ? "Yes = trim whole pelmet and follow ceiling.\nNo = cut only the hovered upper unit."
                    : "Yes = trim whole pelmet and follow ceiling.\nNo = cut only the lower face unit.",
                "Pelmet trim scope",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question) is System.Windows.MessageBoxResult.Yes;
            // Picks the ids to resize. Right and whole with four ids [a,b,c,d] gives [a,c,b,d];
            // right and whole with any other count passes all ids; right alone gives [a,b]; left
            // and whole gives [a,c]; left alone gives [a].
            if (right) EditPelmetWidth(both ? ids.Length == 4 ? [ids[0], ids[2], ids[1], ids[3]] : ids : [ids[0], ids[1]]);
            else EditPelmetWidth(both ? [ids[0], ids[2]] : [ids[0]]);
        };
        menu.Items.Add(item);
    }
    /// <summary>
    /// Lists the scene's empty window openings, and fills the one the user picks without cutting
    /// the wall. Errors are thrown as IOException and end up in the status bar.
    /// </summary>
    void ChooseWindowOpening()
    {
        try
        {
            // Needs a loaded editable scene, not an external mesh, and an opening handler.
            if (editableScene == null || externalMesh || AddOpeningRequested == null)
                throw new IOException("Open the saved editable model preview first.");
            // Refuses to start while a move is being edited or a move preview is still queued.
            if (EditingMove || HasQueuedMovePreview) throw new IOException("Apply your current edit and wait for the model update first.");
            List<AddOpeningRequest> gaps = EmptyWindowOpenings.Find(editableScene);
            // With no gaps, the message goes to both the status bar and a message box, and no
            // dialog opens.
            if (gaps.Count == 0)
            {
                status.Text = "No empty window opening found. Right-click a solid wall and choose Add Window to create a new opening.";
                ThemedMessageBox.Show(DialogOwner, status.Text, "Add window", MessageBoxButton.OK);
                return;
            }
            Window dialog = new() { Owner = DialogOwner, Title = "Add window", Width = 540, Height = 340, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            StackPanel panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock { Text = "Choose an empty opening. A window frame and glass will fit its existing size.", TextWrapping = TextWrapping.Wrap });
            ListBox list = new ListBox { Margin = new Thickness(0, 12, 0, 12), Height = 150 };
            foreach (AddOpeningRequest gap in gaps)
            {
                // Single throws if the wall id is missing or appears twice; the outer catch shows
                // that message.
                SceneObject wall = editableScene.Objects.Single(o => o.Id == gap.WallId);
                // Sizes are millimetres divided by 25.4 to give inches. For example, width 1219.2,
                // lintel 2133.6 and sill 914.4 display as 48 × 48″ · sill 36″.
                list.Items.Add($"{wall.WallCode} — {gap.Width / 25.4:0.#} × {(gap.Lintel - gap.Sill) / 25.4:0.#}″ · sill {gap.Sill / 25.4:0.#}″");
            }
            list.SelectedIndex = 0;
            panel.Children.Add(list);
            Button use = new Button { Content = "Use this opening", Padding = new Thickness(12) };
            panel.Children.Add(use);
            // Stays null unless the Use button's handler runs, so closing the dialog any other way
            // adds nothing.
            AddOpeningRequest selected = null!;
            use.Click += (_, _) =>
            {
                // Ignores the click when nothing is selected.
                if (list.SelectedIndex < 0) return;
                selected = gaps[list.SelectedIndex];
                dialog.Close();
            };
            dialog.Content = panel;
            DialogLayout.Show(dialog);
            // selected is checked after Show returns, and is set only by the Use handler.
            if (selected != null)
                OpenAddOpening(editableScene.Objects.Single(o => o.Id == selected.WallId), "Window", new Point3D(), selected);
        }
        catch (Exception e) { status.Text = e.Message; }
    }
    /// <summary>
    /// Shows the add-opening dialog for a wall. With existing set it only fits a window into that
    /// gap; otherwise it inserts a new opening at the clicked point.
    /// </summary>
    void OpenAddOpening(SceneObject wall, string kind, Point3D click, AddOpeningRequest? existing = null)
    {
        if (editableScene == null || AddOpeningRequested == null) return;
        // Wall direction in radians: the Z rotation, plus 90° when the wall is longer along Y than
        // X. For example, rotation 0 and size [100, 3000] gives π/2.
        double rot = (wall.Rotation[2] + (wall.Size[1] > wall.Size[0] ? 90 : 0)) * Math.PI / 180;
        Vector3D viewCross = Vector3D.CrossProduct(camera.LookDirection, camera.UpDirection);
        int viewSign = viewCross.X * Math.Cos(rot) + viewCross.Y * Math.Sin(rot) >= 0 ? 1 : -1;
        // Projects the click onto the wall direction and scales it by 1000. With rot 0 and click.X
        // 1.5, at is 1500.
        double at = 1000 * (click.X * Math.Cos(rot) + click.Y * Math.Sin(rot));
        // Default doors have sill 0 and width 914.4; default windows have sill 914.4 and width
        // 1219.2. The lintel comes from AddOpening.Lintel in both cases.
        AddOpeningRequest request = existing ?? new AddOpeningRequest { WallId = wall.Id, Kind = kind, Along = at,
            Lintel = AddOpening.Lintel(project, editableScene), Sill = kind == "Door" ? 0 : 914.4, Width = kind == "Door" ? 914.4 : 1219.2 };
        Window dialog = new() { Owner = DialogOwner, Title = "Add " + kind, Width = 480, Height = 410, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        StackPanel panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = existing != null ? "Fit a window into this existing opening. Dimensions are measured from the saved walls; no wall will be cut." : "Dimensions in ″. Lintel is prefilled from project instructions / existing openings; default 84″ (7′).", TextWrapping = TextWrapping.Wrap });
        TextBox width = AddLabeledField("Width", request.Width);
        TextBox lintel = AddLabeledField("Lintel / top level", request.Lintel);
        TextBox sill = AddLabeledField("Sill / bottom level", request.Sill);
        TextBox height = AddLabeledField("Height (top minus sill)", request.Lintel - request.Sill);
        // Re-entry guard: each handler writes another box, and that write fires the other box's
        // TextChanged. Without the flag, lintel and height would keep updating each other.
        bool sync = false;
        // Editing the lintel sets height to lintel minus sill. If the lintel text does not parse,
        // height is left as it was.
        lintel.TextChanged += (_, _) => { if (sync) return; sync = true; if (double.TryParse(lintel.Text, out double top)) height.Text = (top - Value(sill)).ToString("0.##"); sync = false; };
        // Editing the sill recomputes height; an unparsable box makes the height NaN.
        sill.TextChanged += (_, _) => { if (sync) return; sync = true; height.Text = (Value(lintel) - Value(sill)).ToString("0.##"); sync = false; };
        // Editing the height sets the lintel to sill plus height.
        height.TextChanged += (_, _) => { if (sync) return; sync = true; if (double.TryParse(height.Text, out double h)) { lintel.Text = (Value(sill) + h).ToString("0.##"); } sync = false; };
        // The item order matters: index 1 means left edge and index 2 means right edge in the Add
        // handler.
        ComboBox align = new ComboBox { ItemsSource = new[] { "Center at clicked point", "Left edge at clicked point", "Right edge at clicked point" }, SelectedIndex = 0, Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(align);
        TextBlock message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(message);
        StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
        Button add = new Button { Content = "Add " + kind, Padding = new Thickness(12) };
        Button cancel = new Button { Content = "Cancel", Margin = new Thickness(8, 0, 0, 0) };
        buttons.Children.Add(add); buttons.Children.Add(cancel); panel.Children.Add(buttons);
        cancel.Click += (_, _) => dialog.Close();
        // Fitting into an existing gap keeps its measured size, so every field and the alignment
        // choice are locked.
        if (existing != null)
        {
            width.IsReadOnly = lintel.IsReadOnly = sill.IsReadOnly = height.IsReadOnly = true;
            align.IsEnabled = false;
            add.Content = "Fit window in opening";
        }
        add.Click += (_, _) =>
        {
            AddOpeningRequest? accepted = null;
            try
            {
                bool left = align.SelectedIndex == 1, right = align.SelectedIndex == 2;
                // Moves the centre so that the chosen edge sits at the click. With at 1500 and
                // width 1219.2, left gives Along 2109.6 and right gives 890.4.
                request = existing ?? new AddOpeningRequest
                {
                    WallId = wall.Id, Kind = kind,
                    Along = at + (left ? Value(width) / 2 : right ? -Value(width) / 2 : 0),
                    Width = Value(width), Sill = Value(sill), Lintel = Value(lintel)
                };
                // Reuses an already displayed openingPreview. Otherwise it computes the fitted or
                // inserted scene and shows it. Any exception is shown in the dialog, which stays
                // open.
                Scene replacement = openingPreview ?? ((existing != null ? AddOpening.FitWindow(editableScene, request) : AddOpening.Insert(editableScene, request)).Scene);
                if (openingPreview == null) ShowDraftScene(replacement);
                accepted = request;
                dialog.Close();
            }
            catch (Exception ex) { message.Text = ex.Message; }
            // Runs after the try block and only on success, with the task deliberately not
            // awaited.
            if (accepted != null) _ = ApplyOpeningAsync(accepted);
        };
        dialog.Content = panel;
        DialogLayout.Show(dialog);

        // Adds a label and a box to the panel in call order, so the field order follows the calls
        // above.
        TextBox AddLabeledField(string label, double value)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 2) });
            TextBox box = new TextBox { Text = value.ToString("0.##") };
            panel.Children.Add(box);
            return box;
        }
        // Unparsable text becomes NaN instead of throwing.
        static double Value(TextBox box) => double.TryParse(box.Text, out double value) ? value : double.NaN;
    }
    /// <summary>
    /// Shows a computed scene as a pending move preview. Only objects whose position or size
    /// differs from editableScene get a transform; objects that are new in the scene get none.
    /// </summary>
    void ShowDraftScene(Scene scene)
    {
        openingPreview = scene;
        moveActive = true;
        moveTransforms.Clear();
        // ToDictionary throws if two objects share an Id.
        Dictionary<string, SceneObject> current = editableScene!.Objects.ToDictionary(o => o.Id);
        foreach (SceneObject obj in scene.Objects)
            if (current.TryGetValue(obj.Id, out SceneObject? old)
                && (!old.Position.SequenceEqual(obj.Position) || !old.Size.SequenceEqual(obj.Size)))
                moveTransforms[obj.Id] = OpeningPreviewTransform(obj.Id);
        AcceptQueuedMove();
    }
    /// <summary>
    /// Short labels for metric units; every other unit name is passed to ProjectUnitText.
    /// </summary>
    string ElectricalUnitLabel => electricalUnits switch
    {
        "Millimeters" => "mm",
        "Centimeters" => "cm",
        "Meters" => "m",
        _ => ProjectUnitText.Label(electricalUnits)
    };
    /// <summary>
    /// While the box still holds the untouched default text, the height is exactly 1200 mm rather
    /// than a parse of the formatted text.
    /// </summary>
    double ReadElectricalHeight() =>
        electricalHeight.Text.Trim() != initialElectricalHeight
            ? DrawingSizeText.Parse(electricalHeight.Text, electricalUnits)
            : 1200;
    /// <summary>
    /// Imperial formatting carries its own ′/″ marks, so the unit label is appended only for metric
    /// units.
    /// </summary>
    string ElectricalHeightLabel(double mm)
    {
        bool imperial = electricalUnits == "Inches" || electricalUnits == "Feet";
        return DrawingSizeText.Format(mm, electricalUnits) + (imperial ? "" : " " + ElectricalUnitLabel);
    }
    /// <summary>
    /// Builds the Electrical ribbon tab: module-size buttons, the use and height inputs, and the
    /// undo, suggestions and finish commands. It also loads the saved boards; a load failure only
    /// sets the status and keeps the current list.
    /// </summary>
    void AddElectricalTools(PreviewRibbon ribbon)
    {
        electricalUnits = ProjectUnits.ForProject(project);
        initialElectricalHeight = DrawingSizeText.Format(1200, electricalUnits);
        electricalHeight.Text = initialElectricalHeight;
        electricalHeight.ToolTip = "Board centre height above wall base. " + ((electricalUnits == "Inches" || electricalUnits == "Feet") ? "Enter 4′ 0″ or a number in " + ElectricalUnitLabel : "Enter a value in " + ElectricalUnitLabel);
        try { electricalBoards = ElectricalLayout.Load(project); }
        catch (Exception e) { status.Text = e.Message; }
        // Each size becomes a button that draws count slot cells in a 48×22 grid.
        int[] sizes = [1, 2, 3, 4, 6, 8, 12, 16, 18];
        for (int i = 0; i < sizes.Length; i++)
        {
            // Copied inside the loop so each Click closure keeps its own size instead of sharing
            // i.
            int count = sizes[i];
            StackPanel preview = new();
            UniformGrid slots = new() { Rows = 1, Width = 48, Height = 22 };
            for (int slot = 0; slot < count; slot++)
                slots.Children.Add(new Border { BorderBrush = Brushes.DarkSlateGray, BorderThickness = new Thickness(.7), Margin = new Thickness(.5), CornerRadius = new CornerRadius(2) });
            preview.Children.Add(slots);
            preview.Children.Add(new TextBlock { Text = count + "M", HorizontalAlignment = HorizontalAlignment.Center });
            Button choice = new() { Content = preview, ToolTip = count + " module switchboard - click a wall to place", Margin = new Thickness(3), Padding = new Thickness(7) };
            AutomationProperties.SetName(choice, count + " module switchboard");
            // A non-zero electricalModules arms PlaceElectrical for the next wall click.
            choice.Click += (_, _) => { electricalModules = count; status.Text = "Click a wall panel to place a " + count + " module " + electricalUse.Text + " switchboard."; };
            ribbon.Add("Electrical", choice);
        }
        ribbon.Command("Electrical", "Suggestions / switch schedule", "\uE713", () => ElectricalSuggestions());
        ribbon.Add("Electrical", electricalUse);
        bool imperial = electricalUnits == "Inches" || electricalUnits == "Feet";
        ribbon.Label("Electrical", "Centre height (" + (imperial ? "′ / ″" : ElectricalUnitLabel) + ")");
        ribbon.Add("Electrical", electricalHeight);
        // ElectricalLayout.Undo returns the remaining boards and the removed board; the overlay is
        // then redrawn from that list.
        ribbon.Command("Electrical", "Undo last switchboard placement", "\uE7A7", () =>
        {
            try
            {
                if (editableScene == null || externalMesh) return;
                (List<ElectricalBoard> boards, ElectricalBoard removed) = ElectricalLayout.Undo(project, run);
                electricalBoards = boards;
                DrawElectrical();
                status.Text = removed.Switches + "-switch schedule restored to the original position.";
            }
            catch (Exception e) { status.Text = e.Message; }
        });
        ribbon.Command("Electrical", "Finish placing switchboards", "\uE711", () => { electricalModules = 0; status.Text = "Electrical placement complete."; });
        // Changes from nested selectors inside the ribbon also arrive here, so the source check
        // keeps only tab switches.
        ribbon.SelectionChanged += (_, e) =>
        {
            if (e.Source != ribbon) return;
            string? selectedTool = (ribbon.SelectedItem as TabItem)?.Header as string;
            // Leaving the Electrical tab while placement is armed cancels it.
            if (electricalModules > 0 && selectedTool != "Electrical") { electricalModules = 0; status.Text = "Electrical placement cancelled."; }
            electricalOverlay.Focusable = selectedTool == "Electrical";
        };
    }
    /// <summary>
    /// Returns false when placement is not armed, so the caller can handle the click some other
    /// way. Otherwise it returns true, even when placement failed and the error went to the status
    /// bar.
    /// </summary>
    bool PlaceElectrical(Point point, bool cancel)
    {
        if (electricalModules == 0) return false;
        if (cancel) { electricalModules = 0; status.Text = "Electrical placement cancelled."; return true; }
        try
        {
            if (EditingMove || HasQueuedMovePreview || loadedMesh == null || editableScene == null || externalMesh || project.CurrentRun != run)
                throw new IOException("Open the current saved native preview to place switchboards.");
            // Picks the visible triangle under the cursor; positions divided by 3 is the triangle
            // count given to the visibility filter.
            MeasureHit? hit = PreviewRuler.Pick(loadedMesh, camera, point, viewport.ActualWidth, viewport.ActualHeight, false,
                PreviewSelection.VisibilityFilter(objectRanges, cameraHidden, loadedMesh.Geometry.Positions.Count / 3));
            // Maps the hit triangle index to the object range that contains it.
            PreviewObjectRange? part = hit == null ? null : objectRanges.FirstOrDefault(r => hit.Triangle >= r.Start && hit.Triangle < r.Start + r.Count);
            SceneObject? source = editableScene.Objects.FirstOrDefault(o => o.Id == part?.Id);
            // && binds tighter than ||, so this rejects a missing object or one with neither a
            // wall code nor a finish face key.
            if (source == null || source.WallCode.Length == 0 && source.FinishFaceKey.Length == 0)
                throw new IOException("Click a visible wall face, not furniture.");
            double mm = PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler, outputUnits);
            // Converts the hit from normalized mesh space back to source units by scaling by
            // SourceExtent and adding SourceCenter; the camera is converted the same way. eye -
            // modelPoint points toward the viewer and helps choose the face.
            Point3D modelPoint = loadedMesh.SourceCenter + (Vector3D)hit!.Point * loadedMesh.SourceExtent;
            Point3D eye = loadedMesh.SourceCenter + (Vector3D)camera.Position * loadedMesh.SourceExtent;
            Point3D modelPointMm = new(modelPoint.X * mm, modelPoint.Y * mm, modelPoint.Z * mm);
            WallFace face = FaceTextureEdit.Pick(editableScene, source.Id, modelPointMm, eye - modelPoint, selectedWallFace?.Id);
            // Reloads the saved boards before appending, so the overlap check and the save use the
            // stored list.
            electricalBoards = ElectricalLayout.Load(project);
            double height = ReadElectricalHeight();
            // 18 modules use 3 rows, 12 and 16 use 2, and smaller boards use 1. X is the face's
            // EndMm minus the point's position along the face; for normal (0,1) that is EndMm − x.
            ElectricalBoard board = new()
            {
                Rows = electricalModules == 18 ? 3 : electricalModules > 8 ? 2 : 1,
                FaceId = face.Id, Modules = electricalModules,
                Use = electricalUse.SelectedItem?.ToString() ?? "Switches", X = face.Area.EndMm - (modelPointMm.X * face.Normal[1] - modelPointMm.Y * face.Normal[0]), Height = height
            };
            // Validate runs before the overlap test, so a board that does not fit its face fails
            // first.
            ElectricalLayout.Validate(board, face);
            // Two boards overlap on the same face when their centres are closer than half their
            // summed widths and also closer than half their summed plate heights. For two 100 mm
            // boards at the same height, 90 mm apart overlaps and 100 mm does not.
            if (electricalBoards.Any(b => b.FaceId == board.FaceId && Math.Abs(b.X - board.X) < (b.Width + board.Width) / 2
                && Math.Abs(b.Height - board.Height) < (b.PlateHeightMm + board.PlateHeightMm) / 2))
                throw new IOException("This switchboard overlaps an existing board.");
            // Saved before the in-memory list is replaced, so a failed save leaves
            // electricalBoards unchanged.
            List<ElectricalBoard> changed = electricalBoards.Append(board).ToList();
            ElectricalLayout.Save(project, changed);
            electricalBoards = changed;
            DrawElectrical();
            status.Text = board.Modules + "M " + board.Use + " saved on " + face.Id
                + " at " + ElectricalHeightLabel(height) + ". Click another wall to continue.";
        }
        catch (Exception e) { status.Text = e.Message; }
        return true;
    }
    /// <summary>
    /// Redraws every saved board as a projected plate outline with module dividers, skipping boards
    /// whose face no longer exists.
    /// </summary>
    void DrawElectrical()
    {
        electricalOverlay.Children.Clear();
        if (loadedMesh == null || editableScene == null || externalMesh) return;
        double mm = PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler, outputUnits);
        List<WallFace> faces = WallFaces.All(editableScene);
        foreach (ElectricalBoard board in electricalBoards)
        {
            WallFace? face = faces.FirstOrDefault(f => f.Id == board.FaceId);
            if (face == null) continue;
            // Projects the board centre to the screen, then picks the mesh at that pixel to test
            // whether the board is visible.
            Point3D intersection = ToNormalizedMeshPoint(ElectricalLayout.Position(board, face, 0, 0));
            Point? screenIntersection = PreviewRuler.Project(intersection, camera, viewport.ActualWidth, viewport.ActualHeight);
            if (screenIntersection == null) continue;
            MeasureHit? hit = PreviewRuler.Pick(loadedMesh, camera, screenIntersection.Value, viewport.ActualWidth, viewport.ActualHeight, false,
                PreviewSelection.VisibilityFilter(objectRanges, cameraHidden, loadedMesh.Geometry.Positions.Count / 3));
            if (hit == null) continue;
            // If the surface hit at the centre pixel is more than 15 mm from the board centre,
            // something is in front of it and the board is not drawn.
            if ((hit.Point - intersection).Length * loadedMesh.SourceExtent * mm > 15) continue;
            // The four plate corners. If any corner fails to project, the whole board is skipped.
            Point?[] corners = [ ProjectBoardPoint(-board.Width / 2, -board.PlateHeightMm / 2), ProjectBoardPoint(board.Width / 2, -board.PlateHeightMm / 2),
                ProjectBoardPoint(board.Width / 2, board.PlateHeightMm / 2), ProjectBoardPoint(-board.Width / 2, board.PlateHeightMm / 2) ];
            if (corners.Any(p => !p.HasValue)) continue;
            electricalOverlay.Children.Add(new Polygon { Points = new PointCollection(corners.Select(p => p!.Value)), Stroke = Brushes.Teal, Fill = new SolidColorBrush(Color.FromArgb(230, 245, 250, 247)), StrokeThickness = 1.5 });
            // Draws Columns − 1 vertical dividers and Rows − 1 horizontal dividers across the
            // plate.
            for (int column = 1; column < board.Columns; column++)
            {
                Point? up = ProjectBoardPoint(-board.Width / 2 + board.Width * column / board.Columns, -board.PlateHeightMm / 2);
                Point? down = ProjectBoardPoint(-board.Width / 2 + board.Width * column / board.Columns, board.PlateHeightMm / 2);
                if (up.HasValue && down.HasValue) electricalOverlay.Children.Add(new Line { X1 = up.Value.X, Y1 = up.Value.Y, X2 = down.Value.X, Y2 = down.Value.Y, Stroke = Brushes.Teal });
            }
            for (int row = 1; row < board.Rows; row++)
            {
                Point? left = ProjectBoardPoint(-board.Width / 2, -board.PlateHeightMm / 2 + board.PlateHeightMm * row / board.Rows);
                Point? right = ProjectBoardPoint(board.Width / 2, -board.PlateHeightMm / 2 + board.PlateHeightMm * row / board.Rows);
                if (left.HasValue && right.HasValue) electricalOverlay.Children.Add(new Line { X1 = left.Value.X, Y1 = left.Value.Y, X2 = right.Value.X, Y2 = right.Value.Y, Stroke = Brushes.Teal });
            }
            Point? ProjectBoardPoint(double along, double height)
            {
                Point3D modelPoint = ToNormalizedMeshPoint(ElectricalLayout.Position(board, face!, along, height));
                return PreviewRuler.Project(modelPoint, camera, viewport.ActualWidth, viewport.ActualHeight);
            }
        }
        // The inverse of the mapping in PlaceElectrical: millimetres to source units, then
        // subtract SourceCenter and divide by SourceExtent.
        Point3D ToNormalizedMeshPoint(Point3D pointMm) =>
            (Point3D)((new Point3D(pointMm.X / mm, pointMm.Y / mm, pointMm.Z / mm) - loadedMesh!.SourceCenter) / loadedMesh.SourceExtent);
    }
    /// <summary>
    /// Reloads the saved model and mesh without reopening the window, then redraws the mesh and
    /// electrical overlay and returns whether that worked.
    /// </summary>
    public async Task<bool> RefreshSavedInPlace()
    {
        // Native Blender previews need their object ranges rebuilt with the mesh.
        if (project.CurrentModeler == "Blender" && !project.ImportedMax && !project.LiveMax) return await RefreshSavedPreview();
        try
        {
            // A scene contract failure becomes ScenePreviewUnavailableException. When nothing is
            // listed as missing, the refresh falls back to the glTF preview; other failures only
            // set the status and return false.
            try { editableScene = Scene.From(project.CurrentModel); }
            catch (SceneContractException ex) { throw new ScenePreviewUnavailableException("The saved model does not match the editable scene contract.", ex.Missing); }
            // BIM modelers produce meters and all others millimetres, which changes the
            // mm-per-mesh-unit factor used by the electrical code.
            externalMesh = false; run = project.CurrentRun; outputUnits = project.CurrentModeler.StartsWith("BIM", StringComparison.OrdinalIgnoreCase) ? OutputUnits.Meters : OutputUnits.Millimeters;
            // Loads the mesh off the UI thread. A null result returns false without touching the
            // drawing, title or status.
            loadedMesh = await Task.Run(() => LoadPreferredMesh(run, editableScene.Created));
            if (loadedMesh == null) return false;
            DrawMesh();
            DrawElectrical();
            MapIntoRoomButton.IsEnabled = FurnitureCatalog.HasBundleData;
            Title = ToolTitle + project.CurrentRun;
            status.Text = editableScene.Objects.Count + " objects. Drag orbit; middle-drag/wheel pan and zoom. Double-click an object for properties. Right-click for wall, furniture, pelmet, or layout controls.";
            return true;
        }
        catch (ScenePreviewUnavailableException ex) when (ex.Missing.Length == 0)
        {
            try { return await FallbackAsync(FileFormat.Gltf); }
            catch (Exception e) { status.Text = e.Message; return false; }
        }
        catch (Exception e) { status.Text = e.Message; return false; }
    }
    /// <summary>
    /// In boundary mode it shows the shrink control, hides gizmo children after the first two, and
    /// hides arrow buttons whose content mentions neither Left nor Right.
    /// </summary>
    void SetBoundaryControls(bool active)
    {
        boundaryShrink.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        moveTitle.Text = active ? "Adjust cabinet boundary · S" : "Move selected object · M";
        for (int i = 0; i < moveGizmo.Children.Count; i++) moveGizmo.Children[i].Visibility = active && i > 1 ? Visibility.Collapsed : Visibility.Visible;
        foreach (RepeatButton button in moveArrows.Children.OfType<RepeatButton>())
            button.Visibility = active && !button.Content.ToString()!.Contains("Left") && !button.Content.ToString()!.Contains("Right") ? Visibility.Collapsed : Visibility.Visible;
    }
}
