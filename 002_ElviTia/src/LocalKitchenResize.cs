/*
 * Proportionally resizes one box-built kitchen cabinet, or one insert group inside it, in a copy
 * of the scene. Parts picks and checks the objects of the clicked front's bay. Size measures their
 * extent along the bay's width axis (Ux, Uy), its depth axis (Nx, Ny) and Z. Create scales each
 * selected object's position and size about an anchor and rejects the result if it overlaps any
 * unselected object. The window shows the current size, collects new dimensions and a fixed edge,
 * and runs the request through LocalKitchenLibrary.Create before it sets Request and closes.
 */
using System.Windows;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;

namespace ElviTia;

public static class LocalKitchenResize
{
    /// <summary>
    /// Single throws unless exactly one object has frontId. With insertOnly and a non-empty bay
    /// key, only parts sharing the clicked key are kept; otherwise the whole group is used.
    /// </summary>
    public static SceneObject[] Parts(Scene scene, string frontId, bool insertOnly = false)
    {
        var bay = LocalKitchenLibrary.Resolve(scene, frontId);
        var clicked = scene.Objects.Single(o => o.Id == frontId);
        SceneObject[] selected = insertOnly && clicked.KitchenBayKey.Length > 0
            ? bay.Group.Where(o => o.KitchenBayKey == clicked.KitchenBayKey).ToArray()
            : bay.Group;
        // Each front counts by its bay key, or by its own id when the key is empty, so two unkeyed
        // fronts count as two bays and the selection is refused.
        if (selected.Where(LocalKitchenLibrary.IsFront)
            .Select(o => o.KitchenBayKey.Length > 0 ? o.KitchenBayKey : o.Id)
            .Distinct().Count() != 1)
            throw new IOException("This assembly contains multiple shutter bays. Separate one complete cabinet before resizing; shared runs are not stretched.");
        // Rotations about X or Y above 0.001 are refused. Labels are matched as whole words,
        // case-insensitive, so a label containing "oven" as a word blocks the resize.
        if (selected.Any(o => o.Kind != "box" || o.Profile.Length > 0
            || o.PlanOutline.Length > 0 || o.WallCode.Length > 0
            || Math.Abs(o.Rotation[0]) > .001 || Math.Abs(o.Rotation[1]) > .001
            || Regex.IsMatch(o.Label, @"\b(sink|hob|fridge|oven|microwave|countertop|platform)\b", RegexOptions.IgnoreCase)))
            throw new IOException("Resize needs a separate box-built cabinet without appliances or a shared countertop.");
        return selected;
    }

    public static double[] Size(Scene scene, string id, bool insertOnly = false)
    {
        var bay = LocalKitchenLibrary.Resolve(scene, id);
        var corners = Parts(scene, id, insertOnly).SelectMany(WallFaceSections.Corners).ToArray();
        // u projects a point onto the width axis and n onto the depth axis. The result is the
        // corner span per axis, e.g. u values from 100 to 700 give a width of 600.
        double u(Point3D p) => p.X * bay.Ux + p.Y * bay.Uy;
        double n(Point3D p) => p.X * bay.Nx + p.Y * bay.Ny;
        return [corners.Max(u) - corners.Min(u), corners.Max(n) - corners.Min(n),
            corners.Max(p => p.Z) - corners.Min(p => p.Z)];
    }

