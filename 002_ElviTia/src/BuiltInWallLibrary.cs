/*
 * Turns catalog entries of wall-mounted items into groups of coloured boxes and spheres, and
 * places those groups on a chosen wall face of a scene. Parts builds each item in local
 * coordinates: x runs sideways from the item's centre, y is depth off the wall, and z is height
 * above the item's bottom. Create checks the request against the face, its openings and nearby
 * objects, then maps the parts into world space on a copy of the scene. ValidateAddition checks
 * that only new, grouped objects were added. Suggest searches a grid of positions and keeps the
 * first one that Create accepts.
 */
using System.IO;
using System.Text.Json;

namespace ElviTia;

/// <summary>Starter wall library. Deterministic bundled geometry avoids any external network/model download.</summary>
public static class BuiltInWallLibrary
{
    /// <summary>
    /// Read from the application's base directory, so the JSON file has to be deployed alongside
    /// the binaries.
    /// </summary>
    internal static readonly string CatalogPath = Path.Combine(AppContext.BaseDirectory, "BuiltInLibrary", "wall-items.json");
    /// <summary>
    /// The catalog is parsed once, on first use, and every later call to Items returns that same
    /// list instance.
    /// </summary>
    private static readonly Lazy<List<WallLibraryItem>> Catalog = new(() => Json.Read<List<WallLibraryItem>>(CatalogPath));
    public static List<WallLibraryItem> Items() => Catalog.Value;

