/*
 * Context-menu and dialog commands of the 3D preview for window coverings, pelmets, wardrobes and
 * render reference images. Each command checks that an editable scene of the current run is shown
 * with no unfinished move, and works on the move snapshot when one exists, otherwise on the
 * editable scene. It then shows a modal dialog and checks the run again after the dialog closes,
 * since the model may have changed meanwhile. The result goes to a host delegate that queues the
 * change. Errors become status text, and inch values in dialogs convert at 25.4 mm per inch.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using Microsoft.Win32;

namespace ElviTia;

public sealed partial class ModelPreviewWindow : WorkspaceDocumentWindow
{
    /// <summary>
    /// The right-clicked object and face of one context menu, shared by its item handlers.
    /// </summary>
    private sealed partial class AsyncCommands
    {
        /// <summary>
        /// These fields are filled when a menu is built and read later by its item handlers.
        /// </summary>
        public ModelPreviewWindow Owner = null!;
        public SceneObject obj = null!;
        public WallFace? clickedFace;
        public double[]? appliancePoint;
        public string[] deleteIds = [];
    }

    void NudgeObject(int direction) => NudgeMove(direction);

    void EditMove() => StartObjectMove();

    /// <summary>
    /// Adds the window covering and redesign entries when the object belongs to a window group.
    /// </summary>
    void AddWindowOptions(ContextMenu context, SceneObject obj)
    {
        // Without an editable scene there are no targets, so no window entries are added.
        string[] ids = editableScene is null ? [] : WindowOptions.Targets(editableScene, obj.Id);
        if (ids.Length == 0) return;
        WindowFilter filter = new() { Window = this, TargetIds = ids, SceneTarget = obj };
        foreach (string action in WindowOptions.Actions)
        {
            // The entries still appear but stay disabled while the host has not supplied
            // WindowOptionRequested.
            MenuItem item = new() { Header = action, IsEnabled = WindowOptionRequested is not null };
            // Each item gets its own handler object holding that item's action, together with the
            // filter shared by all items.
            item.Click += new AddWindowHandler { action = action, Context = filter }.OnAddClick;
            context.Items.Add(item);
        }
    }

    /// <summary>
    /// Asks for the pelmet size in inches and queues a built-in pelmet with AC on the viewed side of
    /// the window.
    /// </summary>
    async Task OpenPelmet(string[] ids)
    {
        try
        {
            if (editableScene is null || loadedMesh is null || WindowOptionRequested is null)
                throw new IOException("Reload the editable preview.");
            if (EditingMove || HasQueuedMovePreview || project.CurrentRun != run)
                throw new IOException("Finish current edits and reload the saved model first.");
            // An in-progress move snapshot is preferred over the last saved editable scene.
            Scene scene = MoveSnapshot() ?? editableScene;
            double[] normal = WindowPelmet.Normal(scene, ids);
            // The target is the largest object by Size[0] × Size[1]; for example, a 1200 × 100
            // part wins over a 1000 × 60 one. First throws when no id matches, and the catch turns
            // that into status text.
            SceneObject window = scene.Objects.Where(o => ids.Contains(o.Id)).OrderByDescending(o => o.Size[0] * o.Size[1]).First();
            // The camera position is in normalized mesh space. Scaling by SourceExtent and adding
            // SourceCenter returns it to source coordinates.
            Point3D eye = loadedMesh.SourceCenter + (Vector3D)camera.Position * loadedMesh.SourceExtent;
            double mm = PreviewWallFocus.MillimetersPerMeshUnit(project.CurrentModeler, outputUnits);
            // This is the plan-view dot product of (eye − window) in millimeters with the normal.
            // With normal (1, 0), window x 2000 and eye x 1500, the result is −500, so the normal
            // flips to face the viewer.
            if ((eye.X * mm - window.Position[0]) * normal[0] + (eye.Y * mm - window.Position[1]) * normal[1] < 0)
                normal = [-normal[0], -normal[1]];
            PelmetArea area = WindowPelmet.Area(scene, ids, normal);
            Window dialog = new() { Owner = DialogOwner, Title = "Add pelmet with AC", Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            StackPanel panel = new() { Margin = new Thickness(18) };
            dialog.Content = panel;
            // The local helper adds a labelled inch box prefilled with up to two decimals in the
            // invariant culture.
            TextBox Field(string label, double millimeters)
            {
                panel.Children.Add(new TextBlock { Text = label + " (″)", Margin = new Thickness(0, 8, 0, 2) });
                TextBox box = new() { Text = (millimeters / 25.4).ToString("0.##", CultureInfo.InvariantCulture) };
                panel.Children.Add(box);
                return box;
            }
            // The default width is the opening span plus 304.8 mm, but at least 940 mm. For
            // example, Left 0 and Right 1500 give 1804.8 mm, shown as 71.06.
            TextBox width = Field("Width", Math.Max(940, area.Right - area.Left + 304.8));
            // The default height is the ceiling minus the area's bottom, but at least 450 mm.
            TextBox height = Field("Height", Math.Max(450, area.Ceiling - area.Bottom));
            TextBox depth = Field("Projection", 101.6);
            CheckBox curtains = new() { Content = "Include curtains", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(curtains);
            TextBlock message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
            panel.Children.Add(message);
            Button add = new() { Content = "Add pelmet with AC", Padding = new Thickness(10) };
            panel.Children.Add(add);
            WindowCoveringRequest? request = null;
            add.Click += (_, _) =>
            {
                try
                {
                    // Inches are parsed in the invariant culture and converted to millimeters. Bad
                    // text raises FormatException, which shows the inches hint.
                    double Read(TextBox box) => double.Parse(box.Text, CultureInfo.InvariantCulture) * 25.4;
                    WindowCoveringRequest built = new() { WindowIds = [.. ids], Normal = normal, Pelmet = new PelmetDimensions
                        { Width = Read(width), Height = Read(height), Depth = Read(depth), Curtains = curtains.IsChecked == true } };
                    // The real placement runs once here, so a pelmet that does not fit keeps the dialog open.
                    WindowCoveringLibrary.Create(scene, built);
                    // The request is kept only after WindowCoveringLibrary.Create accepts it.
                    request = built;
                    dialog.DialogResult = true;
                }
                catch (Exception ex) { message.Text = ex is FormatException ? "Enter numbers in inches." : ex.Message; }
            };
            // Closing the dialog any other way queues nothing.
            if (DialogLayout.Show(dialog) != true || request is null) return;
            if (project.CurrentRun != run) throw new IOException("Model changed. Reopen the window options.");
            // The request is sent as "builtin:" followed by its JSON encoding.
            await WindowOptionRequested(ids, "Add pelmet with AC", "builtin:" + Json.Encode(request));
            status.Text = "Add pelmet with AC submitted · building.";
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Opens the pelmet width dialog for the whole pelmet the given parts belong to; the dialog's
    /// left and right edges say which end changes. Left and right are swapped when the camera looks
    /// at the pelmet from behind its axis.
    /// </summary>
    async void EditPelmetWidth(string[] ids)
    {
        try
        {
            // A missing scene or delegate, or a failed wall flush, ends the action silently.
            if (editableScene is null || ObjectTransformRequested is null || !FlushWallSave()) return;
            if (EditingMove || HasQueuedMovePreview || project.CurrentRun != run)
                throw new IOException("Finish current edits and reload the saved model first.");
            Scene scene = MoveSnapshot() ?? editableScene;
            // Single throws unless exactly one of the ids is labelled "Pelmet front fascia".
            SceneObject front = scene.Objects.Single(o => ids.Contains(o.Id) && o.Label == "Pelmet front fascia");
            double angle = front.Rotation[2] * Math.PI / 180;
            // Look × up gives the camera's screen-right direction.
            Vector3D right = Vector3D.CrossProduct(camera.LookDirection, camera.UpDirection);
            // A null result means the pelmet group could not be found, so the user is asked to
            // select it again.
            string[] group = PelmetEditing.Parts(scene, front.Id) ?? throw new IOException("Select the complete pelmet again.");
            // The flag is true when screen-right, projected on the fascia's local x axis (cos,
            // sin), is negative. For example, rotation 0 with right (−1, 0, 0) gives −1, so left
            // and right swap.
            PelmetWidthDialog dialog = new(this, scene, group, right.X * Math.Cos(angle) + right.Y * Math.Sin(angle) < 0);
            if (DialogLayout.Show(dialog) != true || dialog.Request is null) return;
            if (project.CurrentRun != run) throw new IOException("Model changed. Reopen the pelmet width.");
            await ObjectTransformRequested(dialog.Request);
            status.Text = "Pelmet width queued · updating.";
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Turns the wardrobe design window's choices into remodel instructions for the selection.
    /// </summary>
    async Task OpenWardrobeDesign()
    {
        try
        {
            if (editableScene is null || ObjectInstructionsRequested is null || !FlushWallSave()) return;
            if (EditingMove || HasQueuedMovePreview || project.CurrentRun != run)
                throw new IOException("Finish current edits and reload the latest model first.");
            // The selection is copied before the dialog opens, so the instructions apply to the
            // objects chosen at that moment.
            string[] ids = [.. selectedObjects];
            // Room is set on the chosen scene object itself, which is editableScene whenever there
            // is no move snapshot.
            var wardrobeScene = MoveSnapshot() ?? editableScene; wardrobeScene.Room = project.RoomSetup;
            WardrobeDesignWindow dialog = new(wardrobeScene, ids) { Owner = DialogOwner };
            if (DialogLayout.Show(dialog) != true) return;
            if (project.CurrentRun != run) throw new IOException("Model changed. Reopen wardrobe design.");
            await ObjectInstructionsRequested(ids, dialog.Instructions);
            status.Text = "Wardrobe design queued.";
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Copies a chosen image into the project and links it to the selected groups for renders.
    /// </summary>
    void LinkRenderReference()
    {
        try
        {
            if (editableScene is null || externalMesh) throw new IOException("Open the saved editable preview first.");
            OpenFileDialog dialog = new() { Filter = "Reference image|*.png;*.jpg;*.jpeg;*.webp" };
            if (dialog.ShowDialog(DialogOwner) != true) return;
            ObjectRenderReference link = PreviewRenderReference.Link(project, editableScene, selectedObjects, dialog.FileName);
            status.Text = "Render reference linked: " + link.Name;
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }
}