    public static Scene Create(Scene source, LocalKitchenRequest r)
    {
        // NaN fails double.IsFinite, so it is caught along with values below 150. All limits are
        // in millimetres.
        if (new[]{r.Width,r.Depth,r.Height}.Any(v=>!double.IsFinite(v)||v<150)
            || r.Width>1500||r.Depth>900||r.Height>3000)
            throw new IOException("Cabinet dimensions: width 150–1500, depth 150–900, height 150–3000 mm.");
        var bay = LocalKitchenLibrary.Resolve(source, r.FrontId);
        double u(Point3D p) => p.X * bay.Ux + p.Y * bay.Uy;
        double n(Point3D p) => p.X * bay.Nx + p.Y * bay.Ny;
        var selected = Parts(source, r.FrontId, r.ResizeInsertOnly);
        var ids = selected.Select(o => o.Id).ToHashSet();
        var originalCorners = selected.SelectMany(WallFaceSections.Corners).ToArray();
        // By default the anchor is the middle of the width, the lowest depth value (the menu's
        // "front") and the lowest Z. The switch below moves one coordinate to the opposite edge.
        double u0 = (originalCorners.Min(u) + originalCorners.Max(u)) / 2,
            n0 = originalCorners.Min(n), z0 = originalCorners.Min(p => p.Z);
        double[] current = Size(source, r.FrontId, r.ResizeInsertOnly);
        // For example, a current width of 600 and a request of 900 give sx = 1.5. A request of
        // 1300 gives about 2.17, which the range check below rejects.
        double sx = r.Width / current[0], sy = r.Depth / current[1], sz = r.Height / current[2];
        switch (r.ResizeAnchor)
        {
            case "Keep left": u0 = originalCorners.Min(u); break;
            case "Keep right": u0 = originalCorners.Max(u); break;
            case "Keep back": n0 = originalCorners.Max(n); break;
            case "Keep top": z0 = originalCorners.Max(p => p.Z); break;
            case "Centre / front / bottom": break;
            default: throw new IOException("Choose a valid fixed edge.");
        }
        if (new[] { sx, sy, sz }.Any(v => v < .5 || v > 2))
            throw new IOException("Resize each dimension between 50% and 200% per edit.");
        double[] Bounds(SceneObject o)
        {
            var points = WallFaceSections.Corners(o);
            return [points.Min(p=>p.X),points.Max(p=>p.X),points.Min(p=>p.Y),points.Max(p=>p.Y),
                points.Min(p=>p.Z),points.Max(p=>p.Z)];
        }
        var resized = OpeningGeometry.Copy(source);
        void Scale(SceneObject o)
        {
            // c is the absolute cosine between the object's Z-rotated local X axis and the bay
            // width axis. Near 1, Size[0] lies along the width and scales by sx. Near 0, the part
            // is turned 90° and Size[0] scales by sy. Any angle in between is refused.
            double a = o.Rotation[2] * Math.PI / 180,
                c = Math.Abs(Math.Cos(a) * bay.Ux + Math.Sin(a) * bay.Uy);
            if (c > .001 && c < .999)
                throw new IOException("Angled internal fittings must be removed before proportional resize.");
            double ou = o.Position[0] * bay.Ux + o.Position[1] * bay.Uy,
                on = o.Position[0] * bay.Nx + o.Position[1] * bay.Ny;
            // The position is scaled away from the anchor along each axis. With u0 = 0, ou = 300
            // and sx = 1.5, the part moves to 450, and a part on a kept edge stays in place.
            ou = u0 + (ou-u0) * sx; on = n0 + (on-n0) * sy;
            o.Position = new double[]{ou*bay.Ux+on*bay.Nx, ou*bay.Uy+on*bay.Ny,
                z0+(o.Position[2]-z0)*sz};
            o.Size = new double[]{o.Size[0]*(c>.999?sx:sy), o.Size[1]*(c>.999?sy:sx),
                o.Size[2]*sz};
            o.ProfileHandleRelief *= sz;
            // The bevel follows the smallest factor, so it never grows faster than the dimension
            // that shrinks most.
            o.BevelRadius *= Math.Min(sx,Math.Min(sy,sz));
        }
        foreach (var o in resized.Objects.Where(o => ids.Contains(o.Id)))
        {
            Scale(o);
            // The nested front is scaled with the same anchor and factors. The stamp then records
            // the outer object's new position, size and rotation.
            if (o.KitchenBayFront != null)
            {
                Scale(o.KitchenBayFront);
                o.KitchenPartStamp = Json.Encode(new[]{o.Position,o.Size,o.Rotation});
            }
        }
        // The overlap test compares axis-aligned corner bounds. It fails only when the shared
        // range on all three axes exceeds 1 mm, so parts that touch or overlap by 1 mm or less
        // pass.
        foreach (var selectedObject in resized.Objects.Where(o => ids.Contains(o.Id)))
        {
            var b = Bounds(selectedObject);
            foreach (var other in resized.Objects.Where(o => !ids.Contains(o.Id)))
            {
                var q = Bounds(other);
                if (Enumerable.Range(0,3).All(i=>Math.Min(b[2*i+1],q[2*i+1])-Math.Max(b[2*i],q[2*i])>1))
                    throw new IOException("Resized cabinet may overlap " + other.Label + ". Reduce its dimensions or move it first.");
            }
        }
        resized.Validate(); return resized;
    }
}