    /// <summary>
    /// Each call to the local helpers adds one part and numbers its Id from the current list count,
    /// so ids run id_0, id_1 and so on, in creation order.
    /// </summary>
    public static List<SceneObject> Parts(WallLibraryItem item, double w, double h, string id)
    {
        var parts = new List<SceneObject>();
        double[] white = [235, 233, 226], dark = [45, 46, 43], wood = [146, 104, 65], gold = [184, 145, 75];
        // The arguments come in the order x, z, then width, height, depth, then y, while Position
        // is stored as {x, y, z} and Size as {width, depth, height}. Every size is raised to at
        // least 1.
        void box(string label, double x, double z, double width, double height, double depth, double y, double[] color, string kind = "box")
        {
            // AC units and wall fans are tagged "furniture", and every other category
            // "decorative_prop". All parts share AssemblyId = id, which ValidateAddition requires.
            parts.Add(new SceneObject { Id = id + "_" + parts.Count, AssemblyId = id, AssemblyName = item.Category + " · " + item.Name, Label = item.Category + " · " + label, Category = item.Category is "AC" or "Wall fan" ? "furniture" : "decorative_prop", Kind = kind, Position = new[] { x, y, z }, Size = new[] { Math.Max(1, width), Math.Max(1, depth), Math.Max(1, height) }, Rotation = new double[3], Color = color });
        }
        void sphere(string label, double x, double z, double size, double depth, double y, double[] color) => box(label, x, z, size, size, depth, y, color, "sphere");
        // x and z give the frame's centre, and the canvas starts at z - fh/2. For example, with fw
        // = 400 and fh = 300 the margin is min(24, 37.5) = 24, which leaves an inner field of 352
        // × 252.
        void framed(double x, double z, double fw, double fh, bool photo)
        {
            // The margin is capped at 24 and never exceeds an eighth of the shorter side, so small
            // frames keep an inner field.
            double margin = Math.Min(24, Math.Min(fw, fh) / 8), top = z - fh / 2;
            box("canvas", x, top, fw, fh, 12, 10, white);
            box("frame left", x - fw / 2 + margin / 2, top, margin, fh, 28, 18, dark);
            box("frame right", x + fw / 2 - margin / 2, top, margin, fh, 28, 18, dark);
            box("frame bottom", x, top, fw, margin, 28, 18, dark);
            box("frame top", x, top + fh - margin, fw, margin, 28, 18, dark);
            double mw = fw - 2 * margin, mh = fh - 2 * margin;
            box(photo ? "photo mat" : "art field", x, top + margin, mw, mh, 4, 19, photo ? white : [205, 184, 147]);
            sphere(photo ? "portrait motif" : "abstract sun", x - mw * .15, top + margin + mh * .4, Math.Min(mw * .45, mh * .35), 3, 23, gold);
            box("abstract lower field", x + mw * .08, top + margin + mh * .08, mw * .65, mh * .28, 3, 24, [83, 112, 102]);
        }
        switch (item.Category)
        {
            case "AC":
                box("body", 0, 0, w, h, item.Depth, item.Depth / 2, item.Variant == 2 ? dark : white);
                box("front cover", 0, h * .25, w * .97, h * .71, 18, item.Depth + 5, item.Variant == 2 ? [70, 73, 72] : [247, 245, 239]);
                box("air outlet", 0, h * .08, w * .87, h * .13, 8, item.Depth + 15, [30, 35, 35]);
                // Four blades are spaced 0.027·h apart, starting at 0.09·h.
                for (int i = 0; i < 4; i++) box("outlet blade", 0, h * (.09 + i * .027), w * .86, 3, 12, item.Depth + 21, [125, 128, 122]);
                box("status display", w * .34, h * .43, w * .08, h * .075, 3, item.Depth + 17, [100, 165, 164]);
                break;
            case "Wall fan":
                box("wall bracket", 0, 0, w * .22, h * .22, 50, 25, dark);
                box("support", 0, h * .12, w * .1, h * .35, 50, item.Depth * .4, white);
                sphere("motor housing", 0, h - w, w * .82, 110, item.Depth * .5, white);
                sphere("guard back", 0, h - w, w, 30, item.Depth * .85, dark);
                sphere("guard interior", 0, h - w + w * .05, w * .9, 22, item.Depth * .9, [183, 193, 190]);
                int blades = item.Variant == 0 ? 3 : 5;
                // Blade centres sit evenly around a circle of radius 0.2·w: 3 blades for variant
                // 0, otherwise 5.
                for (int i = 0; i < blades; i++) { double a = i * 2 * Math.PI / blades; sphere("blade", Math.Cos(a) * w * .2, h - w * .5 + Math.Sin(a) * w * .2 - w * .16, w * .32, 12, item.Depth * .96, [80, 95, 99]); }
                sphere("hub", 0, h - w * .58, w * .16, 20, item.Depth, dark);
                // Each bar's length is the chord of a circle of radius 0.47·w at offset x. At i =
                // ±4, x = 0.38·w and the bar is about 0.553·w long. Max(0, …) keeps the square
                // root from a negative input.
                for (int i = -4; i <= 4; i++) { double x = i * w * .095, half = 2 * Math.Sqrt(Math.Max(0, Math.Pow(w * .47, 2) - x * x)); box("grille bar", x, h - w * .5 - half / 2, 3, half, 4, item.Depth + 15, white); }
                break;
            case "Painting":
            case "Photo frames":
                // Each frame entry holds fractions of the item size: centre x (0.5 is the middle),
                // centre z, width and height.
                foreach (double[] f in item.Frames) framed((f[0] - .5) * w, f[1] * h, f[2] * w, f[3] * h, item.Category == "Photo frames"); break;
            case "Louvers":
                double[] louver = item.Variant switch { 1 => [91, 61, 42], 2 => dark, _ => wood }; box("backing", 0, 0, w, h, 8, 4, [55, 49, 43]);
                // For example, w = 1000 gives (int)(1000/42) = 23 slats with a pitch of about
                // 43.5, or 14 slats for variant 3. The count is clamped to between 3 and 60.
                int count = Math.Clamp((int)(w / (item.Variant == 3 ? 70 : 42)), 3, 60); double pitch = w / count;
                for (int i = 0; i < count; i++) box("slat", -w / 2 + pitch * (i + .5), 0, pitch * (item.Variant == 3 && i % 2 == 0 ? .8 : .56), h, item.Depth, 8 + item.Depth / 2, louver);
                break;
            case "Mural":
                box("mural backing", 0, 0, w, h, 10, 5, [211, 196, 171]); sphere("round relief", -w * .18, h * .24, Math.Min(w * .6, h * .7), 15, 17, item.Variant == 1 ? gold : [168, 112, 80]);
                for (int i = 0; i < 5; i++) box("relief stripe", w * (.05 + i * .085), h * .12, w * .045, h * (.7 - i * .08), 10, 25, item.Variant == 2 ? dark : [77, 106, 99]);
                break;
            case "Artifacts":
                int pieces = item.Variant == 1 ? 2 : 1; box("display shelf", 0, 0, w, 28, item.Depth, item.Depth / 2, wood);
                // With two pieces, the offsets are -0.19·w and +0.19·w. With one piece, it sits at
                // x = 0.
                for (int i = 0; i < pieces; i++) { double x = (i - (pieces - 1) / 2.0) * w * .38; box("sculpture base", x, 28, w * .22, h * .1, item.Depth * .65, item.Depth * .6, dark); sphere("sculpture", x, h * .13, Math.Min(h * .66, w * .36), item.Depth * .6, item.Depth * .6, gold); box("sculpture neck", x, h * .62, w * .09, h * .2, item.Depth * .35, item.Depth * .6, white); }
                break;
            case "Wall lamps":
                box("mount", 0, h * .3, w * .28, h * .4, 20, 10, dark);
                if (item.Variant == 0) box("up down housing", 0, 0, w * .58, h, item.Depth, item.Depth * .55, dark);
                else { box("arm", 0, h * .4, w * .8, 18, item.Depth * .6, item.Depth * .45, gold); int shades = item.Variant == 2 ? 2 : 1; for (int i = 0; i < shades; i++) sphere("globe", (i - (shades - 1) / 2.0) * w * .6, h * .25, Math.Min(w * .6, h * .6), item.Depth, item.Depth * .6, white); }
                break;
            case "Wall clock":
                box("clock rim", 0, 0, w, h, item.Depth, item.Depth / 2, dark, item.Variant == 0 ? "sphere" : "box");
                box("clock face", 0, h * .04, w * .92, h * .92, 8, item.Depth, white, item.Variant == 0 ? "sphere" : "box");
                box("hour hand", w * .12, h * .49, w * .27, 8, 3, item.Depth + 6, dark); box("minute hand", 0, h * .49, 7, h * .32, 3, item.Depth + 7, dark);
                break;
            case "Wall shelves":
                int shelves = item.Variant == 0 ? 1 : 3;
                // A single shelf takes the full width. With three, they alternate -0.12·w,
                // +0.12·w, -0.12·w and are stacked from z = 0 up to h - 28.
                for (int i = 0; i < shelves; i++) box("floating shelf", shelves == 1 ? 0 : (i % 2 == 0 ? -1 : 1) * w * .12, shelves == 1 ? 0 : i * (h - 28) / 2, shelves == 1 ? w : w * .75, 28, item.Depth, item.Depth / 2, wood);
                break;
            default: throw new IOException("Unknown built-in library category.");
        }
        return parts;
    }

