/*
 * Shows a wall face as a 2D elevation where the user drags a rectangle to mark an area for
 * storage, then adjusts its size and options before confirming. Nearby scene objects are projected
 * onto the face as grey boxes, and their edges plus the wall edges become snap targets. Mouse
 * handlers and side-panel fields both edit one shared MarkedStorageRequest kept in millimetres,
 * and the fields show values divided by the unit factor. Changes pass through
 * MarkedStorage.FitBelowCeiling, and Update and Create also run MarkedStorage.Check. Create stores
 * the request and closes with a true result.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
namespace ElviTia
{
    public sealed class MarkedStorageWindow : Window
    {
        /// <summary>
        /// Set only by a successful Create, so it stays null when the dialog is cancelled.
        /// </summary>
        public MarkedStorageRequest? Request { get; private set; }
        public MarkedStorageWindow(Scene scene, WallFace face, string units)
        {
            Title = "Mark area · add storage"; Width = 1100; Height = 750; MaxHeight = SystemParameters.WorkArea.Height - 40; MaxWidth = SystemParameters.WorkArea.Width - 40; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var Area = face.Area ?? throw new IOException("Choose a wall face.");
            // Millimetres per display unit: field values are multiplied by it when parsed and
            // divided by it when shown.
            var factor = OutputUnits.For(units).MillimetersPerUnit;
            var root = new DockPanel { Margin = new Thickness(14) };
            Content = root;
            var hint = new TextBlock { Text = "Draw a rectangle on this wall elevation. Edges snap to nearby objects and ceiling. Storage touching the ceiling fits to its underside. Adjust exact dimensions below before creating.",  TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(hint, Dock.Top); root.Children.Add(hint);
            var panel = new StackPanel { Width = 275, Margin = new Thickness(14, 0, 0, 0) };
            var scrollPanel = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            DockPanel.SetDock(scrollPanel, Dock.Right); root.Children.Add(scrollPanel);
            var canvas = new Canvas { Background = new SolidColorBrush(Color.FromRgb(245, 242, 234)), ClipToBounds = true };
            root.Children.Add(canvas);
            // Starts at the face's start and bottom with no size; nothing is drawn until a drag
            // sets marked.
            var MarkedRect = new MarkedStorageRequest { FaceId = face.Id, Left = Area.StartMm, Bottom = Area.BottomMm };
            // Keeps objects not on this face whose bounds overlap the face horizontally and whose
            // [4]..[5] range reaches within 2 mm of the surface, starting at most 1000 mm out from
            // it.
            var projected = scene.Objects.Where(o => !face.ObjectIds.Contains(o.Id)).Select(o => (o, bounds: MarkedStorage.Bounds(o, face))).Where(x => x.bounds[5] >= Area.SurfaceMm - 2 && x.bounds[4] <= Area.SurfaceMm + 1000 && x.bounds[1] >= Area.StartMm && x.bounds[0] <= Area.EndMm).ToArray();
            // Snap targets are clipped to the face, so an object overhanging an edge adds only the
            // edges that lie inside it.
            var SnapXs = projected.SelectMany(x => new[] { x.bounds[0], x.bounds[1] }).Concat(new[] { Area.StartMm, Area.EndMm }).Where(v => v >=Area.StartMm && v <= Area.EndMm).ToArray();
            var SnapZs = projected.SelectMany(x => new[] { x.bounds[2], x.bounds[3] }).Concat(new[] { Area.BottomMm, Area.TopMm }).Where(v => v >= Area.BottomMm && v <= Area.TopMm).ToArray();
            double scale = 1, OriginX = 0, OriginY = 0;
            Point anchor = default; bool drawing = false, marked = false;
            var rows = new Dictionary<string, TextBox>();
            TextBox AddField(string label, double value) { panel.Children.Add(new TextBlock { Text = $"{label} ({units})", Margin = new Thickness(0, 7, 0, 3) }); var box = new TextBox { Text = value.ToString("0.00", CultureInfo.InvariantCulture) }; panel.Children.Add(box); rows[label] = box; return box; }
            var left = AddField("From left wall edge", 0); var bottom = AddField("Bottom height", 0); var width = AddField("Width", 0); var height = AddField("Height", 0);
            // Field texts as of the last sync; ApplyFieldsToRequest parses only fields whose text
            // differs, so untouched fields keep full-precision values instead of their two-decimal
            // rounding.
            var savedLeft = ""; var savedBottom = ""; var savedWidth = ""; var savedHeight = "";
            // Defaults to 350 mm converted to display units.
            var depth = AddField("Depth", 350 / factor);
            var design = new ComboBox { ItemsSource = MarkedStorage.Designs, SelectedIndex = 0, Margin = new Thickness(0, 12, 0, 8) }; panel.Children.Add(design);
            // Index 1 preselects 2 sections; the shelves list below preselects 3.
            panel.Children.Add(new TextBlock { Text = "Vertical sections" }); var columns = new ComboBox { ItemsSource = Enumerable.Range(1, 8), SelectedIndex = 1 }; panel.Children.Add(columns);
            panel.Children.Add(new TextBlock { Text = "Shelves per section", Margin = new Thickness(0, 7, 0, 3) }); var shelves = new ComboBox { ItemsSource = Enumerable.Range(0, 13), SelectedIndex = 3 }; panel.Children.Add(shelves);
            var notes = new TextBox { Height = 100, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 4000, Visibility = Visibility.Collapsed }; panel.Children.Add(notes);
            var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed, Margin = new Thickness(0, 10, 0, 8) }; panel.Children.Add(error);
            var update = new Button { Content = "Update rectangle", Margin = new Thickness(0, 5, 0, 5) }; panel.Children.Add(update);
            var create = new Button { Content = "Create", IsEnabled = false, Padding = new Thickness(8) }; panel.Children.Add(create); panel.Children.Add(new Button { Content = "Cancel", IsCancel = true });
            // The horizontal axis is mirrored: EndMm maps to the canvas's left edge and StartMm to
            // its right. Height grows upward, so TopMm maps to the top.
            Point ToCanvasPoint(double u, double z) { return new Point(OriginX + (Area.EndMm - u) * scale, OriginY + (Area.TopMm - z) * scale); }
            // Inverse of ToCanvasPoint, clamped to the face. The 8 / scale tolerance is 8 screen
            // pixels expressed in millimetres.
            Point ToWallPoint(Point p) { return new Point(MarkedStorage.Snap(Math.Clamp(Area.EndMm - (p.X - OriginX) / scale, Area.StartMm, Area.EndMm), SnapXs, 8 / scale), MarkedStorage.Snap(Math.Clamp(Area.TopMm - (p.Y - OriginY) / scale, Area.BottomMm, Area.TopMm), SnapZs, 8 / scale)); }
            // Because of the mirrored axis, the rectangle's top-left on canvas is the wall point
            // (u + w, z + h).
            void DrawRect(double u, double z, double w, double h, Brush stroke, Brush fill, double line = 1) { var p = ToCanvasPoint(u + w, z + h); var shape = new Rectangle { Width = Math.Max(0, w * scale), Height = Math.Max(0, h * scale), Stroke = stroke, Fill = fill, StrokeThickness = line }; Canvas.SetLeft(shape, p.X); Canvas.SetTop(shape, p.Y); canvas.Children.Add(shape); }
            // Fits the face with 16 px of margin on each side and centres it. For example, a
            // 1032×532 canvas and a 5000×2500 mm face give min(1000/5000, 500/2500) = 0.2 px/mm.
            void Redraw() { canvas.Children.Clear(); scale = Math.Max(.001, Math.Min(Math.Max(1, canvas.ActualWidth - 32) / Area.WidthMm, Math.Max(1, canvas.ActualHeight - 32) / (Area.TopMm - Area.BottomMm))); OriginX = (canvas.ActualWidth - Area.WidthMm * scale) / 2; OriginY = (canvas.ActualHeight - (Area.TopMm - Area.BottomMm) * scale) / 2; DrawRect(Area.StartMm, Area.BottomMm, Area.WidthMm, Area.TopMm - Area.BottomMm, Brushes.Gray, Brushes.Transparent); foreach (var entry in projected) { var b = entry.bounds; DrawRect(b[0], b[2], b[1] - b[0], b[3] - b[2], Brushes.DarkGray, new SolidColorBrush(Color.FromArgb(45, 100,100,100))); } if (marked)
                {
                    DrawRect(MarkedRect.Left, MarkedRect.Bottom, MarkedRect.Width, MarkedRect.Height, Brushes.Teal, new SolidColorBrush(Color.FromArgb(65, 0,170,155)), 2); var p = ToCanvasPoint(MarkedRect.Left + MarkedRect.Width, MarkedRect.Bottom + MarkedRect.Height);
                    var size = new TextBlock { Text = $"{MarkedRect.Width / factor:0.00} × {MarkedRect.Height / factor:0.00} {units}", Foreground = Brushes.Teal, Background = Brushes.White }; Canvas.SetLeft(size, p.X + 4); Canvas.SetTop(size, p.Y + 4); canvas.Children.Add(size); 
                }
            }
            // "From left wall edge" is measured from EndMm to the rectangle's far edge. For
            // example, EndMm 3000, Left 1000 and Width 500 show 1500 mm.
            void UpdateFields() { left.Text = ((Area.EndMm - MarkedRect.Left - MarkedRect.Width)/factor).ToString("0.00", CultureInfo.InvariantCulture); bottom.Text = (MarkedRect.Bottom/factor).ToString("0.00",CultureInfo.InvariantCulture); width.Text=(MarkedRect.Width/factor).ToString("0.00",CultureInfo.InvariantCulture); height.Text=(MarkedRect.Height/factor).ToString("0.00",CultureInfo.InvariantCulture); }
            void SaveFieldTexts() { savedLeft = left.Text; savedBottom = bottom.Text; savedWidth = width.Text; savedHeight = height.Text; }
            // AllowDecimalPoint accepts no sign or group separators, so input such as "-5" or
            // "1,000" is rejected. Zero still passes.
            double ParseDimension(TextBox textBox) { if (!double.TryParse(textBox.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value)) throw new IOException("Enter positive dimensions."); return value * factor; }
            // The far-edge distance is fixed before Width is applied, so a width change keeps the
            // edge shown as "from left" in place and moves Left. For example, endpoint 1500, EndMm
            // 3000 and a new width of 600 give Left 900. Depth is always reparsed. The fitted
            // result is written back to the fields and re-saved.
            void ApplyFieldsToRequest() { if (!marked) throw new IOException("Draw a rectangle first."); var endpoint = left.Text !=savedLeft ? ParseDimension(left):Area.EndMm - MarkedRect.Left - MarkedRect.Width; if (bottom.Text != savedBottom) MarkedRect.Bottom = ParseDimension(bottom); if (width.Text != savedWidth) MarkedRect.Width = ParseDimension(width); if (height.Text != savedHeight) MarkedRect.Height = ParseDimension(height); MarkedRect.Left = Area.EndMm - endpoint - MarkedRect.Width;MarkedRect.Depth= ParseDimension(depth); MarkedRect.Columns=(int)columns.SelectedItem;MarkedRect.Shelves=(int)shelves.SelectedItem;MarkedRect.Design=(string)design.SelectedItem;MarkedRect.Notes=notes.Text.Trim(); MarkedStorage.FitBelowCeiling(scene, MarkedRect);UpdateFields(); SaveFieldTexts(); }
            canvas.SizeChanged += (_, _) => Redraw();
            canvas.MouseLeftButtonDown += (_, e) => { anchor = ToWallPoint(e.GetPosition(canvas)); drawing = true; canvas.CaptureMouse(); e.Handled = true; };
            // Min and absolute difference normalise the rectangle, so dragging in any direction
            // works. The fields are re-saved on each move so later edits are compared against
            // drawn values.
            canvas.MouseMove += (_, e) => { if (!drawing) return; var point = ToWallPoint(e.GetPosition(canvas)); MarkedRect.Left = Math.Min(anchor.X, point.X); MarkedRect.Bottom = Math.Min(anchor.Y, point.Y); MarkedRect.Width = Math.Abs(point.X - anchor.X); MarkedRect.Height = Math.Abs(point.Y - anchor.Y); marked = true; UpdateFields(); SaveFieldTexts(); Redraw(); };
            // Both sides must be at least 150 mm.
            void UpdateCreate() => create.IsEnabled = marked && MarkedRect.Width >= 150 && MarkedRect.Height >= 150;
            // Fitting to the ceiling happens only when the drag ends, not during the move.
            canvas.MouseLeftButtonUp += (_, e) => { drawing = false; canvas.ReleaseMouseCapture(); if (marked) { MarkedStorage.FitBelowCeiling(scene, MarkedRect); UpdateFields(); SaveFieldTexts(); Redraw();} UpdateCreate(); e.Handled = true; };
            // The last design is the AI option: it shows the notes box and disables section and
            // shelf choices, whose values are still copied into the request.
            design.SelectionChanged += (_, _) => { var ai = design.SelectedIndex == MarkedStorage.Designs.Length - 1; notes.Visibility = ai ? Visibility.Visible : Visibility.Collapsed; columns.IsEnabled = shelves.IsEnabled = !ai; create.Content = ai ? "Create with AI" : "Create"; };
            // Any exception message, including parse and check failures, is passed through
            // ProjectUnitText.Convert with the unit name before it is shown.
            update.Click += (_, _) => { try { ApplyFieldsToRequest(); MarkedStorage.Check(scene, MarkedRect); UpdateCreate(); Redraw(); error.Text = ""; } catch (Exception exception) { error.Text = ProjectUnitText.Convert(exception.Message, units); } };
            // Check runs before the notes test, so the AI option needs both a valid area and a
            // description.
            create.Click += (_, _) => { try { ApplyFieldsToRequest(); MarkedStorage.Check(scene, MarkedRect); if (MarkedRect.Design == MarkedStorage.Designs[^1] && MarkedRect.Notes.Length == 0) throw new IOException("Describe what to build inside the marked area."); Request = MarkedRect; DialogResult = true; } catch (Exception exception) { error.Text = ProjectUnitText.Convert(exception.Message, units); } };
        }

    }
}
