/*
 * Restyles the handles on base kitchen cabinet fronts. Apply first refreshes each kitchen bay's
 * front snapshot on a copy of the scene. It then finds opaque shutter, door and drawer front
 * boxes, removes their old handle parts, resets each front's height for the chosen profile relief
 * and adds new box parts for the handle. For recessed profiles, RecessHobBodies then trims hob
 * bodies that reach into the recess, and the scene is validated before it is returned.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;

namespace ElviTia;

public static class BaseKitchenHandles
{
    public static readonly string[] Styles = ["Bar handle", "Edge profile", "C-profile recessed", "G-profile recessed", "J-profile recessed", "Knob", "Handleless"];

    /// <summary>
    /// A base part needs a non-empty assembly id and "base" or "lower" in its id or name. Names
    /// mentioning upper, loft, tall or pantry are excluded even when they also match.
    /// </summary>
    public static bool IsBase(SceneObject o) => o.AssemblyId.Length > 0 && Regex.IsMatch(o.AssemblyId + " " + o.AssemblyName, "(?i)base|lower") && !Regex.IsMatch(o.AssemblyName, "(?i)upper|loft|tall|pantry");

    public static Scene Apply(Scene source, string style)
    {
        if (!Styles.Contains(style)) throw new IOException("Choose a base cabinet handle style.");
        var result = OpeningGeometry.Copy(source);
        // Bays are resolved from the untouched source through each group's first member. Every
        // object in the bay gets its own deserialized copy of the bay front, keeping the original
        // front id, so no two objects share one front instance.
        foreach (var group in source.Objects.Where(o => IsBase(o) && o.KitchenBayKey.Length > 0).GroupBy(o => o.KitchenBayKey))
        {
            var bay = LocalKitchenLibrary.Resolve(source, group.First().Id);
            foreach (var o in result.Objects.Where(o => o.KitchenBayKey == group.Key))
            {
                o.KitchenBayFront = System.Text.Json.JsonSerializer.Deserialize<SceneObject>(Json.Encode(bay.Front), Json.Options)!;
                o.KitchenBayFront.Id = group.First().KitchenBayFront!.Id;
                o.KitchenPartStamp = Json.Encode(new[] { o.Position, o.Size, o.Rotation });
            }
        }
        // Re-copying lets the later bay lookups and face selection see the refreshed fronts.
        source = OpeningGeometry.Copy(result);
        var faces = source.Objects.Where(o => IsBase(o) && LocalKitchenLibrary.IsFront(o) && o.Kind == "box" && o.Opacity >= .99 && Regex.IsMatch(o.Label, "(?i)shutter|door|drawer.*front|local front") && !Regex.IsMatch(o.Label, "(?i)internal|glass|frame|handle|grip")).ToArray();
        if (faces.Length == 0) throw new IOException("No base cabinet shutter fronts were found. Select a modeled base cabinet.");
        var assemblies = faces.Select(o => o.AssemblyId).ToHashSet();
        var keys = faces.Select(o => o.KitchenBayKey).Where(k => k.Length > 0).ToHashSet();
        // Old handles go only in assemblies owning a selected face, and only when unkeyed or in an
        // affected bay. Basket and pull-out labels survive even though "pull" matches.
        result.Objects.RemoveAll(o => assemblies.Contains(o.AssemblyId) && (o.KitchenBayKey.Length == 0 || keys.Contains(o.KitchenBayKey)) && Regex.IsMatch(o.Label + " " + o.Id, "(?i)handle|knob|grip|\\bpull\\b") && !Regex.IsMatch(o.Label, "(?i)basket|pull.out"));
        foreach (var face in faces)
        {
            var bay = LocalKitchenLibrary.Resolve(source, face.Id);
            // Handles run along the longer side: the angle gains 90 degrees when Y size exceeds X.
            var Angle = face.Rotation[2] * Math.PI / 180 + (face.Size[1] > face.Size[0] ? Math.PI / 2 : 0);
            int index = 0;
            // Adding back the relief already applied recovers the original top edge, so restyling
            // again measures from the same height.
            double z = face.Position[2] + face.Size[2] + face.ProfileHandleRelief;
            void AddHandlePart(double elevation, double width, double depth, double height, double outward)
            {
                // Each id is 16 hex characters of the face id's SHA-256 hash plus a running index,
                // so a face yields the same handle ids on every run.
                var o = new SceneObject { Id = $"base_handle_{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(face.Id))).Substring(0, 16).ToLowerInvariant()}_{index++}", Label = "Base cabinet handle - " + style, Category = "furniture", Kind = "box", AssemblyId = face.AssemblyId, AssemblyName = face.AssemblyName, KitchenBayKey = face.KitchenBayKey, KitchenBayFront = face.KitchenBayKey.Length > 0 ? System.Text.Json.JsonSerializer.Deserialize<SceneObject>(Json.Encode(face.KitchenBayFront), Json.Options) : null, Position = [face.Position[0] - outward * bay.Nx, face.Position[1] - outward * bay.Ny, elevation], Size = [width, depth, height], Rotation = [0, 0, Angle * 180 / Math.PI], Color = [150, 155, 155] };
                if (o.KitchenBayFront is not null) { o.KitchenBayFront.KitchenBayKey = ""; o.KitchenBayFront.KitchenPartStamp = ""; o.KitchenBayFront.KitchenBayFront = null; o.KitchenPartStamp = Json.Encode(new[] { o.Position, o.Size, o.Rotation }); }
                result.Objects.Add(o);
            }
            var length = Math.Max(face.Size[0], face.Size[1]);
            // Height taken off the top is 6 for Edge profile, 26 for recessed profiles and 0
            // otherwise.
            double relief = style == "Edge profile" ? 6 : style.Contains("recessed") ? 26 : 0;
            var front = result.Objects.Single(o => o.Id == face.Id);
            // Example: a 700 high front with relief 0 becomes 674 for a recessed style, and
            // restyling it later as Bar handle restores 700.
            front.Size[2] = face.Size[2] + face.ProfileHandleRelief - relief;
            front.ProfileHandleRelief = relief;
            if (front.Size[2] < 80) throw new IOException("This shutter is too short for the selected profile.");
            if (front.KitchenBayFront is not null) front.KitchenPartStamp = Json.Encode(new[] { front.Position, front.Size, front.Rotation });
            if (style == "Handleless") continue;
            // A bar is half the longer side, capped at 150, so a 600 front gets 150 and a 200
            // front gets 100. Profile offsets are half the front thickness minus an inset, which
            // places each part relative to a front surface rather than its centre.
            if (style == "Bar handle") AddHandlePart(z - 30, Math.Min(150, length * .5), 12, 8, 24);
            else if (style == "Knob") AddHandlePart(z - 32, 16, 16, 16, 24);
            else { double bottom = Math.Min(face.Size[0], face.Size[1]) / 2, w = length; if (style == "Edge profile") { AddHandlePart(z - 5, w, 18, 2, bottom - 9); AddHandlePart(z - 5, w, 2, 5, bottom - 17); } else { AddHandlePart(z - 24, w, 3, 24, bottom - 12.5); AddHandlePart(z - 24, w, 14, 3, bottom - 7); if (style != "J-profile recessed") AddHandlePart(z - 3, w, 14, 3, bottom - 7); if (style == "G-profile recessed") AddHandlePart(z - 8, w, 3, 8, bottom - 1.5); } }
        }
        if (style.Contains("recessed")) RecessHobBodies(result, faces);
        result.BaseKitchenHandle = style;
        result.Validate();
        return result;
    }

    /// <summary>
    /// Trims hob body boxes that overlap the 26 high band under a face's top edge, lie within the
    /// bay width and extend at least 100 past the recess plane along the bay normal.
    /// </summary>
    static void RecessHobBodies(Scene scene, SceneObject[] faces)
    {
        foreach (var face in faces)
        {
            var bay = LocalKitchenLibrary.Resolve(scene, face.Id);
            double z = face.Position[2] + face.Size[2] + face.ProfileHandleRelief;
            // The recess plane is 15 minus half the front thickness, so an 18 thick front gives 6.
            double recess = 14 - Math.Min(face.Size[0], face.Size[1]) / 2 + 1;
            foreach (var hob in scene.Objects.Where(o => o.Kind == "box" && Regex.IsMatch(o.Label, "(?i)\\bhob\\b.*\\b(body|housing)\\b") && !Regex.IsMatch(o.Label, "(?i)surface|burner|glass")))
            {
                var corners = WallFaceSections.Corners(hob);
                if (corners.Max(p => p.Z) <= z - 26 || corners.Min(p => p.Z) >= z) continue;
                double ProjectOnBayWidth(Point3D p) => (p.X - face.Position[0]) * bay.Ux + (p.Y - face.Position[1]) * bay.Uy;
                double ProjectOnBayNormal(Point3D p) => (p.X - face.Position[0]) * bay.Nx + (p.Y - face.Position[1]) * bay.Ny;
                if (corners.Max(ProjectOnBayWidth) <= -bay.Width / 2 || corners.Min(ProjectOnBayWidth) >= bay.Width / 2) continue;
                double min = corners.Min(ProjectOnBayNormal), max = corners.Max(ProjectOnBayNormal);
                if (min >= recess || max < recess + 100) continue;
                double a = hob.Rotation[2] * Math.PI / 180;
                double alignment = Math.Abs(Math.Cos(a) * bay.Nx + Math.Sin(a) * bay.Ny);
                // Only hobs square to the bay are trimmed. Axis 0 is used when the hob's X axis
                // lies along the normal.
                if (alignment > .001 && alignment < .999) continue;
                var axis = alignment > .999 ? 0 : 1;
                // Shrinking by the cut and moving the centre half of it along the normal shifts
                // only the near side to the plane. For example, min -50 with recess 6 gives a cut
                // of 56.
                double cut = recess - min;
                hob.Size[axis] -= cut;
                hob.Position[0] += bay.Nx * cut / 2;
                hob.Position[1] += bay.Ny * cut / 2;
            }
        }
    }
}
