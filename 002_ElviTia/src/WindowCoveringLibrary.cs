/*
 * Builds a blind or curtain rig as box objects added to a copy of the scene, in front of one
 * selected vertical window on the side given by a unit normal. Create validates the request,
 * measures the window along a horizontal axis perpendicular to that normal, and pushes the
 * mounting plane out past any overlapping wall. It then adds a headrail, brackets and
 * model-specific fabric parts through two local helpers, and hands pelmet requests to WindowPelmet
 * instead. The dialog rebuilds the same rig on every selection change and draws it flat, so any
 * error from Create disables adding.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ElviTia;

/// <summary>Places one self-contained blind or curtain rig on the normal viewed side.</summary>
public static class WindowCoveringLibrary
{
    /// <summary>
    /// Display names double as style keys, because Create compares these exact strings to choose
    /// its branch.
    /// </summary>
    public static readonly string[] Blinds =
        ["Roller blind", "Venetian blind", "Roman blind"];
    public static readonly string[] Curtains =
        ["Pleated curtains", "Curtains with centre sheer", "Sheer curtains"];

    /// <summary>
    /// Returns a new scene with the rig added to a copy, so the source keeps its objects. Each
    /// rejected request throws IOException, whose message the dialog shows as text.
    /// </summary>
    public static Scene Create(Scene source, WindowCoveringRequest r)
    {
        if (r.Pelmet is not null)
            return WindowPelmet.Create(source, r);
        // Sheer-only rigs have no half layout, so half coverage is refused; the dialog forces full
        // coverage for this style.
        if (r.Style == "Sheer curtains" && r.Half)
            throw new IOException("Sheer-only curtains use full-window coverage.");
        if (!(Blinds.Concat(Curtains).Contains(r.Style)))
            throw new IOException("Choose a built-in blind or curtain model.");
        // The ids must be exactly the set WindowOptions.Targets reports for the first id, in any
        // order; a partial or extra selection fails.
        if (r.WindowIds.Length == 0 ||
            !WindowOptions.Targets(source, r.WindowIds[0]).ToHashSet().SetEquals(r.WindowIds))
            throw new IOException("Select one complete window assembly.");
        // The normal must be a horizontal 2D direction of length 1 within 0.001, because the
        // projections below use it as an unscaled axis.
        if (r.Normal.Length != 2 || r.Normal.Any(v => !double.IsFinite(v)) ||
            Math.Abs(r.Normal.Sum(v => v * v) - 1) > .001)
            throw new IOException("Invalid window side.");
        if (r.Color.Length != 3 || r.Color.Any(v => !double.IsFinite(v) || v < 0 || v > 255))
            throw new IOException("Invalid fabric colour.");
        // An existing object whose assembly id equals this request's id means the rig is already
        // placed, so it can't be added twice.
        if (source.Objects.Any(o => o.AssemblyId == r.Id))
            throw new IOException("This covering has already been placed.");

        var windows = source.Objects.Where(o => r.WindowIds.Contains(o.Id)).ToArray();
        if (windows.Any(o => Math.Abs(o.Rotation[0]) > .001 || Math.Abs(o.Rotation[1]) > .001))
            throw new IOException("This library supports vertical windows. Use a custom design for tilted windows.");
        var g = windows.SelectMany(WallFaceSections.Corners).ToArray();
        double[] n = r.Normal;
        // u is the normal turned a quarter turn clockwise in plan, the horizontal direction along
        // the window face. For n = (0, 1), u = (1, 0).
        double ux = n[1], uy = -n[0];
        // Centre and width are taken over every corner of every selected object, so a multi-part
        // assembly is measured as one span.
        double centreU = (g.Min(p => p.X * ux + p.Y * uy) + g.Max(p => p.X * ux + p.Y * uy)) / 2;
        double widthU = g.Max(p => p.X * ux + p.Y * uy) - g.Min(p => p.X * ux + p.Y * uy);
        double low = g.Min(p => p.Z), high = g.Max(p => p.Z), H = high - low;
        // surface is the furthest window point along the normal; all parts are offset outward from
        // it.
        double surface = g.Max(p => p.X * n[0] + p.Y * n[1]);
        if (widthU < 100 || H < 100)
            throw new IOException("The selected window is too small for this model.");

        // Prefer the main opening sheet over a thin same-plane trim strip.
        SceneObject primary = windows.OrderByDescending(o => o.Size[0] * o.Size[1]).First();
        // Adding 90 degrees when Size[1] is larger points the yaw along the longer plan side. The
        // test below requires that direction to be perpendicular to n within about 0.01.
        double primaryYaw = (primary.Rotation[2] + (primary.Size[1] > primary.Size[0] ? 90 : 0)) * Math.PI / 180;
        if (Math.Abs(Math.Cos(primaryYaw) * n[0] + Math.Sin(primaryYaw) * n[1]) > .01)
            throw new IOException("The selected window orientation changed. Select it again.");

        // Mount in front of the face of any overlapping wall on the same side.
        foreach (var w in source.Objects.Where(WallFaceSections.BoundaryWall))
        {
            double yaw = (w.Rotation[2] + (w.Size[1] > w.Size[0] ? 90 : 0)) * Math.PI / 180;
            // Only walls whose long side runs parallel to the window face are considered.
            if (Math.Abs(Math.Cos(yaw) * n[0] + Math.Sin(yaw) * n[1]) > .01) continue;
            var c = WallFaceSections.Corners(w);
            double u = (c.Min(p => p.X * n[0] + p.Y * n[1]) + c.Max(p => p.X * n[0] + p.Y * n[1])) / 2;
            // The wall's centre along n must be within 300 of the window's centre along n, which
            // excludes walls in other planes.
            if (Math.Abs(u - (g.Min(p => p.X * n[0] + p.Y * n[1]) + g.Max(p => p.X * n[0] + p.Y * n[1])) / 2) >= 300) continue;
            double minU = c.Min(p => p.X * ux + p.Y * uy), maxU = c.Max(p => p.X * ux + p.Y * uy);
            // Overlap is tested along u and z with 10 units of slack; walls clear of the window
            // are skipped.
            if (minU > g.Max(p => p.X * ux + p.Y * uy) + 10 ||
                maxU < g.Min(p => p.X * ux + p.Y * uy) - 10 ||
                c.Min(p => p.Z) > high + 10 || c.Max(p => p.Z) < low - 10) continue;
            // The surface only moves outward, so a wall face behind the window never pulls the
            // parts inward.
            surface = Math.Max(surface, c.Max(p => p.X * n[0] + p.Y * n[1]));
        }

        var result = OpeningGeometry.Copy(source);
        string assembly = $"{r.Style} · {(r.Half ? "half/open" : "full cover")}";
        // Each AddPart call takes the next index, giving every part a unique id suffix in the
        // order it is added.
        int index = 0;
        double[] soft = [218, 216, 208];

        // Places one box centred at offset x along u from the window centre and at outward beyond
        // the mounting surface along n. z is read as the lower edge, as the preview draws it. Size
        // is [width, depth, height], and the yaw is along u, so width lies across the window. The
        // colour array is copied with ToArray.
        void AddPart(string label, double x, double z, double width, double height,
            double depth, double outward, double[] color, double opacity = 1)
        {
            result.Objects.Add(new SceneObject
            {
                Id = $"{r.Id}_{index++}", AssemblyId = r.Id, AssemblyName = assembly,
                Label = $"{r.Style} · {label}", Category = "decorative_prop", Kind = "box",
                Position = [ux * (centreU + x) + n[0] * (surface + outward),
                            uy * (centreU + x) + n[1] * (surface + outward), z],
                Size = [width, depth, height],
                Rotation = [0, 0, Math.Atan2(uy, ux) * 180 / Math.PI], Color = color.ToArray(),
                Opacity = opacity
            });
        }

        // Splits [start, end] into pleats of about 35, with the count clamped to 4..100. Each
        // pleat is 2% wider to overlap its neighbours, and every other one sits 12 further out.
        // For span 700 this gives 20 pleats of 35; for span 100, ceil(2.86) = 3 is raised to 4
        // pleats of 25. An empty or inverted span adds nothing.
        void AddFabricPanels(string label, double start, double end, double outward, double[] color, double opacity)
        {
            double span = end - start;
            if (span <= 0) return;
            int pleats = Math.Clamp((int)Math.Ceiling(span / 35), 4, 100);
            double pleatWidth = span / pleats;
            for (int i = 0; i < pleats; i++)
                AddPart(label, start + pleatWidth * (i + .5), low, pleatWidth * 1.02, H, 8,
                    outward + (i % 2 == 0 ? 12 : 0), color, opacity);
        }

        // Shared headrail and side brackets for every model.
        AddPart("headrail", 0, high, widthU, 35, 45, 40, soft);
        // The brackets sit 20 in from each end of the headrail and 10 below its base.
        AddPart("left bracket", -widthU / 2 + 20, high - 10, 25, 45, 55, 30, soft);
        AddPart("right bracket", widthU / 2 - 20, high - 10, 25, 45, 55, 30, soft);

        bool flatWindow = Blinds.Contains(r.Style);
        if (flatWindow)
        {
            // Blinds hang from the window top, so half coverage fills only the upper half.
            double fabricHeight = H * (r.Half ? .5 : 1);
            double z = high - fabricHeight;

            if (r.Style == "Venetian blind")
            {
                // Slats are pitched about 35 apart, with the count clamped to 2..120, and each
                // fills 85% of its pitch to leave gaps. For fabricHeight 1200: ceil(34.3) = 35
                // slats, pitch 34.3, slat height 29.1.
                int slats = Math.Clamp((int)Math.Ceiling(fabricHeight / 35), 2, 120);
                for (int i = 0; i < slats; i++)
                    AddPart("slat", 0, z + i * fabricHeight / slats, widthU,
                        fabricHeight / slats * .85, 28, 55, r.Color);
                // The two ladder tapes sit 30% of the width either side of centre, at 73 out, in
                // front of the slats at 55.
                foreach (double x in new[] { -widthU * .3, widthU * .3 })
                    AddPart("ladder tape", x, z, 8, fabricHeight, 3, 73, soft);
            }
            else
            {
                AddPart("fabric", 0, z, widthU, fabricHeight, 5, 55, r.Color);
                if (r.Style == "Roman blind")
                {
                    // Roman folds are spaced about 180 apart, clamped to 2..20, and stand 7 proud
                    // of the flat fabric.
                    int folds = Math.Clamp((int)Math.Ceiling(fabricHeight / 180), 2, 20);
                    for (int i = 0; i < folds; i++)
                        AddPart("fabric fold", 0, z + i * fabricHeight / folds,
                            widthU, 22, 20, 62, r.Color);
                }
            }
            // The bottom rail marks the lower edge of the fabric.
            AddPart("bottom rail", 0, z, widthU, 18, 24, 58, soft);
        }
        else if (r.Style == "Sheer curtains")
            AddFabricPanels("sheer fabric", -widthU / 2, widthU / 2, 60, [242, 239, 229], .30);
        else
        {
            // The sheer spans the full width at 60 out, behind the side panels at 95.
            if (r.Style == "Curtains with centre sheer")
                AddFabricPanels("centre sheer fabric", -widthU / 2, widthU / 2, 60, [242, 239, 229], .30);
            // Half open, each side panel covers a quarter of the width and the middle half stays
            // clear. Closed, each covers half and the two panels meet at the centre. For width
            // 1600 that is 400 or 800 per panel.
            double span = r.Half ? widthU * .25 : widthU * .50;
            AddFabricPanels("left fabric panel", -widthU / 2, -widthU / 2 + span, 95, r.Color, 1);
            AddFabricPanels("right fabric panel", widthU / 2 - span, widthU / 2, 95, r.Color, 1);
        }
        // Runs the shared addition check against the source scene before the copy is returned.
        BuiltInWallLibrary.ValidateAddition(source, result);
        return result;
    }
}

/// <summary>Small gallery so the user can review exact fabric coverage before committing.</summary>
public sealed class WindowCoveringDialog : Window
{
    /// <summary>
    /// Set only when Add is clicked; it stays null if the dialog is cancelled.
    /// </summary>
    public WindowCoveringRequest Request { get; private set; } = null!;

    public WindowCoveringDialog(Window owner, Scene scene, string[] ids, string action, double[] normal)
    {
        // Document windows supply their DialogOwner as the owner; any other window is used
        // directly.
        Owner = owner is WorkspaceDocumentWindow documentWindow ? documentWindow.DialogOwner : owner;
        Title = $"{action} · built-in models";
        Width = 490; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Any action other than "Add Blinds" shows the curtain models.
        bool blinds = action == "Add Blinds";
        var root = new StackPanel { Margin = new Thickness(18) };
        Content = root;
        root.Children.Add(new TextBlock
        {
            Text = $"Window: {scene.Objects.First(o => ids.Contains(o.Id)).DisplayLabel}",
            TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(new TextBlock { Text = "Model", Margin = new Thickness(0, 10, 0, 3) });
        var style = new ComboBox { ItemsSource = blinds ? WindowCoveringLibrary.Blinds : WindowCoveringLibrary.Curtains, SelectedIndex = 0 };
        root.Children.Add(style);
        root.Children.Add(new TextBlock { Text = "Coverage", Margin = new Thickness(0, 8, 0, 3) });
        // Index 0 is the half option in both lists, and BuildRequest maps it to Half.
        var coverage = new ComboBox
        {
            ItemsSource = blinds ? new[] { "Half window — upper half covered", "Full window — fully lowered" }
                          : new[] { "Half open — side panels, centre clear", "Full window — panels closed" },
            SelectedIndex = 0
        };
        root.Children.Add(coverage);
        root.Children.Add(new TextBlock { Text = "Fabric / slat colour", Margin = new Thickness(0, 8, 0, 3) });
        var color = new ComboBox { ItemsSource = new[] { "Linen beige", "Warm white", "Charcoal", "Sage" }, SelectedIndex = 0 };
        root.Children.Add(color);
        // These colour values are indexed in step with the names above, so the two lists must keep
        // the same order.
        double[][] colors = [[205, 194, 173], [235, 231, 220], [65, 68, 69], [138, 153, 131]];

        var canvas = new Canvas { Width = 400, Height = 210,
            Background = new SolidColorBrush(Color.FromRgb(235, 234, 228)),
            Margin = new Thickness(0, 10, 0, 8), ClipToBounds = true };
        root.Children.Add(canvas);
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap };
        root.Children.Add(info);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var add = new Button { Content = "Add to window", MinHeight = 38 };
        actions.Children.Add(add);
        actions.Children.Add(new Button { Content = "Cancel", IsCancel = true });
        root.Children.Add(actions);
        // Rebuilds the rig through the real Create call, so the preview and the Add button reflect
        // exactly what would be placed.
        void Refresh()
        {
            // A failure from BuildRequest or Create shows its message and disables Add, so an
            // invalid combination can't be confirmed.
            try
            {
                bool sheer = (string)style.SelectedItem == "Sheer curtains";
                coverage.IsEnabled = !sheer;
                // Setting index 1 raises coverage.SelectionChanged and re-enters Refresh. That
                // inner call finds index 1 already set, so there is no further recursion.
                if (sheer) coverage.SelectedIndex = 1;
                var r = BuildRequest();
                var rig = WindowCoveringLibrary.Create(scene, r)
                    .Objects.Where(o => o.AssemblyId == r.Id).ToArray();
                double ux = normal[1], uy = -normal[0];
                var g = rig.SelectMany(WallFaceSections.Corners).ToArray();
                double minU = g.Min(p => p.X * ux + p.Y * uy), maxU = g.Max(p => p.X * ux + p.Y * uy);
                // The vertical range runs from the lowest window position up to the rig top, so
                // the headrail above the window stays in view.
                double minZ = scene.Objects.Where(o => ids.Contains(o.Id)).Min(o => o.Position[2]);
                double maxZ = g.Max(p => p.Z);
                // The scale fits that range into 360 by 185 pixels of the 400 by 210 canvas and
                // keeps the aspect ratio.
                double s = Math.Min(360 / (maxU - minU), 185 / (maxZ - minZ));
                canvas.Children.Clear();
                double topZ = scene.Objects.Where(o => ids.Contains(o.Id))
                    .SelectMany(WallFaceSections.Corners).Max(p => p.Z);
                // The window opening is drawn first as a backdrop spanning the rig's width.
                var clear = new System.Windows.Shapes.Rectangle
                {
                    Width = (maxU - minU) * s, Height = (topZ - minZ) * s,
                    Fill = new SolidColorBrush(Color.FromRgb(185, 220, 222)),
                    Stroke = new SolidColorBrush(Color.FromRgb(66, 96, 91)), StrokeThickness = 3
                };
                Canvas.SetLeft(clear, 200 - (maxU - minU) * s / 2);
                Canvas.SetTop(clear, 10 + (maxZ - topZ) * s);
                canvas.Children.Add(clear);
                // Parts nearest the window are drawn first, so the panels further out along n
                // paint over sheers and slats.
                foreach (var o in rig.OrderBy(o => o.Position[0] * normal[0] + o.Position[1] * normal[1]))
                {
                    var rect = new System.Windows.Shapes.Rectangle
                    {
                        Width = o.Size[0] * s, Height = o.Size[2] * s,
                        Fill = new SolidColorBrush(Color.FromRgb(
                            (byte)o.Color[0], (byte)o.Color[1], (byte)o.Color[2])), Opacity = o.Opacity
                    };
                    // u offsets are subtracted from the centre at 200. This mirrors them so the
                    // preview matches a viewer standing on the normal side and facing the window.
                    Canvas.SetLeft(rect, 200 - (o.Position[0] * ux + o.Position[1] * uy - (minU + maxU) / 2
                                                + o.Size[0] / 2) * s);
                    // The top edge is the part's top, Position[2] plus its height, measured down
                    // from maxZ.
                    Canvas.SetTop(rect, 10 + (maxZ - o.Position[2] - o.Size[2]) * s);
                    canvas.Children.Add(rect);
                }
                info.Text = "Fits the selected window on the side you are viewing. One separate group; window and wall stay unchanged. model";
                add.IsEnabled = true;
            }
            catch (Exception ex) { info.Text = ex.Message; add.IsEnabled = false; }
        }
        style.SelectionChanged += (_, _) => Refresh();
        coverage.SelectionChanged += (_, _) => Refresh();
        color.SelectionChanged += (_, _) => Refresh();
        add.Click += (_, _) =>
        {
            // The request is rebuilt from the current selections, not reused from the last
            // preview.
            Request = BuildRequest();
            DialogResult = true;
        };
        // Draws the initial preview; later redraws come from the three SelectionChanged handlers.
        Refresh();
        WindowCoveringRequest BuildRequest() => new()
        {
            WindowIds = ids.ToArray(), Style = (string)style.SelectedItem,
            Half = coverage.SelectedIndex == 0, Normal = normal.ToArray(), Color = colors[color.SelectedIndex].ToArray()
        };
    }
}
