/*
 * Renders a 1600-pixel square PNG of a layout run, combining wall segments from the run's CAD
 * listing with furniture outlines from its scene. RefreshSaved returns early unless there is work
 * to do. It fits all points into the square with one uniform scale and a 40-pixel margin, and
 * flips Y so larger plan Y sits higher in the image. Walls are then drawn in grey and furniture in
 * green. Footprint supplies each object's outline, which is prepended as a closed stroke ahead of
 * that object's detail strokes.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElviTia;

/// <summary>Draws a 2D layout run (its CAD listing plus the furniture footprints) as a PNG.</summary>
public static class LayoutDrawingPreview
{
    /// <summary>Redraws the PNG when it is missing or older than the run's scene.</summary>
    public static void RefreshSaved(Project project, string run, string png)
    {
        string scenePath = project.Resolve(run + "/scene.json"), listing = project.Resolve(run + "/drawing.txt");
        // && binds tighter than ||, so this returns when there is no scene, or when the PNG exists
        // and is at least as new as the scene.
        if (!File.Exists(scenePath) || File.Exists(png) && File.GetLastWriteTimeUtc(png) >= File.GetLastWriteTimeUtc(scenePath)) return;
        var scene = Json.Read<Scene>(scenePath);
        // Without a listing only furniture is drawn; units read from the run folder are passed to
        // the listing parser.
        var cad = File.Exists(listing) ? CadPreviewGeometry.Read(File.ReadAllText(listing), OutputUnits.Read(project.Resolve(run))).Segments : [];
        var strokes = scene.Objects.SelectMany(o => FurniturePlanDetails.Create(o).Prepend(new PlanStroke(Footprint(o), true))).ToList();
        var points = cad.SelectMany(s => new[] { s.A, s.B }).Concat(strokes.SelectMany(s => s.Points)).ToList();
        // With no points there is no extent to scale, so no PNG is written and a later call tries
        // again.
        if (points.Count == 0) return;
        double minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        const int size = 1600, margin = 40;
        // The usable width is 1520 px, so a plan spanning 7600 units on its longer side gives a
        // scale of 0.2; Math.Max(1, …) avoids dividing by zero for a single point.
        double scale = (size - 2 * margin) / Math.Max(1, Math.Max(maxX - minX, maxY - minY));
        Point Map(Point p) => new(margin + (p.X - minX) * scale, size - margin - (p.Y - minY) * scale);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, size, size));
            var wall = new Pen(Brushes.DimGray, 1); var furniture = new Pen(new SolidColorBrush(Color.FromRgb(31, 111, 91)), 2);
            foreach (var (a, b) in cad) dc.DrawLine(wall, Map(a), Map(b));
            // The modulo lets a closed stroke draw one extra segment from its last point back to
            // its first; open strokes stop at the last point.
            foreach (var stroke in strokes)
                for (int i = 0; i < stroke.Points.Length - (stroke.Closed ? 0 : 1); i++)
                    dc.DrawLine(furniture, Map(stroke.Points[i]), Map(stroke.Points[(i + 1) % stroke.Points.Length]));
        }
        // At 96 DPI device pixels equal WPF units, so the bitmap is exactly size by size pixels.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(png)!);
        using var file = File.Create(png);
        encoder.Save(file);
    }

    /// <summary>A box footprint is its four rotated corners; a cylinder is a 32-point ellipse.</summary>
    public static Point[] Footprint(SceneObject o)
    {
        // A stored plan outline takes precedence over the shape built from Size.
        if (o.PlanOutline.Length > 0) return CadAgentGeometry.World(o, o.PlanOutline);
        // Offsets are symmetric about the object's local origin, using half of Size[0] along x and
        // half of Size[1] along y.
        double w = o.Size[0] / 2, d = o.Size[1] / 2;
        // Each step is π/16 (11.25°), so 32 points go once around the ellipse; the box corners run
        // in order, so a closed stroke traces the outline.
        return o.Kind == "cylinder"
            ? Enumerable.Range(0, 32).Select(i => FurniturePlanDetails.World(o, w * Math.Cos(i * Math.PI / 16), d * Math.Sin(i * Math.PI / 16))).ToArray()
            : [FurniturePlanDetails.World(o, -w, -d), FurniturePlanDetails.World(o, w, -d), FurniturePlanDetails.World(o, w, d), FurniturePlanDetails.World(o, -w, d)];
    }
}
