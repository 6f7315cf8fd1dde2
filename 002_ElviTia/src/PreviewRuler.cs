/*
 * Measures distances on a preview mesh and maps between screen pixels and 3D points for a WPF
 * perspective camera. Project turns a point into a pixel, Pick casts a ray from a pixel against
 * the mesh's triangles to find the nearest surface hit, and Millimeters converts the gap between
 * two points into millimetres. Both screen mappings build the same camera basis, scale both axes
 * by width and apply CameraLens.Shift vertically, so they invert each other. Snapping reuses
 * Project and a second, non-snapping Pick.
 */
namespace ElviTia;

using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WinCursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using Timer = System.Windows.Threading.DispatcherTimer;
using Colors = System.Windows.Media.Colors;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using Thickness = System.Windows.Thickness;
using System.Windows.Media.Media3D;

public static class PreviewRuler {
    public static double Millimeters(PreviewMesh mesh, double mmPerSourceUnit, Point3D a, Point3D b) {
        // Rejects NaN, infinite, zero or negative scales before any arithmetic.
        if (!double.IsFinite(mmPerSourceUnit) || mmPerSourceUnit <= 0) throw new InvalidDataException("Specify source mesh units before measuring.");
        // The mesh-space length is scaled by SourceExtent into source units, then into
        // millimetres; length 0.5, extent 200 and 0.1 mm per unit give 10 mm.
        return (b - a).Length * mesh.SourceExtent * mmPerSourceUnit;
    }
    /// <summary>
    /// Up is rebuilt as right × look so the three axes stay perpendicular even when UpDirection is
    /// not perpendicular to the look direction.
    /// </summary>
    static (Vector3D Look, Vector3D Right, Vector3D Up) Axes(PerspectiveCamera c) { var look = c.LookDirection; look.Normalize(); var right = Vector3D.CrossProduct(look, c.UpDirection); right.Normalize(); var up = Vector3D.CrossProduct(right, look); return (look, right, up); }
    public static Point? Project(Point3D point, PerspectiveCamera c, double width, double height) {
        if (width <= 0 || height <= 0) return null; var (look, right, up) = Axes(c);
        // Points nearer than the near plane (with a tiny tolerance) or beyond the far plane are
        // not visible, so they yield null.
        Vector3D v = point - c.Position; double depth = Vector3D.DotProduct(v, look); if (depth < c.NearPlaneDistance - 1e-9 || depth > c.FarPlaneDistance) return null;
        // FieldOfView is horizontal and in degrees; dividing by 360 halves it and converts it to
        // radians, giving the half-width of the view at this depth.
        double half = depth * Math.Tan(c.FieldOfView * Math.PI / 360.0);
        // Width scales both axes because the field of view is horizontal; the vertical shift is
        // likewise measured in widths.
        return new Point(width / 2 + Vector3D.DotProduct(v, right) * width / (2 * half), height / 2 + CameraLens.Shift(c) * width - Vector3D.DotProduct(v, up) * width / (2 * half));
    }
    public static MeasureHit? Pick(PreviewMesh mesh, PerspectiveCamera camera, Point pixel, double width, double height, bool snap, Func<int, bool>? include = null) {
        if (width <= 0 || height <= 0) return null; var (look, right, up) = Axes(camera); double half = Math.Tan(camera.FieldOfView * Math.PI / 360.0);
        // The same mapping as Project, reversed at unit depth, gives the pixel's ray direction.
        Vector3D ray = look + right * ((pixel.X * 2 / width - 1) * half) + up * ((height / 2 + CameraLens.Shift(camera) * width - pixel.Y) * 2 / width * half); ray.Normalize();
        // A mesh without indices is read as consecutive triples of positions.
        var positions = mesh.Geometry.Positions; var idx = mesh.Geometry.TriangleIndices; int n = idx.Count > 0 ? idx.Count : positions.Count;
        double best = double.PositiveInfinity; Point3D? hit = null; int basePoint = 0, baseA = 0, baseB = 0, triangle = -1;
        for (int i = 0; i + 2 < n; i += 3) {
            if (include != null && !include(i / 3)) continue;
            int p0 = idx.Count > 0 ? idx[i] : i, p1 = idx.Count > 0 ? idx[i + 1] : i + 1, p2 = idx.Count > 0 ? idx[i + 2] : i + 2;
            Vector3D e1 = positions[p1] - positions[p0], e2 = positions[p2] - positions[p0];
            // Ray–triangle test by barycentric coordinates; a near-zero determinant means the ray
            // runs parallel to the triangle.
            Vector3D pvec = Vector3D.CrossProduct(ray, e2); double det = Vector3D.DotProduct(e1, pvec);
            if (Math.Abs(det) < 1e-14) continue;
            double inv = 1 / det; Vector3D tvec = camera.Position - positions[p0];
            double u = Vector3D.DotProduct(tvec, pvec) * inv;
            if (u < -1e-9 || u > 1 + 1e-9) continue;
            Vector3D qvec = Vector3D.CrossProduct(tvec, e1);
            double v = Vector3D.DotProduct(ray, qvec) * inv;
            // The small tolerances keep hits that land exactly on an edge.
            if (v < -1e-9 || u + v > 1 + 1e-9) continue;
            double distance = Vector3D.DotProduct(e2, qvec) * inv;
            if (distance <= 0 || distance >= best) continue;
            Point3D p = camera.Position + ray * distance;
            double z = Vector3D.DotProduct(p - camera.Position, look);
            // Hits clipped by the near or far plane are skipped, so only what the camera shows can
            // be picked.
            if (z < camera.NearPlaneDistance - 1e-9 || z > camera.FarPlaneDistance) continue;
            best = distance; triangle = i / 3; hit = p; basePoint = p0; baseA = p1; baseB = p2;
        }
        if (hit == null) return null;
        if (snap) {
            // Only a corner of the hit triangle within 12 pixels can snap, and the closest one
            // wins.
            double tolerance = 12; Point3D? vertex = null; Point? vertexPixel = null;
            foreach (int index in new[] { basePoint, baseA, baseB }) {
                Point3D candidate = positions[index]; Point? projected = Project(candidate, camera, width, height);
                if (projected == null) continue; double d = (projected.Value - pixel).Length;
                if (d < tolerance) { tolerance = d; vertex = candidate; vertexPixel = projected; }
            }
            if (vertex != null) {
                // A second, non-snapping pick at the corner's pixel must land on that corner, so a
                // corner hidden behind other geometry is not snapped to; a snapped hit reports
                // triangle -1.
                var result = Pick(mesh, camera, vertexPixel!.Value, width, height, false, include);
                if (result != null && (result.Point - vertex.Value).Length < 1e-6) return new MeasureHit(vertex.Value, true, -1, "Surface");
            }
        }
        return new MeasureHit(hit.Value, false, triangle, "Surface");
    }
}
