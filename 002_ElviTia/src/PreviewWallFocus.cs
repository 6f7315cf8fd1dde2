/*
 * Computes a camera view that frames one wall face. Corner points in millimetres are gathered
 * either from the face's box objects or from its selected area, then measured in a frame of wall
 * right, wall normal and height. The centre of that box is converted to mesh units and then to the
 * preview's normalised space using the mesh's source centre and extent. The distance is chosen so
 * that both the width and the height fit in the field of view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;

namespace ElviTia;

/// <summary>
/// Target is in normalised preview coordinates, Yaw is the normal's angle in radians and Distance
/// is in preview units.
/// </summary>
public sealed record WallFocusView(Point3D Target, double Yaw, double Distance);

/// <summary>Frames one face from its live mesh.</summary>
public static class PreviewWallFocus
{
    /// <summary>
    /// Millimetres per mesh unit, fixed for the three named modelers and otherwise taken from the
    /// output units.
    /// </summary>
    public static double MillimetersPerMeshUnit(string modeler, OutputUnits units) =>
        modeler switch { "Blender" => 1000, "SketchUp" => 25.4, "Rhino" => 1, _ => units.MillimetersPerUnit };

    public static WallFocusView Create(Scene scene, WallFace face, PreviewMesh mesh, double mmPerUnit,
        double horizontalFov, double aspect)
    {
        if (!double.IsFinite(mmPerUnit) || mmPerUnit <= 0 || mesh.SourceExtent <= 0 ||
            !double.IsFinite(aspect) || aspect <= 0)
            throw new InvalidDataException("Invalid preview scale.");
        // Only the horizontal part of the normal is used; right is the normal turned 90 degrees
        // counter-clockwise about Z.
        var normal = new Vector3D(face.Normal[0], face.Normal[1], 0);
        if (normal.Length < .001) throw new InvalidDataException("Wall face has no direction.");
        normal.Normalize();
        var right = new Vector3D(-normal.Y, normal.X, 0);
        var points = new List<Point3D>();
        // Walls are transformed boxes; a selected area replaces them below.
        foreach (var item in scene.Objects.Where(o => face.ObjectIds.Contains(o.Id)))
        {
            var transform = new Transform3DGroup();
            // The children apply in order: rotations about X, Y and then Z, in degrees, and then
            // the translation. Each box is centred in X and Y and rises from z = 0 to Size[2].
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), item.Rotation[0])));
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), item.Rotation[1])));
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), item.Rotation[2])));
            transform.Children.Add(new TranslateTransform3D(item.Position[0], item.Position[1], item.Position[2]));
            foreach (var x in new[] { -.5, .5 }) foreach (var y in new[] { -.5, .5 }) foreach (var z in new[] { 0, 1 })
                points.Add(transform.Transform(new Point3D(x * item.Size[0], y * item.Size[1], z * item.Size[2])));
        }
        if (face.Area is { } area)
        {
            points.Clear();
            // Area points are in wall coordinates: s runs along -right, and depth runs along the
            // normal through the thickness behind the surface.
            foreach (var s in new[] { area.StartMm, area.EndMm })
                foreach (var depth in new[] { area.SurfaceMm - area.ThicknessMm, area.SurfaceMm })
                    foreach (var z in new[] { area.BottomMm, area.TopMm })
                        points.Add(new Point3D(normal.Y * s + normal.X * depth, -normal.X * s + normal.Y * depth, z));
        }
        if (points.Count == 0) throw new InvalidDataException("Wall geometry is unavailable in this revision.");
        double minRight = points.Min(p => ProjectOnAxis(p, right)), maxRight = points.Max(p => ProjectOnAxis(p, right));
        double minNormal = points.Min(p => ProjectOnAxis(p, normal)), maxNormal = points.Max(p => ProjectOnAxis(p, normal));
        double minZ = points.Min(p => p.Z), maxZ = points.Max(p => p.Z);
        var centreMm = right * ((minRight + maxRight) / 2) + normal * ((minNormal + maxNormal) / 2) +
                       new Vector3D(0, 0, (minZ + maxZ) / 2);
        var point = new Point3D(centreMm.X / mmPerUnit, centreMm.Y / mmPerUnit, centreMm.Z / mmPerUnit);
        var target = (point - mesh.SourceCenter) / mesh.SourceExtent;
        double worldExtent = mmPerUnit * mesh.SourceExtent;
        // horizontalFov is in degrees, and π/360 turns it into half the angle in radians. E.g. 60
        // degrees, aspect 1.6 and a wall 4000 by 2700 mm and 200 mm thick: height wins with
        // 2700/0.722 ≈ 3741, times 1.15 is about 4302, plus 100 gives about 4402 mm, or 0.44 at
        // 1000 mm per unit and an extent of 10.
        double tanSide = Math.Tan(horizontalFov * Math.PI / 360), tanUp = tanSide / aspect;
        double distanceMm = Math.Max((maxRight - minRight) / (2 * tanSide),
            (maxZ - minZ) / (2 * tanUp)) * 1.15 + (maxNormal - minNormal) / 2;
        // The distance is converted to preview units and never goes below 0.025.
        return new WallFocusView(new Point3D(target.X, target.Y, target.Z), Math.Atan2(normal.Y, normal.X),
            Math.Max(.025, distanceMm / worldExtent));
    }

    /// <summary>
    /// Every axis passed here is unit length, so this is the signed distance along the axis.
    /// </summary>
    internal static double ProjectOnAxis(Point3D p, Vector3D axis) => Vector3D.DotProduct((Vector3D)p, axis);
}
