/*
 * Adds missing carcass panels, bay partitions and evenly spaced shelves to a chosen cabinet, and
 * offers a dialog to preview and confirm that change. Create measures the cabinet's body parts in
 * the selected bay's own frame, with one axis across the front, one in depth and one up. It then
 * places 18 mm box objects into a copy of the scene, skipping any spot already materially
 * occupied. The window runs Create once to count the new panels and returns the request only after
 * that preview. Two plain data types close the file: an agent patch envelope and a three-string
 * trial result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace ElviTia;

/// <summary>
/// Completes only the empty carcass around a cabinet. Existing parts remain untouched;
/// occupied panel positions are skipped.
/// </summary>
public static class CabinetInteriorCompletion
{
    /// <summary>
    /// Every addition goes into result, a copy made by OpeningGeometry.Copy; failures are reported
    /// as IOException with a message meant for the user.
    /// </summary>
    public static Scene Create(Scene source, LocalKitchenRequest r)
    {
        // The 0–6 range matches the choices offered by CabinetInteriorWindow.
        if (r.Count < 0 || r.Count > 6) throw new IOException("Choose zero to six shelves per bay.");
        var SelectedBay = LocalKitchenLibrary.Resolve(source, r.FrontId);
        var group = SelectedBay.Group;
        // One appliance or drawer label anywhere in the bay group rejects the whole cabinet.
        if (group.Any(o => Regex.IsMatch(o.Label, @"(?i)fridge|refrigerator|microwave|oven|sink|hob|drawer|basket")))
            throw new IOException("This cabinet contains appliance or drawer fittings. Complete its individual empty cabinet bay separately; automatic shelves could obstruct the fittings.");
        // Exterior fronts and trim are left out, so the extents come from carcass parts only; each
        // bounds array is [minU, maxU, minN, maxN, minZ, maxZ] from GetBounds.
        var bodies = group.Where(o => !ElevationVisibility.IsExteriorFront(o)
            && !Regex.IsMatch(o.Label, @"(?i)handle|pull|grip|plinth|profile|glass"))
            .Select(o => (o, bounds: GetBounds(o))).ToArray();
        if (bodies.Length < 2) throw new IOException("Cabinet body bounds are incomplete. Add a separate cabinet with known dimensions first.");
        double minX = bodies.Min(v => v.bounds[0]), maxX = bodies.Max(v => v.bounds[1]); double minY = bodies.Min(v => v.bounds[2]), maxY = bodies.Max(v => v.bounds[3]);
        double minZ = bodies.Min(v => v.bounds[4]), maxZ = bodies.Max(v => v.bounds[5]); const double PanelThickness = 18;
        // Each of the three extents must reach 100 mm, so that two 18 mm sides still leave a
        // usable interior.
        if (maxX - minX < 100 || maxY - minY < 100 || maxZ - minZ < 100) throw new IOException("Cabinet interior is too small.");
        // Partitions and shelves stop at the front face of an existing back panel.
        double frontY = bodies.Where(v => Regex.IsMatch(v.o.Label, @"(?i)back")).Select(v => v.bounds[2]).DefaultIfEmpty(maxY - 6).Min();
        // result grows with each panel placed, so later AddInterior calls treat earlier new panels
        // as obstacles; index keeps the generated ids unique.
        var result = OpeningGeometry.Copy(source); int index = 0;
        void AddInterior(string name, double MinX, double MaxX, double MinY, double MaxY, double MinZ, double MaxZ)
        {
            // Zero-size or inverted boxes, for example a shelf between two partitions less than 19
            // mm apart, are dropped silently.
            if (MaxX - MinX < 1 || MaxY - MinY < 1 || MaxZ - MinZ < 1) return;
            // Treat only a materially occupied interior volume as blocked.
            bool blocked = result.Objects.Any(o => { var q = GetBounds(o); return Math.Min(MaxX, q[1]) - Math.Max(MinX, q[0]) > 1 && Math.Min(MaxY, q[3]) - Math.Max(MinY, q[2]) > 1 && Math.Min(MaxZ, q[5]) - Math.Max(MinZ, q[4]) > 1; });
            if (blocked) return;
            // The bay-frame centre (cu, cv) maps back to world space as the front position plus cu
            // along U and cv along N; Z is the box bottom, and Angle is converted from radians to
            // degrees.
            double cu = (MinX + MaxX) / 2, cv = (MinY + MaxY) / 2;
            result.Objects.Add(new SceneObject { Id = r.Id + "_interior_" + index++, AssemblyId = SelectedBay.Front.AssemblyId, AssemblyName = SelectedBay.Front.AssemblyName,
                Label = "Cabinet interior - " + name, Kind = "box", Category = "furniture", Size = new[] { MaxX - MinX, MaxY - MinY, MaxZ - MinZ },
                Position = new[] { SelectedBay.Front.Position[0] + cu * SelectedBay.Ux + cv * SelectedBay.Nx, SelectedBay.Front.Position[1] + cu * SelectedBay.Uy + cv * SelectedBay.Ny, MinZ },
                Rotation = new[] { 0, 0, SelectedBay.Angle * 180 / Math.PI }, Color = bodies[0].o.Color.ToArray() });
        }

        // Projects each world corner, taken relative to the front position, onto the bay's U and N
        // axes, so the results are extents in the bay's frame.
        double[] GetBounds(SceneObject o) { var q = WallFaceSections.Corners(o); return new[] {
            q.Min(p => (p.X-SelectedBay.Front.Position[0])*SelectedBay.Ux+(p.Y-SelectedBay.Front.Position[1])*SelectedBay.Uy), q.Max(p => (p.X-SelectedBay.Front.Position[0])*SelectedBay.Ux+(p.Y-SelectedBay.Front.Position[1])*SelectedBay.Uy),
            q.Min(p => (p.X-SelectedBay.Front.Position[0])*SelectedBay.Nx+(p.Y-SelectedBay.Front.Position[1])*SelectedBay.Ny), q.Max(p => (p.X-SelectedBay.Front.Position[0])*SelectedBay.Nx+(p.Y-SelectedBay.Front.Position[1])*SelectedBay.Ny),
            q.Min(p=>p.Z),q.Max(p=>p.Z)}; }
        // Sides are placed first, full height and depth, so the bottom and top fit between them.
        AddInterior("left side", minX, minX+PanelThickness, minY, maxY, minZ, maxZ); AddInterior("right side", maxX-PanelThickness,maxX,minY,maxY,minZ,maxZ);
        AddInterior("bottom", minX+PanelThickness,maxX-PanelThickness,minY,maxY,minZ,minZ+PanelThickness); AddInterior("top",minX+PanelThickness,maxX-PanelThickness,minY,maxY,maxZ-PanelThickness,maxZ);
        // The 6 mm back sits at the rear between the sides and between bottom and top; an existing
        // back that overlaps it blocks the new one.
        AddInterior("back", minX+PanelThickness,maxX-PanelThickness,maxY-6,maxY,minZ+PanelThickness,maxZ-PanelThickness);
        // Partition only between adjacent fronts of matching height.
        var fronts = group.Select(o => o.KitchenBayFront ?? o).DistinctBy(o => o.Id).Where(ElevationVisibility.IsExteriorFront)
            .Select(GetBounds).Where(q => q[5]-q[4] > 100).OrderBy(q => q[0]).ToArray();
        // xs holds panel centre lines; the first is the middle of the left side.
        var xs = new List<double> { minX + PanelThickness / 2 };
        for (int i = 1; i < fronts.Length; i++)
        {
            var left = fronts[i - 1]; var right = fronts[i];
            // Fronts pair up only if their bottoms and tops differ by at most 30 and the gap
            // between them is at most 80. For example, fronts spanning U 0–396 and 400–796 give a
            // partition centred at 398.
            if (Math.Abs(left[4]-right[4]) > 30 || Math.Abs(left[5]-right[5]) > 30 || Math.Abs(right[0]-left[1]) > 80) continue;
            double Position = (right[0] + left[1]) / 2;
            // The position stays in xs even when AddInterior finds it blocked, so an existing
            // partition there still splits the shelves. Positions within 18 of a recorded line are
            // skipped as duplicates.
            if (Position <= minX + PanelThickness || Position >= maxX - PanelThickness || xs.Any(v => Math.Abs(v - Position) < PanelThickness)) continue;
            xs.Add(Position); AddInterior("bay partition", Position - PanelThickness / 2, Position + PanelThickness / 2, minY, frontY, minZ + PanelThickness, maxZ - PanelThickness);
        }
        // Each neighbouring pair of lines in xs bounds one bay. Shelves split the inner height
        // evenly. With minZ 0, maxZ 720 and Count 2, the inner height is 684, the centres are at
        // 246 and 474, and the shelf bottoms are at 237 and 465. Count 0 adds no shelves.
        xs.Add(maxX - PanelThickness / 2); xs.Sort(); for (int i = 1; i < xs.Count; i++)
            for (int s = 1; s <= r.Count; s++) { double z = minZ + PanelThickness + s * (maxZ - minZ - 2*PanelThickness) / (r.Count + 1) - PanelThickness / 2;
                // Shelves run between the panel faces and are set back 10 mm from the front.
                AddInterior("shelf", xs[i - 1] + PanelThickness / 2, xs[i] - PanelThickness / 2, minY + 10, frontY, z, z + PanelThickness); }
        // The assembled scene is validated before it is returned.
        result.Validate(); return result;
    }
}

/// <summary>Revisable, model-only preview and confirmation step for cabinet interiors.</summary>
public sealed class CabinetInteriorWindow : Window
{
    /// <summary>
    /// Request is set only when Apply is clicked after a successful preview.
    /// </summary>
    public LocalKitchenRequest Request { get; private set; } = null!;
    public CabinetInteriorWindow(Scene scene)
    {
        Title = "Complete cabinet interiors"; Width = 520; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(18) }; Content = panel;
        panel.Children.Add(new TextBlock { Text = "Add missing carcass panels, partitions and shelves", TextWrapping = TextWrapping.Wrap, FontSize = 18 });
        // Offers one entry per assembly, excluding windows, doors and fridges by assembly name.
        var fronts = scene.Objects.Where(LocalKitchenLibrary.IsFront)
            .Where(o => o.AssemblyId.Length > 0 && !Regex.IsMatch(o.AssemblyName, "(?i)window|door|fridge|refrigerator")).DistinctBy(o => o.AssemblyId).ToArray();
        var select = new ComboBox { ItemsSource = fronts, DisplayMemberPath = "AssemblyName", SelectedIndex = fronts.Length == 0 ? -1 : 0, Margin = new Thickness(0, 12, 0, 12) };
        panel.Children.Add(select);
        panel.Children.Add(new TextBlock { Text = "Shelves per empty bay (18 mm panels; 6 mm back)" });
        var count = new ComboBox { ItemsSource = new[] { 0, 1, 2, 3, 4, 5, 6 }, SelectedItem = 1 };
        panel.Children.Add(count);
        panel.Children.Add(new TextBlock { Text = "Adds only unobstructed missing panels. Existing parts stay in place. Appliance and drawer cabinets require an individual bay design. " +
            "Review the added panel count before applying. Undo model edit restores the previous model.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) });
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap }; panel.Children.Add(info);
        // pending holds the previewed request; Apply stays disabled until a preview adds at least
        // one panel.
        LocalKitchenRequest? pending = null; var apply = new Button { Content = "Apply to 2D and 3D", IsEnabled = false };
        void ResetPending() { pending = null; apply.IsEnabled = false; info.Text = ""; }
        // Changing the cabinet or the shelf count invalidates the preview, so Apply never uses
        // settings that were not reviewed.
        select.SelectionChanged += (_, _) => ResetPending(); count.SelectionChanged += (_, _) => ResetPending();
        var preview = new Button { Content = "Review missing panels" }; panel.Children.Add(preview); panel.Children.Add(apply);
        panel.Children.Add(new Button { Content = "Cancel", IsCancel = true });
        preview.Click += (_, _) => { try { ResetPending();
            if (select.SelectedItem is not SceneObject f) throw new IOException("Choose a cabinet.");
            var req = new LocalKitchenRequest { FrontId = f.Id, CompleteInterior = true, Count = (int)count.SelectedItem, Design = "Complete cabinet interiors" };
            // The added count is the difference in object count between the built preview and the
            // current scene; the preview itself is discarded.
            int added = CabinetInteriorCompletion.Create(scene, req).Objects.Count - scene.Objects.Count;
            info.Text = added + " missing panels will be added. Existing or obstructed panel positions are skipped.";
            // A preview that adds nothing leaves Apply disabled.
            if (added > 0) { pending = req; apply.IsEnabled = true; }
        } catch (Exception ex) { info.Text = ex.Message; } };
        // Setting DialogResult closes the modal dialog and reports success to its caller.
        apply.Click += (_, _) => { if (pending is null) return; Request = pending; DialogResult = true; };
    }
}

/// <summary>Structured CAD-Agent envelope.</summary>
public sealed class CadAgentPatch
{
    /// <summary>
    /// Summary and Assumptions carry text, UpsertObjects holds objects to add or replace, and
    /// RemoveIds lists the objects to delete.
    /// </summary>
    public string Summary { get; set; } = ""; public string[] Assumptions { get; set; } = Array.Empty<string>();
    public List<SceneObject> UpsertObjects { get; set; } = new(); public string[] RemoveIds { get; set; } = Array.Empty<string>();
    public List<CadBlockEdit> BlockEdits { get; set; } = new();
}

/// <summary>
/// An immutable triple of preview, drawing and report strings.
/// </summary>
public sealed record CadTrialResult(string Preview, string Drawing, string Report);
