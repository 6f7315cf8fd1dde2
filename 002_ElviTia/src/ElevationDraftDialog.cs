/*
 * Builds a modal review window that compares an imported elevation file with the parts a draft
 * scene would add, before anything is applied. Added parts are the draft objects whose Id is
 * absent from the before scene, and all three views place them through r.FaceCorners. A front view
 * drawn next to the source, a 3D orbit view of box bounds and a dimension table show these parts,
 * and a fourth tab lists the draft's notes. The caller reads DialogResult, which is true only
 * after Apply runs Validate and false from the close button.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace ElviTia;

/// <summary>An owner-controlled review before the dimensioned draft touches the model.</summary>
public sealed class ElevationDraftDialog : Window
{
    public ElevationDraftDialog(Project project, ElevationImportRequest r, Scene before, Scene draft, string source)
    {
        Title = "Review elevation draft — " + r.Face.Name;
        Width = 1150; Height = 790; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var confirmed = new CheckBox { Content = "Dimensions and placement checked", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) };
        var discard = new Button { Content = "Keep draft / close", Margin = new Thickness(5) };
        // Setting DialogResult closes the dialog, so the caller sees false and the model is left
        // as it was.
        discard.Click += (_, _) => { DialogResult = false; };
        actions.Children.Add(confirmed); actions.Children.Add(discard);
        var apply = new Button { Content = "Apply to selected wall", IsEnabled = false, Margin = new Thickness(5) };
        // Apply can only be clicked while the check box is ticked, so the owner has to confirm
        // before applying.
        confirmed.Checked += (_, _) => apply.IsEnabled = true;
        confirmed.Unchecked += (_, _) => apply.IsEnabled = false;
        actions.Children.Add(apply);
        // DialogResult becomes true only after Validate returns, so the window stays open until
        // Validate has run on both scenes.
        apply.Click += (_, _) => { r.Validate(before, draft); DialogResult = true; };
        var intro = new TextBlock { Text = "Compare the imported elevation with the generated front view and dimensions. 3D view shows object bounds, not a photorealistic render. Existing objects stay unchanged. Apply creates an undoable model revision.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) };
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);

        var tabs = new TabControl();
        root.Children.Add(tabs);
        // Matching is by Id alone, so a draft object that reuses an existing Id is left out of
        // every view. With no new parts, the views are empty and the header says 0.
        var added = draft.Objects.Where(o => before.Objects.All(b => b.Id != o.Id)).ToList();
        var units = ProjectUnits.ForProject(project);
        var a = r.Face.Area;
        // Fits the face into a 540 by 450 area of the 600 by 520 canvas. For example, a 6000 mm
        // wide and 3000 mm tall face gives min(0.09, 0.15) = 0.09.
        double scale = Math.Min(540 / a.WidthMm, 450 / (a.TopMm - a.BottomMm));
        var source_grid = new Grid();
        source_grid.ColumnDefinitions.Add(new ColumnDefinition());
        source_grid.ColumnDefinitions.Add(new ColumnDefinition());
        var source_pane = new DockPanel { Margin = new Thickness(8) };
        source_grid.Children.Add(source_pane);
        var open_source = new Button { Content = "Open original elevation · " + System.IO.Path.GetFileName(source) };
        DockPanel.SetDock(open_source, Dock.Top);
        source_pane.Children.Add(open_source);
        // Shell execute opens the file in the default application for its type, and any failure is
        // shown in a message box.
        open_source.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(source) { UseShellExecute = true }); } catch (Exception ex) { ThemedMessageBox.Show(this, ex.Message, "Open reference", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None); } };
        try
        {
            string ext = System.IO.Path.GetExtension(source).ToLowerInvariant();
            if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
            {
                // OnLoad caching decodes the whole image at EndInit. A file that fails to load
                // falls through to the catch below, which shows a text hint instead.
                var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new System.Uri(source); image.EndInit();
                source_pane.Children.Add(new Image { Source = image, Stretch = Stretch.Uniform });
            }
            else
                source_pane.Children.Add(new TextBlock { Text = "Open the original PDF/DWG/image to check the selected page and its dimensions.\n\n" + r.Notes, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14) });
        }
        catch (Exception) { source_pane.Children.Add(new TextBlock { Text = "Use Open original elevation to inspect this file." }); }
        var canvas = new Canvas { Width = 600, Height = 520, Background = Brushes.White };
        var canvas_view = new Viewbox { Child = canvas, Margin = new Thickness(8) };
        Grid.SetColumn(canvas_view, 1);
        source_grid.Children.Add(canvas_view);
        // Draws a rectangle given in face millimetres. Canvas y grows downward, so the top is 480
        // minus the scaled top edge. With z 0, h 3000 and scale 0.09, the top is 210 and the
        // height 270. Width and height never drop below 1 so thin parts stay visible.
        void R(double x, double z, double w, double h, Brush color, double weight, string title)
        {
            var shape = new Rectangle { Width = Math.Max(1, w * scale), Height = Math.Max(1, h * scale), Stroke = color, StrokeThickness = weight, ToolTip = title };
            Canvas.SetLeft(shape, 30 + x * scale); Canvas.SetTop(shape, 480 - (z + h) * scale); canvas.Children.Add(shape);
        }
        // The wall outline starts at the face origin, so its height is measured from BottomMm.
        R(0, 0, a.WidthMm, a.TopMm - a.BottomMm, Brushes.Gray, 1, "Selected wall");
        // The confirmed extent is drawn in the same face coordinates, so any difference from the
        // wall outline is visible.
        R(r.Left, r.Bottom, r.Width, r.Height, Brushes.SeaGreen, 2, "Confirmed elevation extent");
        foreach (var o in added)
        {
            // Maps corners into wall-face coordinates: x runs leftward from the face end, y is
            // distance out from the wall surface, z is height above the face bottom. With n =
            // (0,1), EndMm 5000, SurfaceMm 200 and a corner at (1200, 350, z), the result is x
            // 3800, y 150. The 3D view, the table and ElevationImportRequest.Validate use the same
            // FaceCorners.
            var pts = r.FaceCorners(o);
            // Each part is drawn as the 2D bounding box of its corners, and its label appears as
            // the tooltip.
            R(pts.Min(p => p.X), pts.Min(p => p.Z), pts.Max(p => p.X) - pts.Min(p => p.X), pts.Max(p => p.Z) - pts.Min(p => p.Z), Brushes.DarkSlateGray, 1, o.Label);
        }
        tabs.Items.Add(new TabItem { Header = "Reference + front elevation", Content = source_grid });

        var viewport = new Viewport3D();
        var group = new Model3DGroup();
        group.Children.Add(new AmbientLight(Colors.White));
        // Six box sides with two triangles each, 36 indices over corners 0 to 7. This means
        // FaceCorners has to return at least eight positions.
        int[] faces = { 0,1,3,0,3,2, 4,6,7,4,7,5, 0,4,5,0,5,1, 2,3,7,2,7,6, 0,2,6,0,6,4, 1,5,7,1,7,3 };
        foreach (var o in added)
        {
            var mesh = new MeshGeometry3D { Positions = new Point3DCollection(r.FaceCorners(o)), TriangleIndices = new Int32Collection(faces) };
            var m = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb((byte)o.Color[0], (byte)o.Color[1], (byte)o.Color[2])));
            // The back material matches the front, so every side is lit whichever way its
            // triangles wind.
            group.Children.Add(new GeometryModel3D(mesh, m) { BackMaterial = m });
        }
        viewport.Children.Add(new ModelVisual3D { Content = group });
        // The camera aims at the middle of the confirmed extent, halfway out along the depth axis.
        var center = new Point3D(r.Left + r.Width / 2, r.Depth / 2, r.Bottom + r.Height / 2);
        var extent = Math.Max(r.Width, Math.Max(r.Height, r.Depth));
        var camera = new PerspectiveCamera { UpDirection = new Vector3D(0, 0, 1), FieldOfView = 45 };
        viewport.Camera = camera;
        // For an extent of 3000, the camera starts 8100 away and 3240 above the centre.
        double angle = -65, distance = extent * 2.7;
        void UpdateCamera()
        {
            double rad = angle * Math.PI / 180;
            // The camera orbits on a circle around the vertical z axis and always looks back at
            // the centre.
            camera.Position = center + new Vector3D(Math.Cos(rad) * distance, Math.Sin(rad) * distance, distance * .4);
            camera.LookDirection = center - camera.Position;
        }
        UpdateCamera();
        Point? drag = null;
        viewport.MouseLeftButtonDown += (_, e) => { drag = e.GetPosition(viewport); viewport.CaptureMouse(); };
        viewport.MouseLeftButtonUp += (_, _) => { drag = null; viewport.ReleaseMouseCapture(); };
        // Only horizontal drag counts, at half a degree per pixel, and drag is reset each move so
        // the steps add up.
        viewport.MouseMove += (_, e) => { if (drag is not Point p) return; var now = e.GetPosition(viewport); angle += (now.X - p.X) * .5; drag = now; UpdateCamera(); };
        // Each wheel notch zooms by 10 percent, and the distance is kept between 0.4 and 8 times
        // the largest extent.
        viewport.MouseWheel += (_, e) => { distance = Math.Clamp(distance * (e.Delta > 0 ? .9 : 1.1), extent * .4, extent * 8); UpdateCamera(); };
        tabs.Items.Add(new TabItem { Header = "3D bounds · drag to orbit / wheel to zoom", Content = viewport });

        // Columns are generated from the anonymous type's property names. Values are bounds of the
        // face-space corners, formatted in the project's units.
        var grid = new DataGrid { ItemsSource = added.Select(o =>
        {
            var pts = r.FaceCorners(o);
            string F(double v) => DrawingSizeText.Format(v, units, 16);
            // Depth is the part's span along y, while Projection is its farthest reach out from
            // the wall surface.
            return new { Part = o.Label, X = F(pts.Min(p => p.X)), Z = F(pts.Min(p => p.Z)), Width = F(pts.Max(p => p.X) - pts.Min(p => p.X)), Height = F(pts.Max(p => p.Z) - pts.Min(p => p.Z)), Depth = F(pts.Max(p => p.Y) - pts.Min(p => p.Y)), Projection = F(pts.Max(p => p.Y)) };
        }).ToArray(), IsReadOnly = true, AutoGenerateColumns = true, CanUserAddRows = false };
        tabs.Items.Add(new TabItem { Header = "Dimensions · " + added.Count + " new parts", Content = grid });
        // Shows the draft summary, then each assumption on its own line, then the instructions the
        // owner confirmed.
        tabs.Items.Add(new TabItem { Header = "Assumptions / notes", Content = new ScrollViewer { Content = new TextBlock { Text = draft.Summary + "\n\n" + string.Join("\n", draft.Assumptions) + "\n\nConfirmed instructions: " + r.Notes, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16) } } });
    }
}