    public static WallFace Face(Scene scene, string id)
    {
        // Identity is ensured on a copy, so the caller's scene is not modified. If more than one
        // face matches the id, SingleOrDefault throws InvalidOperationException rather than
        // IOException.
        Scene s = OpeningGeometry.Copy(scene); WallIdentity.Ensure(s);
        return WallFaces.All(s).SingleOrDefault(f => f.Id == id) ?? throw new IOException("Wall face changed. Select the wall again.");
    }

    public static Scene Create(Scene source, WallLibraryRequest request)
    {
        // Single throws if the id matches no catalog item, or more than one.
        var item = Items().Single(i => i.Id == request.ItemId);
        var face = request.BoundFace is null ? Face(source, request.FaceId) : FaceTextureEdit.Resolve(source, request.BoundFace);
        var area = face.Area ?? throw new IOException("This wall has no usable surface.");
        double width = request.Width, height = request.Height, bottom = request.Bottom, along = request.Along;
        // Dimensions are in millimetres. Width must lie between 100 and 10000 and height between
        // 40 and 10000.
        if (new[] { width, height, bottom, along }.Any(v => !double.IsFinite(v)) || width < 100 || height < 40 || width > 10000 || height > 10000) throw new IOException("Enter valid dimensions (minimum width 4 inches, height 2 inches).");
        double left = along - width / 2, right = along + width / 2, top = bottom + height;
        // A 10 mm clearance is required from every edge of the face area.
        if (left < area.StartMm + 10 || right > area.EndMm - 10 || bottom < area.BottomMm + 10 || top > area.TopMm - 10) throw new IOException("This item does not fit inside the selected wall face. Reduce its size or adjust its position.");
        // Interval overlap on both axes, widened by the same 10 mm clearance.
        if (area.Openings.Any(o => left < o.EndMm + 10 && right > o.StartMm - 10 && bottom < o.TopMm + 10 && top > o.BottomMm - 10)) throw new IOException("This position covers a door/window opening. Adjust the position or size.");
        // The tangent is the normal rotated by -90°. For example, normal (0, 1) gives tangent (1,
        // 0).
        double[] normal = face.Normal, tangent = [normal[1], -normal[0]];
        foreach (SceneObject other in source.Objects.Where(o => !face.ObjectIds.Contains(o.Id)))
        {
            // Objects belonging to this face are skipped. The others are measured by projecting
            // their corners onto the normal and tangent.
            var corners = WallFaceSections.Corners(other); double otherNear = corners.Min(p => p.X * normal[0] + p.Y * normal[1]);
            // An object counts only if its depth range overlaps the slab from 2 mm past the wall
            // surface to 50 mm beyond the item's depth.
            if (corners.Max(p => p.X * normal[0] + p.Y * normal[1]) <= area.SurfaceMm + 2 || otherNear >= area.SurfaceMm + item.Depth + 50) continue;
            // Here start is the maximum projection and end the minimum, so the test below is an
            // ordinary interval overlap with 10 mm clearance.
            double start = corners.Max(p => p.X * tangent[0] + p.Y * tangent[1]), end = corners.Min(p => p.X * tangent[0] + p.Y * tangent[1]);
            if (left < start + 10 && right > end - 10 && bottom < corners.Max(p => p.Z) + 10 && top > corners.Min(p => p.Z) - 10) throw new IOException("That space is occupied by " + other.Label + ". Adjust the position or choose another wall area.");
        }
        // The heading is the tangent's angle in degrees. For example, tangent (0, -1) gives -90.
        Scene result = OpeningGeometry.Copy(source); double headingDegrees = Math.Atan2(tangent[1], tangent[0]) * 180 / Math.PI;
        foreach (SceneObject part in Parts(item, width, height, request.Id))
        {
            // Local x is subtracted from along, so positive local x lands toward lower tangent
            // values. Every part sits 5 mm proud of the surface.
            double tangentOffset = along - part.Position[0], normalOffset = area.SurfaceMm + 5 + part.Position[1];
            part.Position = [tangent[0] * tangentOffset + normal[0] * normalOffset, tangent[1] * tangentOffset + normal[1] * normalOffset, bottom + part.Position[2]];
            part.Rotation = [0, 0, headingDegrees]; result.Objects.Add(part);
        }
        ValidateAddition(source, result); return result;
    }

