/*
 * Lets the user review and edit the position, size and rotation of asset objects from a scene, and
 * shows the whole scene as a scaled top view where those assets can be dragged or moved by a
 * click. Each reviewed asset keeps nine strings in `edits`. The text boxes, list selection and
 * plan drags all read and write these strings, and every change redraws the plan. Confirm and
 * Later each build a separate Scene from the original, apply the parsed numbers, validate it and
 * expose it as ResultScene. If that fails, the message appears in the status line and the window
 * stays open.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ElviTia;

/// <summary>Precise numeric placement review for each new asset in a Finder-generated scene.</summary>
public partial class PlacementReviewWindow : Window
{
    /// <summary>
    /// Set only when Snapshot succeeds, so it stays null if the window closes any other way.
    /// </summary>
    public Scene ResultScene { get; private set; }

    /// <summary>
    /// movingId is non-null only during a plan drag. The other three fields record the start point,
    /// the start X/Y in mm and the pixels-per-mm in effect when the drag began.
    /// </summary>
    private string movingId;
    private Point moveStart;
    private double moveX, moveY, moveScale;
    /// <summary>
    /// Items reference this scene's own objects, so the label edit in single-item mode changes it
    /// directly.
    /// </summary>
    private readonly Scene original;
    private sealed record Item(SceneObject Object, string Title);
    private readonly List<Item> items;
    /// <summary>
    /// Keyed by object id. Each array holds position X,Y,Z, then size W,D,H, then rotation X,Y,Z as
    /// text, so an invalid entry persists until it is parsed.
    /// </summary>
    private readonly Dictionary<string, string[]> edits = [];
    private readonly TextBox[] fields = new TextBox[9];
    private Item current;
    /// <summary>
    /// True while boxes are filled by code, so their TextChanged handlers neither rewrite edits nor
    /// redraw.
    /// </summary>
    private bool loading;
    /// <summary>
    /// planScale is pixels per mm; (planCx, planCy) is the scene point drawn at canvas (355,
    /// 247.5).
    /// </summary>
    private double planScale, planCx, planCy;
    public PlacementReviewWindow(Project project, Scene scene, string onlyId = null, string[] onlyIds = null)
    {
        InitializeComponent();
        original = scene;
        ConnectPlanDragging();
        // With onlyIds, keeps exactly those ids; otherwise all assets when onlyId is null, else
        // just that one.
        items = scene.Objects.Where(o => o.Kind == "asset" && (onlyIds != null ? onlyIds.Contains(o.Id) : onlyId == null || o.Id == onlyId))
            .Select(o => new Item(o, o.Label + " · " + project.Assets.FirstOrDefault(a => a.Id == o.AssetId)?.Name)).ToList();
        // Formatted with at most two decimals in invariant culture, e.g. 1234.567 becomes
        // "1234.57".
        foreach (var d in items) edits[d.Object.Id] = d.Object.Position.Concat(d.Object.Size).Concat(d.Object.Rotation).Select(n => n.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        for (int i = 0; i < 9; i++)
        {
            int index = i;
            // Indexes 0–2 are position, 3–5 size and 6–8 rotation; only the size boxes get the
            // 0.01 minimum.
            var box = new NumericDragBox { Step = i < 6 ? 1 : .5, Minimum = i is >= 3 and < 6 ? 0.01 : -1e9, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(5), FontSize = 12,
                ToolTip = (i < 3 ? "Position" : i < 6 ? "Size" : "Rotation") + " in " + (i < 6 ? "millimetres" : "degrees") + ". Drag up/down to adjust; Shift: fine, Ctrl: fast. Click to type." };
            // index is a per-iteration copy, so each handler writes its own slot of the selected
            // item's array.
            box.TextChanged += (_, _) => { if (current is not null && !loading) { edits[current.Object.Id][index] = box.Text; Draw(); } };
            fields[i] = box;
            (i < 3 ? PositionFields : i < 6 ? SizeFields : RotationFields).Children.Add(box);
        }
        if (onlyId != null && (onlyIds == null || onlyIds.Length == 1))
        {
            Title = "Place 3D model · set actual dimensions"; LaterButton.Content = "Cancel";
            var info = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            info.Children.Add(new TextBlock { Text = "ITEM NAME (for later chat commands)" });
            var name = new TextBox { Text = items[0].Object.Label, MaxLength = 160, Margin = new Thickness(0, 5, 0, 10) };
            // Writes to the object shared with original, so Snapshot's copy carries the new label.
            name.TextChanged += (_, _) => items[0].Object.Label = name.Text.Trim();
            info.Children.Add(name);
            info.Children.Add(new TextBlock { Text = "START IN ROOM" });
            var rooms = new ComboBox { ItemsSource = scene.Rooms, DisplayMemberPath = "Name", Margin = new Thickness(0, 5, 0, 8) };
            // loading is false here, so each box's TextChanged stores the room centre in edits and
            // redraws.
            rooms.SelectionChanged += (_, _) => { if (rooms.SelectedItem is CameraRoom room) { for (int k = 0; k < 3; k++) fields[k].Text = room.Center[k].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); } };
            info.Children.Add(rooms);
            info.Children.Add(new TextBlock { Text = "Set actual width, depth and height below. New placements start at 1000 mm; replacements start at the existing item dimensions. Position Z is the base height. Drag a green model to move X/Y precisely; click empty plan space to relocate it. Imported file should contain only your item; pack its textures before importing.", TextWrapping = TextWrapping.Wrap });
            (ModelList.Parent as StackPanel).Children.Insert(0, info);
        }
        // Selecting index 0 runs ModelChanged, which sets current and fills the boxes.
        ModelList.ItemsSource = items; ModelList.SelectedIndex = 0; Draw();
    }

    /// <summary>
    /// A drag ends on button release, lost capture, window deactivation or Escape; only Escape
    /// restores the start position.
    /// </summary>
    private void ConnectPlanDragging()
    {
        PlanCanvas.MouseMove += (_, e) =>
        {
            if (movingId is null) return;
            // Covers a release that never reached the canvas as a button-up event.
            if (e.LeftButton != MouseButtonState.Pressed) { EndPlanDrag(false); return; }
            MovePlanObject(e.GetPosition(PlanCanvas)); e.Handled = true;
        };
        PlanCanvas.MouseLeftButtonUp += (_, e) => { if (movingId is null) return; EndPlanDrag(false); e.Handled = true; };
        PlanCanvas.LostMouseCapture += (_, _) => { movingId = null; PlanCanvas.Cursor = null; };
        PreviewKeyDown += (_, e) => { if (movingId is not null && e.Key == Key.Escape) { EndPlanDrag(true); e.Handled = true; } };
        Deactivated += (_, _) => EndPlanDrag(false);
    }
    /// <summary>
    /// Marking the event handled keeps it from bubbling to the canvas, where PlaceOnPlan would also
    /// relocate the item. If mouse capture fails, the drag is dropped.
    /// </summary>
    private void StartPlanDrag(string id, MouseButtonEventArgs e)
    {
        var point = e.GetPosition(PlanCanvas);
        BeginPlanMove(id, point);
        if (movingId is not null)
        {
            PlanCanvas.Focusable = true;
            PlanCanvas.Focus();
            if (!PlanCanvas.CaptureMouse()) movingId = null;
            else PlanCanvas.Cursor = Cursors.SizeAll;
        }
        e.Handled = true;
    }
    private void BeginPlanMove(string id, Point point)
    {
        EndPlanDrag(false);
        // Selecting the item runs ModelChanged first, so current matches id before its start
        // numbers are read.
        ModelList.SelectedItem = items.Single(i => i.Object.Id == id);
        // No drag starts if any of the item's nine fields fails to parse.
        if (current is null || planScale <= 0 || !TryNumbers(current, out var start)) return;
        movingId = id; moveStart = point; moveX = start[0]; moveY = start[1]; moveScale = planScale;
    }
    private void MovePlanObject(Point point)
    {
        if (movingId is null || current?.Object.Id != movingId) return;
        // Canvas Y grows downward while plan Y grows upward, hence the subtraction. For example,
        // at 0.5 px/mm, a move 10 px right and 20 px down gives X +20 mm and Y −40 mm.
        SetPlanPosition(moveX + (point.X - moveStart.X) / moveScale, moveY - (point.Y - moveStart.Y) / moveScale);
    }
    private void SetPlanPosition(double x, double y)
    {
        if (current is null) return;
        // The edits are written explicitly below, so the TextChanged handlers are muted to avoid
        // extra redraws.
        loading = true;
        try
        {
            fields[0].Text = x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            fields[1].Text = y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            edits[current.Object.Id][0] = fields[0].Text; edits[current.Object.Id][1] = fields[1].Text;
        }
        finally { loading = false; }
        Draw();
    }
    private void EndPlanDrag(bool cancel)
    {
        if (cancel && movingId is not null && current?.Object.Id == movingId) SetPlanPosition(moveX, moveY);
        movingId = null; PlanCanvas.Cursor = null;
        // Releasing capture raises LostMouseCapture, which clears movingId and the cursor again.
        if (PlanCanvas.IsMouseCaptured) PlanCanvas.ReleaseMouseCapture();
    }

    /// <summary>
    /// All nine values must be finite floats in invariant culture; "1,5" fails because
    /// NumberStyles.Float allows no thousands separator.
    /// </summary>
    private bool TryNumbers(Item item, out double[] values)
    {
        values = new double[9];
        var strings = edits[item.Object.Id];
        for (int i = 0; i < 9; i++)
            if (!double.TryParse(strings[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out values[i]) || !double.IsFinite(values[i])) return false;
        return true;
    }
    private void ModelChanged(object sender, SelectionChangedEventArgs e)
    {
        current = ModelList.SelectedItem as Item;
        if (current is null) return;
        loading = true;
        for (int i = 0; i < 9; i++) fields[i].Text = edits[current.Object.Id][i];
        loading = false;
        Draw();
    }
    internal Scene Snapshot()
    {
        // The JSON round trip yields a separate Scene, so original stays untouched. The first item
        // that fails to parse throws and aborts the whole snapshot.
        var copy = JsonSerializer.Deserialize<Scene>(Json.Encode(original), Json.Options)!;
        foreach (var item in items)
        {
            if (!TryNumbers(item, out var v)) throw new System.ArgumentException("Enter valid numbers for " + item.Title + ". Use a decimal point for fractions.");
            var o = copy.Objects.Single(x => x.Id == item.Object.Id);
            o.Position = v[..3]; o.Size = v[3..6]; o.Rotation = v[6..9];
        }
        copy.Validate();
        return copy;
    }
    private void Confirm(object sender, RoutedEventArgs e)
    {
        // Confirm and Later differ only in DialogResult; both return the edited scene.
        try { ResultScene = Snapshot(); DialogResult = true; }
        catch(System.Exception ex) { ReviewStatus.Text = ex.Message; ReviewStatus.Foreground = Brushes.Firebrick; }
    }
    private void Later(object sender, RoutedEventArgs e)
    {
        try { ResultScene = Snapshot(); DialogResult = false; }
        catch(System.Exception ex) { ReviewStatus.Text = ex.Message; ReviewStatus.Foreground = Brushes.Firebrick; }
    }

    /// <summary>
    /// Centres the selected asset on the clicked point, using the inverse of Draw's mapping. A
    /// click on its own rectangle, matched by tooltip label, is ignored. For example, with
    /// planScale 0.5 and planCx 2000, a click at X 375 gives 2000 + 20 / 0.5 = 2040. The box text
    /// changes then update edits and redraw.
    /// </summary>
    private void PlaceOnPlan(object sender, MouseButtonEventArgs e)
    {
        if (current is null || planScale <= 0) return;
        if (e.OriginalSource is Rectangle r && r.ToolTip as string == current.Object.Label) return;
        var p = e.GetPosition(PlanCanvas);
        fields[0].Text = (planCx + (p.X - 355) / planScale).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        fields[1].Text = (planCy - (p.Y - 247.5) / planScale).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
    private void Draw()
    {
        if (PlanCanvas is null) return;
        PlanCanvas.Children.Clear();
        var real = original.Objects;
        // The bounds come from the original positions and sizes, so the frame stays fixed while
        // values are edited.
        double minX = real.Min(o => o.Position[0] - o.Size[0] / 2), maxX = real.Max(o => o.Position[0] + o.Size[0] / 2);
        double minY = real.Min(o => o.Position[1] - o.Size[1] / 2), maxY = real.Max(o => o.Position[1] + o.Size[1] / 2);
        void Label(string value, double x, double y, Brush color)
        {
            var l = new TextBlock { IsHitTestVisible = false, Text = value, Foreground = color, FontSize = 11, FontWeight = FontWeights.SemiBold };
            Canvas.SetLeft(l, x); Canvas.SetTop(l, y); PlanCanvas.Children.Add(l);
        }
        // Fits the scene into 650×435 px; Max(1, …) avoids division by zero. A 6500 × 3000 mm
        // scene gives min(0.1, 0.145) = 0.1 px/mm.
        double scale = System.Math.Min(650 / System.Math.Max(1, maxX - minX), 435 / System.Math.Max(1, maxY - minY));
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        Label("TOP VIEW · mm", 12, 10, Brushes.SlateGray);
        // Removing the handler before adding it keeps exactly one subscription across repeated
        // draws.
        PlanCanvas.MouseLeftButtonDown -= PlaceOnPlan; planScale = scale; planCx = cx; planCy = cy; PlanCanvas.MouseLeftButtonDown += PlaceOnPlan;
        // Draw all other objects first and the assets above them.
        foreach (var obj in real.Where(o => o.Kind != "asset").Concat(real.Where(o => o.Kind == "asset")))
        {
            var p = obj.Position; var s = obj.Size; var rotation = obj.Rotation[2];
            // Reviewed assets are drawn from their edited values when all nine parse, and only Z
            // rotation (index 8) is used; otherwise the original values are drawn.
            if (obj.Kind == "asset" && edits.TryGetValue(obj.Id, out var edited)
                && TryNumbers(items.Single(i => i.Object.Id == obj.Id), out var preview)) { p = preview[..3]; s = preview[3..6]; rotation = preview[8]; }
            // At least 2 px, so very small objects remain visible and clickable.
            double w = System.Math.Max(2, s[0] * scale), d = System.Math.Max(2, s[1] * scale);
            double x = 355 + (p[0] - cx) * scale, y = 247.5 - (p[1] - cy) * scale;
            bool isAsset = obj.Kind == "asset", active = isAsset && current?.Object.Id == obj.Id;
            var rect = new Rectangle { Width = w, Height = d, RadiusX = isAsset ? 4 : 0, RadiusY = isAsset ? 4 : 0, Fill = isAsset ? new SolidColorBrush(active ? Color.FromArgb(210, 37, 111, 88) : Color.FromArgb(145, 67, 137, 104)) : new SolidColorBrush(Color.FromArgb(34, (byte)obj.Color[0], (byte)obj.Color[1], (byte)obj.Color[2])),
                Stroke = isAsset ? Brushes.DarkSlateGray : Brushes.LightGray, StrokeThickness = isAsset ? 2 : .5, RenderTransformOrigin = new Point(.5, .5), RenderTransform = new RotateTransform(-rotation), ToolTip = obj.Label };
            Canvas.SetLeft(rect, x - w / 2); Canvas.SetTop(rect, y - d / 2); PlanCanvas.Children.Add(rect);
            // Only reviewed assets can be dragged and get labels; the label stays at least 12 px
            // below the top.
            if (isAsset && edits.ContainsKey(obj.Id))
            {
                var id = obj.Id;
                rect.Cursor = Cursors.SizeAll;
                rect.MouseLeftButtonDown += (_, e) => StartPlanDrag(id, e);
                Label(obj.Label, x - w / 2, System.Math.Max(12, y - d / 2 - 18), Brushes.DarkSlateGray);
            }
        }
        // Reset on every draw, so an error from Confirm or Later lasts until the next redraw.
        ReviewStatus.Text = "Drag a green model to move it. Esc cancels the drag. Top view is schematic."; ReviewStatus.Foreground = Brushes.SlateGray;
    }

    public void ConfigureMoveOnly(string selectedId)
    {
        Title = "Move models in plan"; LaterButton.Content = "Cancel";
        // Leaves only the X and Y boxes editable.
        for (int i = 2; i < 9; i++) fields[i].IsEnabled = false;
        // An unknown id falls back to the first item.
        if (selectedId != null) ModelList.SelectedItem = items.FirstOrDefault(i => i.Object.Id == selectedId) ?? items.FirstOrDefault();
    }
}
