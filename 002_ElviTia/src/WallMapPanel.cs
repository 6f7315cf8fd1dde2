/*
 * Builds a sidebar that lists the wall faces from a run's scene.json, draws them on a top-down
 * plan map, and lets the user filter, select, rename, regroup and hide face names. Reload reads
 * the scene, applies stored visibility and group preferences plus the group and search filters,
 * and rebuilds both the list and the map through Draw. Selection moves between the list, the map
 * and the SelectFace and ClearSelection entry points, and the reloading flag keeps programmatic
 * changes from raising FocusRequested. A pending inline rename is saved through CommitRename
 * first, and the button, menu and filter handlers stop when that save fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ElviTia;

public sealed class WallMapPanel : StackPanel
{
    readonly Project project;
    /// <summary>
    /// Run folder relative to the project; scene.json and the output units are read from it.
    /// </summary>
    string run;
    /// <summary>
    /// Converts the scene's millimetre sizes into display units in SizeText.
    /// </summary>
    OutputUnits units;
    /// <summary>
    /// Draw fits all walls into a 250 × 190 area inside this 300 × 240 canvas, leaving a 25 px
    /// margin.
    /// </summary>
    readonly Canvas map = new() { Width = 300, Height = 240, Background = Brushes.White, ClipToBounds = true };
    readonly ListBox list = new() { MaxHeight = 190, Margin = new Thickness(0, 8, 0, 6) };
    readonly ComboBox group = new() { Margin = new Thickness(0, 4, 0, 4) };
    readonly TextBox search = new() { Margin = new Thickness(0, 4, 0, 4), ToolTip = "Search wall ID or name" };
    /// <summary>
    /// Face id to group key, rebuilt on every Reload from the stored choice or detection; the
    /// filter, the combo counts and the row tooltips read it.
    /// </summary>
    readonly Dictionary<string, string> groups = [];
    readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap };
    Scene scene;
    /// <summary>
    /// Faces that passed the current filters; list rows and map marks come from it, and lookups by
    /// row Tag use Single, so every listed id must be in it.
    /// </summary>
    List<WallFace> visibleFaces = [];
    /// <summary>
    /// reloading marks programmatic changes so the selection and filter handlers ignore them;
    /// finishing stops CommitRename from re-entering itself.
    /// </summary>
    bool reloading, finishing;
    /// <summary>
    /// Remembered across list rebuilds so Reload can restore the selection after the items are
    /// recreated.
    /// </summary>
    string selectedFaceId;
    /// <summary>
    /// Set by SelectFace so a face picked elsewhere is still listed while its name is hidden; every
    /// hide action clears it.
    /// </summary>
    bool revealSelectedFace;
    /// <summary>
    /// editingItem and editor are both set while a rename is open and both cleared when it ends.
    /// </summary>
    ListBoxItem editingItem;
    TextBox editor;
    readonly Button hide = new() { Content = "Hide name", Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 6, 6, 0), ToolTip = "Hide only this face label from the list and plan map. The wall and its other side remain." };
    public event System.Action<Scene, WallFace> FocusRequested;
    public event System.Action FaceRenamed;

    /// <summary>
    /// Lets a caller save any open rename before refreshing; false means the save failed and the
    /// editor is still open.
    /// </summary>
    public bool ReadyToRefresh() => CommitRename();

    /// <summary>
    /// Units are reread before Reload so the size texts of the new run use that run's units.
    /// </summary>
    public void SetRun(string value)
    {
        run = value;
        units = OutputUnits.Read(project.Resolve(run));
        Reload();
    }

    public WallMapPanel(Project project, string run)
    {
        this.project = project;
        this.run = run;
        units = OutputUnits.Read(project.Resolve(run));
        Width = 320; Margin = new Thickness(8);
        Children.Add(new TextBlock { Text = "Wall faces · plan map", FontSize = 17, FontWeight = FontWeights.SemiBold });
        Children.Add(new TextBlock { Text = "Click a wall face to open its saved view. Right-click → Rename. × hides a name only. Groups are estimated from room bounds; right-click to change group. Names and views auto-save.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 8) });
        Children.Add(map);
        Children.Add(new TextBlock { Text = "Show wall faces", FontWeight = FontWeights.SemiBold });
        foreach (var key in new[] { "All", "Internal", "Outer", "Check" })
            group.Items.Add(new ComboBoxItem { Tag = key, Content = key });
        group.SelectedIndex = 0;
        Children.Add(group);
        Children.Add(new TextBlock { Text = "Search by name or wall ID", FontSize = 11 });
        Children.Add(search);
        Children.Add(list);
        // Both filters first save any open rename; a failed save leaves the list as it was.
        group.SelectionChanged += (_, _) => { if (!reloading && CommitRename()) Reload(); };
        search.TextChanged += (_, _) => { if (!reloading && CommitRename()) Reload(); };
        var bulk = new WrapPanel();
        var hideShown = new Button { Content = "Hide shown names", Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 6, 6, 0), ToolTip = "Hide the filtered list in one click. Restore names brings it back; geometry stays." };
        bulk.Children.Add(hideShown);
        // Hides every face in the current filtered list and clears the reveal flag so a hidden
        // selected face is not added back.
        hideShown.Click += (_, _) => { try { if (!CommitRename()) return; revealSelectedFace = false; WallNameVisibility.HideMany(project, visibleFaces.Select(f => f.Id)); Reload(); message.Text = "Shown names hidden. Model walls are unchanged."; } catch (Exception error) { message.Text = error.Message; } };
        var restoreAll = new Button { Content = "Restore names", Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 6, 0, 0) };
        bulk.Children.Add(restoreAll);
        Children.Add(bulk);
        Children.Add(message);
        // Picks the row to select after hiding: the other rows, skipping min(index, count − 2).
        // With 5 rows and the last (index 4) selected, 3 are skipped and the previous row is
        // chosen; with index 1, the row that followed it is chosen.
        hide.Click += (_, _) => { try { if (!CommitRename()) return; if (list.SelectedItem is not ListBoxItem selected) return; var id = (string)selected.Tag; var index = list.SelectedIndex; var next = list.Items.Cast<ListBoxItem>().Where(i => i != selected).Skip(Math.Min(index, Math.Max(0, list.Items.Count - 2))).FirstOrDefault()?.Tag as string; revealSelectedFace = false; WallNameVisibility.Hide(project, id); Reload(next); message.Text = $"{id} name hidden. Wall geometry is unchanged. Restore names brings it back."; } catch (Exception error) { message.Text = error.Message; } };
        restoreAll.Click += (_, _) => { try { if (!CommitRename()) return; WallNameVisibility.Restore(project); Reload(); message.Text = "All wall face names restored."; } catch (Exception error) { message.Text = error.Message; } };
        list.SelectionChanged += (_, _) =>
        {
            // During a reload the remembered id is kept, because clearing and refilling the list
            // briefly sets the selection to null.
            var selected = list.SelectedItem as ListBoxItem; if (!reloading) selectedFaceId = selected?.Tag as string;
            hide.IsEnabled = selected is not null; Draw();
            // Only user selections show the size text and raise FocusRequested.
            if (!reloading && selected is not null && CommitRename())
            {
                var face = visibleFaces.Single(f => f.Id == (string)selected.Tag);
                message.Text = SizeText(face); FocusRequested?.Invoke(scene, face);
            }
        };
        Reload();
    }

    /// <summary>
    /// An explicit id replaces the remembered selection; otherwise the remembered one is restored.
    /// </summary>
    void Reload(string selected = null)
    {
        if (selected is null) selected = selectedFaceId; else selectedFaceId = selected;
        reloading = true;
        try
        {
            var sceneFile = project.Resolve(run + "/scene.json");
            // Without scene.json the panel is emptied instead of reporting an error.
            if (!File.Exists(sceneFile)) { scene = null; visibleFaces = []; list.Items.Clear(); Draw(); hide.IsEnabled = false; message.Text = "Wall names are available for models generated from a plan."; return; }
            scene = Json.Read<Scene>(sceneFile); WallIdentity.Ensure(scene); list.Items.Clear();
            var faces = WallNameVisibility.Visible(project, scene);
            // A face picked elsewhere is added to the list even when its name is hidden.
            if (revealSelectedFace && selected is not null && !faces.Any(f => f.Id == selected)
                && WallFaces.All(scene).FirstOrDefault(f => f.Id == selected) is { } revealed) faces.Add(revealed);
            // Drops a remembered id that no longer exists in the scene.
            if (selected is not null && !WallFaces.All(scene).Any(f => f.Id == selected)) { selectedFaceId = selected = null; }
            var preferences = WallNameVisibility.Read(project); groups.Clear();
            // A stored group choice wins; otherwise the group is estimated from the scene.
            foreach (var face in faces) groups[face.Id] = preferences.Groups.GetValueOrDefault(face.Id, WallFaceGroups.Detect(scene, face));
            // Combo labels show counts over all visible faces before the group and search filters,
            // so each count stays the same whichever group is chosen.
            foreach (ComboBoxItem item in group.Items)
            { var key = (string)item.Tag; item.Content = $"{(key == "Check" ? "Unclassified · check group" : key)} ({(key == "All" ? faces.Count : faces.Count(f => groups[f.Id] == key))})"; }
            var chosen = (group.SelectedItem as ComboBoxItem)?.Tag as string ?? "All";
            // Search matches case-insensitively anywhere in "Id Name", after trimming; an empty
            // search keeps every face.
            visibleFaces = faces.Where(f => (chosen == "All" || groups[f.Id] == chosen) && (f.Id + " " + f.Name).Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var face in visibleFaces)
            {
                var item = new ListBoxItem { Content = Row(face), HorizontalContentAlignment = HorizontalAlignment.Stretch, Tag = face.Id, ToolTip = SizeText(face) + " · click to view · right-click to rename" };
                item.ContextMenu = RenameMenu(face.Id);
                // Right-click selects the row before its menu opens, which also runs the normal
                // selection handling.
                item.PreviewMouseRightButtonDown += (_, _) => list.SelectedItem = item;
                item.MouseDoubleClick += (_, e) =>
                {
                    // Only a left double-click reopens the saved view.
                    if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
                    list.SelectedItem = item;
                    var focusedFace = WallFaces.All(scene).Single(f => f.Id == (string)item.Tag);
                    FocusRequested?.Invoke(scene, focusedFace);
                    e.Handled = true;
                };
                list.Items.Add(item);
            }
            // Selects null when the face was filtered out, leaving nothing selected.
            list.SelectedItem = list.Items.Cast<ListBoxItem>().FirstOrDefault(i => (string)i.Tag == selected);
            Draw(); hide.IsEnabled = list.Items.Count > 0;
            if (list.Items.Count == 0) message.Text = WallFaces.All(scene).Count > 0 ? "No names in this filter. Choose All, clear search, or Restore names." : "No identified walls in this model.";
        }
        catch (Exception error) { message.Text = error.Message; }
        finally { reloading = false; }
    }

    /// <summary>
    /// Entry point for selections made in the 3D preview; it does not raise FocusRequested.
    /// </summary>
    public void SelectFace(string id)
    {
        if (!CommitRename()) return;
        var wasReloading = reloading; reloading = true;
        try
        {
            selectedFaceId = id; revealSelectedFace = true;
            // If the face is not listed, the filters are reset to All and an empty search so it
            // can appear.
            if (!list.Items.Cast<ListBoxItem>().Any(i => (string)i.Tag == id))
            {
                group.SelectedIndex = 0; search.Text = "";
                // Reload sets reloading back to false in its finally block, so it is raised again
                // for the selection below.
                Reload(id); reloading = true;
            }
            list.SelectedItem = list.Items.Cast<ListBoxItem>().FirstOrDefault(i => (string)i.Tag == id);
            if (visibleFaces.FirstOrDefault(f => f.Id == id) is { } visible)
                message.Text = $"{visible.Id} — {visible.Name} · {SizeText(visible)}";
            hide.IsEnabled = list.SelectedItem is not null; Draw();
            if (list.SelectedItem is not null) list.ScrollIntoView(list.SelectedItem);
        }
        finally { reloading = wasReloading; }
    }

    /// <summary>
    /// Clears the selection without raising FocusRequested and without rebuilding the list.
    /// </summary>
    public void ClearSelection()
    {
        var wasReloading = reloading; reloading = true;
        try { selectedFaceId = null; revealSelectedFace = false; list.SelectedItem = null; hide.IsEnabled = false; message.Text = "Select a wall face in the 3D preview or plan map."; Draw(); }
        finally { reloading = wasReloading; }
    }

    /// <summary>
    /// Shared by list rows, map markers and map labels, so each of them offers the same actions.
    /// </summary>
    ContextMenu RenameMenu(string id)
    {
        var menu = new ContextMenu();
        var rename = new MenuItem { Header = "Rename" };
        rename.Click += (_, _) => BeginRename(id);
        menu.Items.Add(rename);
        // Each key is passed to SetGroup as written; Reload(id) keeps the face selected.
        foreach (var key in new[] { "Internal", "Outer", "Check", "Auto" })
        {
            var setGroup = new MenuItem { Header = $"Group → {key}" };
            setGroup.Click += (_, _) =>
            {
                try { if (!CommitRename()) return; WallNameVisibility.SetGroup(project, id, key); Reload(id); }
                catch (Exception error) { message.Text = error.Message; }
            };
            menu.Items.Add(setGroup);
        }
        var hideOne = new MenuItem { Header = "Hide this name" };
        hideOne.Click += (_, _) => RemoveName(id);
        menu.Items.Add(hideOne);
        return menu;
    }

    /// <summary>
    /// Hides one name; the selection is left to Reload and its remembered id.
    /// </summary>
    void RemoveName(string id)
    {
        try
        {
            if (!CommitRename()) return;
            revealSelectedFace = false;
            WallNameVisibility.Hide(project, id); Reload();
            message.Text = $"{id} hidden from names. Wall geometry unchanged.";
        }
        catch (Exception error) { message.Text = error.Message; }
    }

    /// <summary>
    /// Row layout: the × button is docked on the right, and the label fills the rest of the row and
    /// is trimmed with an ellipsis.
    /// </summary>
    FrameworkElement Row(WallFace face)
    {
        var row = new DockPanel { LastChildFill = true };
        var remove = new Button { Content = "×", Width = 24, Height = 24, Padding = new Thickness(0), Margin = new Thickness(5, 0, 0, 0), ToolTip = "Remove this name from list/map; keep the wall", Foreground = Brushes.Firebrick };
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);
        // Handling the press stops the ListBoxItem from selecting the row, which would open the
        // face's view.
        remove.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true;
        remove.PreviewMouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            RemoveName(face.Id);
        };
        // Click still covers keyboard activation of the button.
        remove.Click += (_, e) =>
        {
            e.Handled = true;
            RemoveName(face.Id);
        };
        // Faces without a group entry show "Check".
        row.Children.Add(new TextBlock { Text = $"{face.Id} — {face.Name}", TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, ToolTip = face.Name + " · " + groups.GetValueOrDefault(face.Id, "Check") });
        return row;
    }

    /// <summary>
    /// Replaces the row content with a TextBox; Enter commits, Escape cancels, and losing focus
    /// commits.
    /// </summary>
    void BeginRename(string id)
    {
        if (!CommitRename()) return;
        var item = list.Items.Cast<ListBoxItem>().FirstOrDefault(i => (string)i.Tag == id);
        if (item is null) return;
        list.SelectedItem = item; editingItem = item;
        editor = new TextBox { Text = visibleFaces.Single(f => f.Id == id).Name, MaxLength = 120, MinWidth = 180, Padding = new Thickness(2), Margin = new Thickness(0) };
        item.Content = editor;
        editor.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { CommitRename(); e.Handled = true; } else if (e.Key == System.Windows.Input.Key.Escape) { CancelRename(); e.Handled = true; } };
        editor.LostKeyboardFocus += (_, _) => CommitRename();
        var input = editor;
        // Focus is set once the input queue has run so the new TextBox can take it; the check
        // skips this if another rename has replaced the editor.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => { if (editor == input) { input.Focus(); input.SelectAll(); } });
    }

    public bool CommitRename()
    {
        // Returns true when no rename is open or when called again while one is finishing.
        if (finishing || editor is null || editingItem is null) return true;
        // Replacing item.Content takes the editor out of the tree and raises LostKeyboardFocus,
        // which calls back in here.
        finishing = true;
        try
        {
            var item = editingItem; var id = (string)item.Tag; var text = editor.Text.Trim();
            var oldName = visibleFaces.Single(f => f.Id == id).Name;
            // An unchanged name skips the save and the scene reload, and FaceRenamed is not
            // raised.
            if (text != oldName)
            {
                WallFaces.Rename(project, run, id, text);
                scene = Json.Read<Scene>(project.Resolve(run + "/scene.json")); WallIdentity.Ensure(scene);
                // Updates names in place from the reread scene, keeping the old entry for any face
                // missing there.
                visibleFaces = [.. visibleFaces.Select(f => WallFaces.All(scene).FirstOrDefault(n => n.Id == f.Id) ?? f)];
            }
            editingItem = null; editor = null; item.Content = Row(visibleFaces.Single(f => f.Id == id)); Draw();
            if (text != oldName) FaceRenamed?.Invoke();
            message.Text = "Name saved automatically.";
            return true;
        }
        catch (Exception error)
        {
            // The editor stays open with the typed text, and false makes the caller abort its
            // action.
            message.Text = "Name not saved: " + error.Message;
            return false;
        }
        finally { finishing = false; }
    }

    void CancelRename()
    {
        if (editingItem is null) return;
        // Guards the content swap so the focus-loss commit does nothing.
        finishing = true;
        var item = editingItem; var id = (string)item.Tag; editingItem = null; editor = null;
        item.Content = Row(visibleFaces.Single(f => f.Id == id));
        finishing = false;
        message.Text = "Rename cancelled.";
    }

    /// <summary>
    /// With WidthMm 3600, TopMm 2700, BottomMm 0 and 1000 mm per unit, the text reads 3.6 × 2.7
    /// followed by the lowercased unit name; at most two decimals are shown.
    /// </summary>
    string SizeText(WallFace face)
    {
        if (face.Area is not { } area) return "Wall face";
        var width = area.WidthMm / units.MillimetersPerUnit;
        var height = (area.TopMm - area.BottomMm) / units.MillimetersPerUnit;
        return $"Available face: {width:0.##} × {height:0.##} {units.Name.ToLowerInvariant()} · openings stay clear";
    }

    /// <summary>
    /// Rebuilds the whole canvas on every call; it runs after any selection or list change.
    /// </summary>
    void Draw()
    {
        map.Children.Clear();
        if (scene is null) return;
        // Only objects with a wall code and three-part position, size and rotation are drawn.
        var walls = scene.Objects.Where(o => o.WallCode.Length > 0 && o.Position.Length == 3 && o.Size.Length == 3 && o.Rotation.Length == 3).ToArray();
        Point[] Corners(SceneObject o)
        {
            // Corners come from rotating the half-size box about Z by Rotation[2] degrees, then
            // moving it to Position.
            var r = o.Rotation[2] * Math.PI / 180;
            return new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }.Select(a =>
            {
                var x = a.Item1 * o.Size[0] / 2; var y = a.Item2 * o.Size[1] / 2;
                return new Point(o.Position[0] + x * Math.Cos(r) - y * Math.Sin(r), o.Position[1] + x * Math.Sin(r) + y * Math.Cos(r));
            }).ToArray();
        }
        if (walls.Length == 0) return;
        var corners = walls.SelectMany(Corners).ToArray();
        var minX = corners.Min(p => p.X); var maxX = corners.Max(p => p.X);
        var minY = corners.Min(p => p.Y); var maxY = corners.Max(p => p.Y);
        // Keeps the aspect ratio: walls spanning 5000 × 3000 give min(0.05, 0.0633) = 0.05. Max(1,
        // …) avoids division by zero for a zero extent.
        var scale = Math.Min(250 / Math.Max(1, maxX - minX), 190 / Math.Max(1, maxY - minY));
        // Y is flipped so plan north points up; the point (5000, 3000) above maps to (275, 65).
        Point P(Point p) => new(25 + (p.X - minX) * scale, 215 - (p.Y - minY) * scale);
        void SelectListItemById(string id)
        {
            if (list.Items.Cast<ListBoxItem>().FirstOrDefault(i => (string)i.Tag == id) is { } item) list.SelectedItem = item;
        }
        var selectedId = (list.SelectedItem as ListBoxItem)?.Tag as string;
        var faces = visibleFaces;
        foreach (var wall in walls)
        {
            var poly = new Polygon { Points = new PointCollection(Corners(wall).Select(P)), Fill = Brushes.DarkSlateGray, Stroke = Brushes.Black, StrokeThickness = 1, ToolTip = faces.Any(f => f.WallCode == wall.WallCode) ? wall.WallCode : "Wall outline · names hidden" };
            poly.MouseLeftButtonDown += (_, e) =>
            {
                var p = e.GetPosition(map);
                var x = (p.X - 25) / scale + minX; var y = (215 - p.Y) / scale + minY;
                // Inverts the canvas transform and projects the click onto the face's tangent
                // (Normal[1], −Normal[0]); the first face of that wall whose Start–End range holds
                // it is chosen, and a face without an area matches anything.
                var hit = faces.FirstOrDefault(f => f.WallCode == wall.WallCode && (f.Area is null || x * f.Normal[1] - y * f.Normal[0] >= f.Area.StartMm && x * f.Normal[1] - y * f.Normal[0] <= f.Area.EndMm));
                if (hit is not null) SelectListItemById(hit.Id);
                e.Handled = true;
            };
            map.Children.Add(poly);
        }
        foreach (var face in faces)
        {
            // Faces whose wall has no drawable object are left off the map.
            if (walls.Where(o => o.WallCode == face.WallCode).ToArray() is not { Length: > 0 } span) continue;
            var surfaceCenter = face.Area?.SurfaceCenter(face.Normal, 0);
            var start = P(surfaceCenter is null
                ? new Point(span.Average(o => o.Position[0]), span.Average(o => o.Position[1]))
                : new Point(surfaceCenter[0], surfaceCenter[1]));
            WallFaceArea inclusiveSpan = face.Area!;
            // Tangent times u plus the normal times SurfaceMm gives the plan position of offset u
            // along the face.
            Point WallPoint(double u) => P(new Point(face.Normal[1] * u + face.Normal[0] * inclusiveSpan.SurfaceMm, -face.Normal[0] * u + face.Normal[1] * inclusiveSpan.SurfaceMm));
            if (inclusiveSpan is not null)
            {
                var span0 = WallPoint(inclusiveSpan.StartMm);
                var span1 = WallPoint(inclusiveSpan.EndMm);
                var spanLine = new Line { X1 = span0.X, Y1 = span0.Y, X2 = span1.X, Y2 = span1.Y, Stroke = face.Id == selectedId ? Brushes.DarkOrange : Brushes.SlateGray, StrokeThickness = face.Id == selectedId ? 5 : 2, ToolTip = face.Id + " — " + SizeText(face) };
                spanLine.MouseLeftButtonDown += (_, e) => { SelectListItemById(face.Id); e.Handled = true; };
                map.Children.Add(spanLine);
            }
            // Unselected faces get only a small dot at their surface centre.
            if (face.Id != selectedId)
            {
                var marker = new Ellipse { Width = 6, Height = 6, Fill = Brushes.SteelBlue, ToolTip = face.Id + " — " + face.Name, ContextMenu = RenameMenu(face.Id) };
                Canvas.SetLeft(marker, start.X - 3); Canvas.SetTop(marker, start.Y - 3);
                marker.MouseLeftButtonDown += (_, e) => { SelectListItemById(face.Id); e.Handled = true; };
                map.Children.Add(marker);
                continue;
            }
            // The selected face gets a 27 px arrow along its normal; the y term is negated for the
            // flipped canvas.
            var end = new Point(start.X + face.Normal[0] * 27, start.Y - face.Normal[1] * 27);
            var color = face.Id == selectedId ? Brushes.DarkOrange : Brushes.DarkBlue;
            map.Children.Add(new Line { X1 = start.X, Y1 = start.Y, X2 = end.X, Y2 = end.Y, Stroke = color, StrokeThickness = 2 });
            var tx = face.Normal[0]; var ty = -face.Normal[1];
            // Arrowhead points sit 7 px back from the tip and 3 px to each side.
            var arrow = new Polygon { Fill = color, IsHitTestVisible = false, Points = new PointCollection { end, new Point(end.X - tx * 7 - ty * 3, end.Y - ty * 7 + tx * 3), new Point(end.X - tx * 7 + ty * 3, end.Y - ty * 7 - tx * 3) } };
            map.Children.Add(arrow);
            var label = new TextBlock { Text = face.Id.Replace("Wall ", ""), Background = Brushes.White, Foreground = color, FontSize = 11, ToolTip = face.Name + " · " + SizeText(face), ContextMenu = RenameMenu(face.Id) };
            // Clamped so the label stays on the canvas even when the arrow points outside it.
            Canvas.SetLeft(label, Math.Clamp(end.X, 0, 270)); Canvas.SetTop(label, Math.Clamp(end.Y, 0, 220));
            label.MouseLeftButtonDown += (_, e) => { SelectListItemById(face.Id); e.Handled = true; };
            map.Children.Add(label);
        }
    }
}
