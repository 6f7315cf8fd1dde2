/*
 * Renders 360° panoramas of a saved Blender model in a background Blender process and shows them
 * in a viewer. Render writes a job folder holding job.json, a filled-in script and render.log. It
 * then moves the PNG and a JSON record into Renders/360, where Read finds them.
 * PanoramaImageWindow maps an image onto the inside of a unit sphere, and mouse drag and the wheel
 * steer the camera.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace ElviTia;

public static class PanoramaRenders
{
    /// <summary>
    /// Record names start with the yyyyMMdd-HHmmss job id, so descending name order lists the
    /// newest first. Records whose image is missing are dropped, and a missing folder gives an
    /// empty list.
    /// </summary>
    public static List<PanoramaRenderRecord> Read(Project p)
    {
        var folder = p.Resolve("Renders/360");
        return !Directory.Exists(folder)
            ? []
            : [.. Directory.GetFiles(folder, "*.json").OrderDescending().Select(Json.Read<PanoramaRenderRecord>).Where(r => File.Exists(p.Resolve(r.Image)))];
    }
    public static async Task<PanoramaRenderRecord> Render(
        Project p, string run, CameraRoom room, PanoramaView view, CancellationToken token,
        int width = 2048, int samples = 32)
    {
        view.Validate(); room.Validate();
        if (view.RoomId != room.Id) throw new IOException("Choose a room for this camera.");
        // Reopens the manifest from disk, so a run switched since p was loaded is rejected before
        // any work starts.
        if (Project.Open(p.Manifest).CurrentRun != run) throw new IOException("Model changed. Reopen the 360 view.");
        if (p.CurrentModeler != "Blender") throw new IOException("360 panorama rendering currently requires a saved Blender model.");
        // The stamp is compared again after Blender exits, to reject a model saved mid-render.
        var model = p.Resolve($"{run}/model.blend"); var stamp = WorkingModel.Stamp(model);
        var blender = Installation.Detect().Blender ?? throw new IOException("Blender is required for a 360 render.");
        var id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
        var folder = p.Resolve($"Renders/360/jobs/{id}"); Directory.CreateDirectory(folder);
        var eye = PanoramaCameras.Eye(room, view.X, view.Y);
        var output = Path.Combine(folder, "panorama.png"); var job = Path.Combine(folder, "job.json");
        Json.Save(job, new { model, output, origin = new[] { eye.X, eye.Y, eye.Z }, yaw = view.Yaw, width, samples });
        var script = Path.Combine(folder, "render.py");
        var template = await RuntimeTemplates.Read("render_panorama.py", token);
        // The placeholder gets the JSON-encoded path of job.json, a quoted and escaped string
        // literal, not the job contents.
        await File.WriteAllTextAsync(script, template.Replace("__JOB_LITERAL__", JsonSerializer.Serialize(job), StringComparison.Ordinal), token);
        // --python-exit-code 1 makes Blender exit with code 1 if the script raises, and
        // --factory-startup ignores user preferences and add-ons.
        await Processes.Run(blender, ["--background", "--factory-startup", "--python-exit-code", "1", "--python", script], folder, Path.Combine(folder, "render.log"), TimeSpan.FromMinutes(30), token);
        token.ThrowIfCancellationRequested();
        if (Project.Open(p.Manifest).CurrentRun != run || WorkingModel.Stamp(model) != stamp)
            throw new IOException("Model changed during rendering. Render the latest model again.");
        if (!File.Exists(output)) throw new IOException("360 render did not produce an image. See its render log.");
        var record = new PanoramaRenderRecord
        {
            Name = "360° · " + room.Name + " · " + DateTime.Now.ToString("dd MMM HH:mm"),
            Image = $"Renders/360/{id}.png", Run = run,
            Camera = JsonSerializer.Deserialize<PanoramaView>(Json.Encode(view), Json.Options)!
        };
        // The PNG moves out of jobs/{id} under the id's name, and the record JSON beside it is
        // what Read lists.
        File.Move(output, p.Resolve(record.Image)); Json.Save(p.Resolve($"Renders/360/{id}.json"), record);
        return record;
    }
    public static void Open(Project p, PanoramaRenderRecord record, Window owner)
        => new PanoramaImageWindow(p.Resolve(record.Image), record.Name) { Owner = owner }.Show();
}

public sealed class PanoramaImageWindow : Window
{
    public PanoramaImageWindow(string path, string title)
    {
        Title = title; Width = 1100; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var content = new DockPanel(); Content = content;
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
        DockPanel.SetDock(toolbar, Dock.Top); content.Children.Add(toolbar);
        toolbar.Children.Add(new TextBlock { Text = "360° render · Drag to look around · Scroll to zoom", VerticalAlignment = VerticalAlignment.Center });
        var open = new Button { Content = "Open image folder", Margin = new Thickness(12, 0, 0, 0) }; toolbar.Children.Add(open);
        open.Click += (_, _) => Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });

        // OnLoad reads the whole file during EndInit so the PNG is not held open, and Freeze makes
        // the bitmap immutable.
        var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new Uri(path); image.EndInit(); image.Freeze();
        // A 128×64 grid gives 129×65 = 8385 vertices, because each row and column count includes
        // both seam edges.
        var mesh = new MeshGeometry3D(); const int columns = 128, rows = 64;
        for (var row = 0; row <= rows; row++)
            for (var column = 0; column <= columns; column++)
            {
                var u = column / (double)columns; var v = row / (double)rows;
                // u = 0.5 maps to longitude 0, the +X axis the camera first looks along, so the
                // image centre starts straight ahead. v runs from latitude 0 at +Z (top) to π at
                // −Z.
                var longitude = (0.5 - u) * Math.PI * 2; var latitude = v * Math.PI;
                mesh.Positions.Add(new Point3D(Math.Sin(latitude) * Math.Cos(longitude), Math.Sin(latitude) * Math.Sin(longitude), Math.Cos(latitude)));
                mesh.TextureCoordinates.Add(new Point(u, v));
            }
        for (var row = 0; row < rows; row++)
            for (var column = 0; column < columns; column++)
            {
                // second is the same column one row down. Each grid cell becomes two triangles
                // sharing the first+1/second diagonal.
                var first = row * (columns + 1) + column; var second = first + columns + 1;
                foreach (var i in new[] { first, second, first + 1, first + 1, second, second + 1 }) mesh.TriangleIndices.Add(i);
            }
        // Panorama interiors are usually underexposed, especially outside the camera room.
        // Emit the image independently of scene lights so the captured colors and texture detail remain visible.
        var material = new EmissiveMaterial(new ImageBrush(image));
        var viewport = new Viewport3D();
        // The camera sits at the sphere's centre with +Z up, and the tiny near plane keeps the
        // radius-1 sphere from being clipped.
        var camera = new PerspectiveCamera(new Point3D(), new Vector3D(1, 0, 0), new Vector3D(0, 0, 1), 80) { NearPlaneDistance = 0.001 };
        viewport.Camera = camera;
        // Using the material as BackMaterial too makes the inward-facing side visible from inside.
        viewport.Children.Add(new ModelVisual3D { Content = new GeometryModel3D(mesh, material) { BackMaterial = material } });
        var surface = new Border { Background = Brushes.Black, Child = viewport }; content.Children.Add(surface);

        var dragging = false; var last = new Point(); double yaw = 0, pitch = 0;
        surface.MouseLeftButtonDown += (_, e) => { dragging = true; last = e.GetPosition(surface); surface.CaptureMouse(); };
        surface.MouseMove += (_, e) =>
        {
            if (!dragging) return;
            // Each pixel of drag changes yaw or pitch by 0.3, and pitch is held within ±89.
            var p = e.GetPosition(surface); yaw -= (p.X - last.X) * .3; pitch = Math.Clamp(pitch + (p.Y - last.Y) * .3, -89, 89);
            last = p; camera.LookDirection = PanoramaCameras.Direction(yaw, pitch);
        };
        surface.MouseLeftButtonUp += (_, _) => { dragging = false; surface.ReleaseMouseCapture(); };
        surface.LostMouseCapture += (_, _) => dragging = false;
        // One wheel notch (Delta 120) narrows the field of view by 5°, kept between 30° and 110°.
        surface.MouseWheel += (_, e) => camera.FieldOfView = Math.Clamp(camera.FieldOfView - e.Delta / 120.0 * 5, 30, 110);
    }
}