public sealed class LocalKitchenResizeWindow : Window
{
    public LocalKitchenRequest? Request { get; private set; }

    public LocalKitchenResizeWindow(Scene scene, string id, string units)
    {
        // Any clicked object with a bay key switches the dialog to resizing only that insert
        // group.
        bool insertOnly = scene.Objects.Single(o => o.Id == id).KitchenBayKey.Length > 0;
        double[] current = LocalKitchenResize.Size(scene, id, insertOnly);
        // factor converts entered values from display units to millimetres. Box shows the current
        // millimetre sizes in those units.
        double factor = OutputUnits.For(units).MillimetersPerUnit;
        Title = "Resize cabinet"; Width = 430; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(20) };
        Content = panel;
        panel.Children.Add(new System.Windows.Controls.TextBlock {
            Text = "Proportional cabinet resize", FontSize = 18, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new System.Windows.Controls.TextBlock {
            Text = "Resize the selected insert group or separate cabinet. All parts scale proportionally. Choose the edge to keep fixed; neighbouring cabinets stay unchanged.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) });
        var width = Box("Width", current[0]); var depth = Box("Depth", current[1]);
        var height = Box("Height", current[2]);
        panel.Children.Add(new System.Windows.Controls.TextBlock {
            Text = "Fixed edge (left/right follow the cabinet width)", Margin = new Thickness(0, 8, 0, 3) });
        var anchor = new System.Windows.Controls.ComboBox {
            ItemsSource = new[] { "Centre / front / bottom", "Keep left", "Keep right",
                "Keep back", "Keep top" }, SelectedIndex = 0 };
        panel.Children.Add(anchor);
        var error = new System.Windows.Controls.TextBlock {
            TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DarkRed,
            Margin = new Thickness(0, 10, 0, 10) };
        panel.Children.Add(error);
        var apply = new System.Windows.Controls.Button {
            Content = "Apply resize", Padding = new Thickness(12, 8, 12, 8) };
        panel.Children.Add(apply);
        panel.Children.Add(new System.Windows.Controls.Button {
            Content = "Cancel", IsCancel = true });
        // The request is first run through LocalKitchenLibrary.Create on the scene. Request is set
        // and the dialog closes only when that call returns. Any exception stays in the dialog as
        // text converted to the project's units.
        apply.Click += (_, _) =>
        {
            try
            {
                var r = new LocalKitchenRequest {
                    FrontId = id, Design = "Proportional cabinet resize", Resize = true,
                    ResizeInsertOnly = insertOnly, ResizeAnchor = (string)anchor.SelectedItem!,
                    Width = Dim(width), Depth = Dim(depth), Height = Dim(height) };
                LocalKitchenLibrary.Create(scene, r);
                Request = r; DialogResult = true;
            }
            catch (Exception ex) { error.Text = ProjectUnitText.Convert(ex.Message, units); }
        };
        // A null parse result throws, and the click handler catches it like any validation error.
        double Dim(System.Windows.Controls.TextBox box)
            => (RoomSetup.ParseHeight(box.Text, units, "Cabinet dimension") ?? throw new InvalidDataException("Enter cabinet dimension.")) * factor;
        // Each call adds a label and a text box to the panel in call order, so width, depth and
        // height appear above the fixed-edge list.
        System.Windows.Controls.TextBox Box(string label, double value)
        {
            panel.Children.Add(new System.Windows.Controls.TextBlock {
                Text = label + " (" + DimensionDisplay.UnitLabel(units) + ")", Margin = new Thickness(0, 8, 0, 3) });
            var box = new System.Windows.Controls.TextBox {
                Text = DimensionDisplay.FromMillimeters(value, units) };
            panel.Children.Add(box);
            return box;
        }
    }
}
