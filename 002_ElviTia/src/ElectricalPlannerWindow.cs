/*
 * Drafts, checks and saves switchboard proposals for one wall face at a time in a WPF window built
 * entirely in code. Picking a face lists its saved boards, and scene suggestions or presets are
 * turned into a draft. Draft pushes a board into the controls, Read pulls the controls back into
 * the shared current board, and Check runs Read, validates the board and previews its module
 * slots. Save and Remove first run Guard against a changed model or a changed electrical.json,
 * then rewrite the whole board list. The boards list, current and the original snapshot text are
 * shared by all of these steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElviTia
{
    public sealed class ElectricalPlannerWindow : Window
    {
        private readonly Project project;
        private readonly Scene scene;
        private readonly string run; private readonly string units;
        /// <summary>
        /// Text of electrical.json captured at open and after each write by this window; Guard
        /// compares it with the file to detect writes from elsewhere.
        /// </summary>
        private string original;
        /// <summary>
        /// Boards for every face, not only the selected one; Refresh filters them for display and
        /// Save rewrites all of them.
        /// </summary>
        private List<ElectricalBoard> boards;
        /// <summary>
        /// Board being edited; Draft replaces it and Read fills it, so saved boards only change
        /// when Save appends a copy.
        /// </summary>
        private ElectricalBoard current = new ElectricalBoard();
        private readonly ComboBox face = new ComboBox { DisplayMemberPath = "Name", MinWidth = 230 };
        private readonly ComboBox use = new ComboBox { ItemsSource = ElectricalPlanner.Uses, SelectedIndex = 0, MinWidth = 150 };
        private readonly ComboBox modules = new ComboBox { ItemsSource = ElectricalPlanner.Plates, MinWidth = 65 };
        private readonly ComboBox rows = new ComboBox { ItemsSource = new[] { 1, 2, 3 }, MinWidth = 55 };
        private readonly TextBox left = new TextBox { Width = 100 };
        private readonly TextBox height = new TextBox { Width = 100 };
        private readonly TextBox tag = new TextBox { Width = 100 };
        private readonly TextBox circuit = new TextBox { Width = 150 };
        private readonly TextBox series = new TextBox { Width = 250 };
        private readonly TextBox notes = new TextBox { AcceptsReturn = true, Height = 65, TextWrapping = TextWrapping.Wrap };
        private readonly ListBox saved = new ListBox { DisplayMemberPath = "Tag", MinHeight = 65 };
        private readonly ListBox suggestions = new ListBox { DisplayMemberPath = "Reason", MinHeight = 65 };
        private readonly DataGrid devices = new DataGrid { AutoGenerateColumns = true, CanUserAddRows = true, CanUserDeleteRows = true, MinHeight = 150 };
        private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock reason = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock plate = new TextBlock { FontFamily = new FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap };
        private readonly ComboBox load = new ComboBox { DisplayMemberPath = "DisplayLabel", MinWidth = 240 };
        /// <summary>
        /// Throws when no face is selected; handlers run through Attempt, so the message lands in
        /// the status line instead of crashing.
        /// </summary>
        private WallFace Face => (WallFace)face.SelectedItem ?? throw new IOException("Select a wall.");
        public ElectricalPlannerWindow(Project p, Scene model)
        {
            project = p; scene = model; run = p.CurrentRun; units = ProjectUnits.ForProject(p);
            // The snapshot is taken before any edit so Guard has a baseline.
            original = Snapshot(); boards = ElectricalLayout.Load(p); Title = "Electrical suggestions & switch schedule"; Width = 1100; Height = 800;
            MaxWidth = SystemParameters.WorkArea.Width - 30; MaxHeight = SystemParameters.WorkArea.Height - 30; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var panel = new DockPanel { Margin = new Thickness(14), Background = new SolidColorBrush(Color.FromRgb(245, 248, 246)) };
            Content = panel;
            DockPanel.SetDock(status, Dock.Bottom);
            panel.Children.Add(status);
            var body = new StackPanel();
            panel.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            AddText("Electrical planning · proposals from your model", body);
            AddText("Design proposal, not an installation approval. Heights are editable design starting points measured from finished floor. Confirm appliance rating, plug, access, wet zones, earthing, RCD, circuit and cable sizing with the electrical designer. Generic plate dimensions are schematic; verify the selected manufacturer's box/plate and module widths.", body);
            var controls = new WrapPanel(); body.Children.Add(controls);
            Field(controls, "Wall / room face", face); Field(controls, "Point type", use);
            Button(controls, "Suggest on this wall", () => { suggestions.ItemsSource = ElectricalPlanner.Suggest(scene, Face); status.Text = "Select a detected item below, or use New point for an item missing from the model."; });
            Button(controls, "New point", () => Draft(ElectricalPlanner.Preset((string)use.SelectedItem)));
            var lists = new Grid(); lists.ColumnDefinitions.Add(new ColumnDefinition()); lists.ColumnDefinitions.Add(new ColumnDefinition()); body.Children.Add(lists);
            var proposal = new StackPanel(); proposal.Children.Add(new TextBlock { Text = "Detected on selected wall (proposals)" }); proposal.Children.Add(suggestions); proposal.Children.Add(reason); lists.Children.Add(proposal);
            var existing = new StackPanel(); Grid.SetColumn(existing, 1); existing.Children.Add(new TextBlock { Text = "Saved boards on selected wall" }); existing.Children.Add(saved); lists.Children.Add(existing);
            var fields = new WrapPanel(); body.Children.Add(fields);
            Field(fields, "Board ID", tag); Field(fields, $"From left ({(units == "Inches" || units == "Feet" ? "ft / in" : ProjectUnitText.Label(units))})", left); Field(fields, "Centre AFF (model Z = 0)", height);
            Field(fields, "Plate modules", modules); Field(fields, "Rows", rows); Field(fields, "Circuit / DB reference", circuit); Field(fields, "Switch series / catalogue", series);
            AddText("Accessories: edit Code, Type, Modules and Rating. Use Load for the exact light group/appliance; link actual model items below. Blank rows are not issued as controls.", body);
            body.Children.Add(devices);
            var link = new WrapPanel(); body.Children.Add(link);
            Field(link, "Model item for selected control", load);
            Button(link, "Link selected control", () =>
            {
                var row = devices.SelectedItem as ElectricalDevice; var selected = load.SelectedItem as SceneObject;
                if (row == null || selected == null) throw new IOException("Select one accessory row and a model item.");
                // ObjectId is a comma-joined id list; Distinct stops duplicates, so ids "a,b" plus
                // a selected "b" stay "a,b".
                row.ObjectId = string.Join(",", ElectricalPlanner.LoadIds(row).Append(selected.Id).Distinct());
                // A Load containing "assign fixture", or an empty one, is replaced by the item
                // label; otherwise the label is appended, e.g. "Kitchen" becomes "Kitchen;
                // Pendant".
                row.Load = row.Load.Contains("assign fixture", StringComparison.OrdinalIgnoreCase) ? selected.Label : row.Load.Length == 0 ? selected.Label : row.Load + "; " + selected.Label;
                devices.Items.Refresh();
            });
            body.Children.Add(plate);
            AddText("Installation notes / access / unresolved checks", body); body.Children.Add(notes);
            var actions = new WrapPanel(); body.Children.Add(actions);
            Button(actions, "Check / preview modules", Check);
            Button(actions, "Save proposed board", Save);
            Button(actions, "Remove selected saved board", Remove);
            Button(actions, "Research / placement guide", () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ElectricalResearch.html")) { UseShellExecute = true }));
            Button(actions, "Open printable schedule", () =>
            {
                var p2 = project.Resolve("WorkingDrawings/Electrical-schedule.html"); Directory.CreateDirectory(Path.GetDirectoryName(p2)!);
                // The schedule is built from all boards across every face and overwrites any
                // earlier file at this path.
                File.WriteAllText(p2, "<!doctype html><meta charset='utf-8'><style>body{font:14px Arial;padding:24px}td,th{border:1px solid #aaa;padding:8px}table{border-collapse:collapse}h3{break-after:avoid}</style>" + ElectricalPlanner.ScheduleHtml(boards));
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p2) { UseShellExecute = true });
            });
            // Only faces with an Area are offered because Draft, Read and the suggestion handler
            // dereference Face.Area.
            face.ItemsSource = WallFaces.All(scene).Where(f => f.Area != null).ToArray();
            // Old suggestions belong to the previous face, so they are cleared before the saved
            // list is refiltered.
            face.SelectionChanged += (_, _) => { suggestions.ItemsSource = null; Refresh(); };
            face.SelectedIndex = 0;
            // Only scene objects with an empty WallCode are offered for linking, sorted by label.
            load.ItemsSource = scene.Objects.Where(o => o.WallCode.Length == 0).OrderBy(o => o.Label).ToArray();
            suggestions.SelectionChanged += (_, _) => Attempt(() =>
            {
                if (suggestions.SelectedItem is not ElectricalSuggestion suggestion) return;
                // Suggested heights are reduced by the face's BottomMm, while Draft adds it back
                // for display: 1200 with BottomMm 150 is stored as 1050 and shown as 1200.
                var board = ElectricalPlanner.Preset(suggestion.Use); board.SourceObjectId = suggestion.ObjectId; board.X = suggestion.X; board.Height = suggestion.Height - Face.Area!.BottomMm;
                // Earthed sockets in the preset are tied to the detected object so the link exists
                // without a manual step.
                foreach (var dev in board.Devices.Where(d => d.Type == "Earthed socket")) dev.ObjectId = suggestion.ObjectId;
                reason.Text = suggestion.Reason; Draft(board); Check();
            });
            // A copy is drafted so grid and field edits do not alter the stored board before Save.
            saved.SelectionChanged += (_, _) => { if (saved.SelectedItem is ElectricalBoard b) Draft(Copy(b)); };
            // The first draft needs a selected face because Draft reads Face.
            if (face.SelectedItem != null) Draft(ElectricalPlanner.Preset("Entry / lighting"));
        }
        /// <summary>
        /// A missing file yields an empty string, so creating the file counts as a change for
        /// Guard.
        /// </summary>
        private string Snapshot() => File.Exists(project.Resolve("WorkingDrawings/electrical.json")) ? File.ReadAllText(project.Resolve("WorkingDrawings/electrical.json")) : "";
        /// <summary>
        /// Every button and the suggestion handler pass through here, so exceptions become the
        /// status message.
        /// </summary>
        private void Attempt(Action action) { try { action(); } catch (Exception ex) { status.Text = ex.Message; } }
        private void Button(Panel panel, string text, Action action) { var b = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(10, 6, 10, 6) }; b.Click += (_, _) => Attempt(action); panel.Children.Add(b); }
        private void Field(Panel panel, string name, FrameworkElement control) { var s = new StackPanel { Margin = new Thickness(4) }; s.Children.Add(new TextBlock { Text = name, FontSize = 11 }); s.Children.Add(control); panel.Children.Add(s); }
        private void Refresh() => saved.ItemsSource = boards.Where(b => b.FaceId == (face.SelectedItem as WallFace)?.Id).ToArray();
        private void Draft(ElectricalBoard b)
        {
            // An empty tag gets the lowest unused SB number across all boards, so existing SB01
            // and SB02 give SB03.
            current = b; b.FaceId = Face.Id; if (b.Tag.Length == 0) { int i = 1; while (boards.Any(v => v.Tag == "SB" + i.ToString("00"))) i++; b.Tag = "SB" + i.ToString("00"); }
            // X of 0 is treated as unset and becomes 300 mm or half the wall width, whichever is
            // smaller; a 500 mm wall gives 250.
            if (b.X == 0) b.X = Math.Min(300, Face.Area!.WidthMm / 2);
            // Height is shown as stored height plus BottomMm, the inverse of Read.
            tag.Text = b.Tag; left.Text = DrawingSizeText.Format(b.X, units, 16); height.Text = DrawingSizeText.Format(b.Height + Face.Area!.BottomMm, units, 16); modules.SelectedItem = b.Modules; rows.SelectedItem = b.Rows;
            // The grid is bound to a new collection, so added or deleted rows reach the board only
            // through Read; the stale preview is cleared.
            circuit.Text = b.Circuit; series.Text = b.Series; notes.Text = b.Notes; devices.ItemsSource = new ObservableCollection<ElectricalDevice>(b.Devices); plate.Text = ""; }
        private void Read()
        {
            // Pending cell and row edits must commit first, otherwise the last typed value would
            // be missing from ItemsSource.
            if (!devices.CommitEdit(DataGridEditingUnit.Cell, true) || !devices.CommitEdit(DataGridEditingUnit.Row, true)) throw new IOException("Complete the accessory values before saving.");
            current.FaceId = Face.Id; current.Tag = tag.Text.Trim(); if (current.Tag.Length == 0) throw new IOException("Enter a board ID.");
            current.X = DrawingSizeText.Parse(left.Text, units);
            // Unset combo boxes fall back to 2 modules and 1 row.
            current.Height = DrawingSizeText.Parse(height.Text, units) - Face.Area!.BottomMm; current.Modules = (int)(modules.SelectedItem ?? 2); current.Rows = (int)(rows.SelectedItem ?? 1);
            // Devices are replaced by the grid's rows, including rows the user added.
            current.Circuit = circuit.Text.Trim(); current.Series = series.Text.Trim(); current.Notes = notes.Text.Trim(); current.Devices = devices.ItemsSource.Cast<ElectricalDevice>().ToList();
        }
        private void Check()
        {
            // Read runs first, so the preview and validation always use the values currently in
            // the controls.
            Read(); ElectricalLayout.Validate(current, Face); int row = 1, slot = 1; var lines = new List<string>();
            // Devices are placed greedily, starting a new row when one does not fit the remaining
            // columns; with 4 columns, devices of 2, 2 and 1 modules give slots 1-2, 3-4, then row
            // 2 slot 1-1.
            foreach (var d in current.Devices) { if (slot + d.Modules - 1 > current.Columns) { row++; slot = 1; } lines.Add($"Row {row} / slot {slot}-{slot + d.Modules - 1}: {d.Code} {d.Type} -> {d.Load}"); slot += d.Modules; }
            // Spare modules are plate modules minus the devices' total, e.g. 6 minus 5 gives 1.
            plate.Text = string.Join("\n", lines) + $"\nSpare modules: {current.Modules - current.Devices.Sum(d => d.Modules)}";
            var warnings = ElectricalPlanner.Warnings(scene, Face, current, boards);
            status.Text = warnings.Count > 0 ? string.Join("\n", warnings) : "Geometry and module fit checked. Proposal still requires appliance/site electrical verification."; }
        /// <summary>
        /// Both checks throw before anything is written, one for a newer model run and one for an
        /// electrical.json changed since this window last read or wrote it.
        /// </summary>
        private void Guard() { if (project.CurrentRun != run) throw new IOException("Model changed. Reopen electrical planning on the latest model."); if (Snapshot() != original) throw new IOException("Boards changed in another window. Reopen this planner to preserve those edits."); }
        private void Save()
        {
            // Guard runs before Check so a stale model is reported first; the board ID must be
            // unique ignoring case among boards with other Ids.
            Guard(); Check(); if (boards.Any(b => b.Id != current.Id && string.Equals(b.Tag, current.Tag, StringComparison.OrdinalIgnoreCase))) throw new IOException("Board ID already exists.");
            var warnings = ElectricalPlanner.Warnings(scene, Face, current, boards);
            // Only the overlap warning blocks saving; other warnings are written into the notes.
            if (warnings.Any(w => w == "Overlaps another switchboard.")) throw new IOException("Move this board: it overlaps an existing board.");
            // Notes are rebuilt from the text box each save, so earlier review flags are kept only
            // if still present there.
            current.Notes = notes.Text + (warnings.Count > 0 ? "\nReview flags: " + string.Join("; ", warnings) : "");
            // Any board with the same Id is replaced by a copy of current; the snapshot is retaken
            // so this window's own write does not trip Guard next time.
            boards = boards.Where(b => b.Id != current.Id).Append(Copy(current)).ToList(); ElectricalLayout.Save(project, boards); original = Snapshot(); Refresh(); status.Text = "Proposed board saved. " + string.Join(" ", warnings); }
        private void Remove()
        {
            // Removal rewrites the full list and retakes the snapshot, as Save does.
            Guard(); if (saved.SelectedItem is not ElectricalBoard b) throw new IOException("Select a saved board."); boards = boards.Where(v => v.Id != b.Id).ToList(); ElectricalLayout.Save(project, boards); original = Snapshot(); Refresh(); status.Text = "Selected board removed."; }
        /// <summary>
        /// Deep copy by a JSON round trip; only properties the serializer writes and reads survive.
        /// </summary>
        private static ElectricalBoard Copy(ElectricalBoard board) => JsonSerializer.Deserialize<ElectricalBoard>(JsonSerializer.Serialize(board))!;
        private static void AddText(string text, StackPanel panel) => panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 5), });
    }
}