    /// <summary>
    /// Validate runs first, so an invalid result fails before the comparison.
    /// </summary>
    public static void ValidateAddition(Scene source, Scene result)
    {
        result.Validate(); Scene normalized = OpeningGeometry.Copy(result);
        // Added objects are those whose ids were not present in the source.
        var old = source.Objects.Select(o => o.Id).ToHashSet(); var added = normalized.Objects.Where(o => !old.Contains(o.Id)).ToList();
        if (added.Count == 0 || added.Any(o => string.IsNullOrEmpty(o.AssemblyId))) throw new IOException("Library item must be a complete grouped object.");
        normalized.Objects.RemoveAll(o => !old.Contains(o.Id));
        // Once the added objects are removed, the JSON of the remainder must equal the source's,
        // so any edit to an existing object is rejected.
        if (Json.Encode(normalized) != Json.Encode(source)) throw new IOException("Library placement changed existing model objects.");
    }

    public static WallLibraryRequest Suggest(Scene source, WallFace face, WallLibraryItem item)
    {
        // The suggested size is shrunk so it leaves at least 20 mm on each side of the face area.
        var area = face.Area!; var req = new WallLibraryRequest { BoundFace = face, FaceId = face.Id, ItemId = item.Id, Width = Math.Min(item.Width, area.WidthMm - 40), Height = Math.Min(item.Height, area.TopMm - area.BottomMm - 40) };
        // The upper bound is raised to at least the lower bound, so Clamp does not throw when the
        // item nearly fills the face's height.
        req.Bottom = Math.Clamp(area.BottomMm + item.Bottom, area.BottomMm + 20, Math.Max(area.BottomMm + 20, area.TopMm - req.Height - 20));
        double center = (area.StartMm + area.EndMm) / 2;
        // The centre is tried first, then 11 evenly spaced positions. For example, with a face
        // from 0 to 3000 and width 800, these run from 420 to 2580 in steps of 216.
        IEnumerable<double> horizontal = new[] { center }.Concat(Enumerable.Range(0, 11).Select(i => area.StartMm + req.Width / 2 + 20 + (area.WidthMm - req.Width - 40) * i / 10));
        // The preferred bottom is tried first, then 9 evenly spaced heights, for up to 120 trial
        // placements in total.
        foreach (double y in new[] { req.Bottom }.Concat(Enumerable.Range(0, 9).Select(i => area.BottomMm + 20 + (area.TopMm - area.BottomMm - req.Height - 40) * i / 8)))
            foreach (double x in horizontal)
            {
                req.Along = x; req.Bottom = y;
                // Only IOException means a position was rejected. Any other exception propagates
                // out of Suggest.
                try { Create(source, req); return req; } catch (IOException) { }
            }
        // If no position passes, the centred default is returned without checking it again.
        req.Along = center; req.Bottom = Math.Clamp(area.BottomMm + item.Bottom, area.BottomMm + 20, Math.Max(area.BottomMm + 20, area.TopMm - req.Height - 20));
        return req;
    }
}
