/*
 * Writes a scene out as a Rhino .3dm model and reuses the previous run's file when one is given,
 * so kept objects stay in place. Build converts existing geometry to the run's output units,
 * deletes the owned objects the change list does not keep, and adds fresh solids for the rest.
 * Each solid is tagged so GetObjectId can match it on a later run. It then saves scene.json, a
 * preview STL and one PNG per camera. All work runs synchronously, and the returned task is
 * already complete.
 */
using System.IO;
using System.Text.Json;

namespace ElviTia;

public static class RhinoRunner
{
    public static Task Build(Scene scene, string run, string renders, string? previous, CancellationToken token)
    {
        scene.Validate();
        token.ThrowIfCancellationRequested();
        // Only box, cylinder and sphere kinds can be written, so assets and textures are refused
        // before any directory or file is touched.
        if (scene.Objects.Any(o => o.Kind == "asset" || o.TextureId != "")) throw new InvalidDataException("Rhino .3dm currently supports generated geometry only; remove selected model and texture assets.");
        Directory.CreateDirectory(run); Directory.CreateDirectory(renders);
        var file = previous is null ? new Rhino.FileIO.File3dm() : Rhino.FileIO.File3dm.Read(previous) ?? throw new IOException("Could not read previous Rhino .3dm file.");
        var units = OutputUnits.Read(run); var unit = units.Name switch { "Centimeters" => Rhino.UnitSystem.Centimeters, "Meters" => Rhino.UnitSystem.Meters, "Inches" or "Feet / Inches" => Rhino.UnitSystem.Inches, "Feet" => Rhino.UnitSystem.Feet, _ => Rhino.UnitSystem.Millimeters };
        if (previous is not null && file.Settings.ModelUnitSystem != unit)
        {
            var scale = Rhino.RhinoMath.UnitScale(file.Settings.ModelUnitSystem, unit);
            // Each object is copied, scaled about the origin and re-added in place of the
            // original. The list is materialized first because the table changes inside the loop.
            foreach (var (g, a, id) in file.Objects.Where(o => o.Geometry != null).Select(o => (o.Geometry.Duplicate(), o.Attributes.Duplicate(), o.Id)).ToArray()) if (!g.Transform(Rhino.Geometry.Transform.Scale(Rhino.Geometry.Point3d.Origin, scale)) || !file.Objects.Delete(id) || file.Objects.Add(g, a) == Guid.Empty) throw new IOException("Could not convert existing Rhino geometry units.");
        }
        file.Settings.ModelUnitSystem = unit;
        var changes = ObjectChanges.Read(run); var keep = changes.KeepIds.ToHashSet();
        if (previous is not null)
            foreach (var id in file.Objects.Where(o => o.Attributes.GetUserString("ElviTia") == "owned" && !keep.Contains(GetObjectId(o)) && (changes.PreviousIds.Length == 0 || changes.PreviousIds.Contains(GetObjectId(o)))).Select(o => o.Id).ToArray()) file.Objects.Delete(id);
        foreach (var o in scene.Objects)
        {
            if (keep.Contains(o.Id)) continue;
            token.ThrowIfCancellationRequested();
            // Scene values are millimetres, and dividing by MillimetersPerUnit gives model units:
            // a factor of 10 turns 2500 into 250.
            var p = o.Position.Select(v => v / units.MillimetersPerUnit).ToArray(); var size = o.Size.Select(v => v / units.MillimetersPerUnit).ToArray();
            // Each solid is built with its base on z = 0 and centred on x and y, which matches the
            // box that RayEnter tests.
            var solid = o.Kind switch
            {
                "box" => Rhino.Geometry.Brep.CreateFromBox(new Rhino.Geometry.BoundingBox(new Rhino.Geometry.Point3d(-size[0] / 2, -size[1] / 2, 0), new Rhino.Geometry.Point3d(size[0] / 2, size[1] / 2, size[2]))),
                "cylinder" => Rhino.Geometry.Brep.CreateFromCylinder(new(new(Rhino.Geometry.Plane.WorldXY, 1), size[2]), true, true),
                "sphere" => Rhino.Geometry.Brep.CreateFromSphere(new(Rhino.Geometry.Point3d.Origin, 1)),
                _ => throw new InvalidDataException("Unsupported Rhino geometry kind.")
            } ?? throw new InvalidDataException("Rhino could not make a solid.");
            // The unit-radius circle is stretched to half the width and depth, giving an elliptic
            // cylinder of full size.
            if (o.Kind == "cylinder") { var x = Rhino.Geometry.Transform.Identity; x.M00 = size[0] / 2; x.M11 = size[1] / 2; if (!solid.Transform(x)) throw new InvalidDataException("Rhino cylinder scaling failed."); }
            // The unit sphere is scaled to the half sizes and then lifted by half the height, so
            // its base sits on z = 0.
            if (o.Kind == "sphere") { var x = Rhino.Geometry.Transform.Identity; x.M00 = size[0] / 2; x.M11 = size[1] / 2; x.M22 = size[2] / 2; if (!solid.Transform(x) || !solid.Transform(Rhino.Geometry.Transform.Translation(0, 0, size[2] / 2))) throw new InvalidDataException("Rhino sphere scaling failed."); }
            // Rotations turn about the world origin in X, Y, Z order, and only then does
            // translation move the solid into place.
            for (var axis = 0; axis < 3; axis++) if (Math.Abs(o.Rotation[axis]) > .001) { var a = axis == 0 ? Rhino.Geometry.Vector3d.XAxis : axis == 1 ? Rhino.Geometry.Vector3d.YAxis : Rhino.Geometry.Vector3d.ZAxis; if (!solid.Transform(Rhino.Geometry.Transform.Rotation(o.Rotation[axis] * Math.PI / 180, a, Rhino.Geometry.Point3d.Origin))) throw new InvalidDataException("Rhino rotation failed."); }
            if (!solid.Transform(Rhino.Geometry.Transform.Translation(p[0], p[1], p[2]))) throw new InvalidDataException("Rhino placement failed.");
            var attr = new Rhino.DocObjects.ObjectAttributes { Name = "AAI_" + o.Id, ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject, ObjectColor = System.Drawing.Color.FromArgb((int)o.Color[0], (int)o.Color[1], (int)o.Color[2]) };
            // The deletion filter and GetObjectId read these strings on the next run.
            attr.SetUserString("ElviTia", "owned"); attr.SetUserString("AAI_ObjectId", o.Id);
            if (file.Objects.Add(solid, attr) == Guid.Empty) throw new IOException("Rhino failed to add " + o.Id);
        }
        var path = Path.Combine(run, "model.3dm");
        // A failed write, a missing file or an empty file all count as failure.
        if (!file.Write(path, 8) || !File.Exists(path) || new FileInfo(path).Length == 0) throw new IOException("Rhino .3dm save failed.");
        Json.Save(Path.Combine(run, "scene.json"), scene);
        // A failed preview STL does not stop the build, and its message is written beside it
        // instead.
        try { DesignMesh.Save(scene, Path.Combine(run, "preview.stl")); } catch (Exception exception) { File.WriteAllText(Path.Combine(run, "preview.stl.error.txt"), exception.Message); }
        for (var i = 0; i < scene.Cameras.Count; i++) ScenePreview.Save(scene, Path.Combine(renders, $"view-{i + 1:00}.png"), i, "RHINO .3DM");
        return Task.CompletedTask;
    }
    internal static string GetObjectId(Rhino.FileIO.File3dmObject obj)
    {
        var value = obj.Attributes.GetUserString("AAI_ObjectId");
        // The user string wins. Otherwise the name after the AAI_ prefix is used, or an empty
        // string if there is neither.
        return string.IsNullOrEmpty(value) ? (obj.Attributes.Name.StartsWith("AAI_") ? obj.Attributes.Name[4..] : "") : value;
    }
}
