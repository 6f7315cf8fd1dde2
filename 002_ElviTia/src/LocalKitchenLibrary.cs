/*
 * Turns one clicked flat cabinet shutter into a generated local interior, such as drawers,
 * baskets, shelves, glass or rolling fronts, or a tall appliance stack, and dispatches other
 * kitchen edit requests to their own editors. Resolve builds a Bay frame from the shutter and its
 * assembly: a width direction, a depth direction into the carcass, and the opening's width,
 * height, bottom and usable depth. Targets picks the existing parts the design replaces, and
 * CreateCore removes them from a copied scene and adds boxes placed in the Bay frame. Every
 * generated box carries the bay key, a stripped copy of the original shutter and a stamp of its
 * position, size and rotation. A later Resolve reads these to restore the original shutter and to
 * accept only whole-group moves. Validate reruns Create and compares the encoded scenes.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;
namespace ElviTia;

public static class LocalKitchenLibrary
{
    /// <summary>
    /// Matches either a part from an earlier local design (it carries a stored front) or a plain
    /// box. The box must have no wall code, outline or profile, and no tilt about X or Y. It must
    /// be at most 50 thick in one plan dimension, at least 120 in the other and at least 80 tall,
    /// and its label or id must match a shutter word. Example: size [600, 18, 700] labelled "Base
    /// door" passes; the same box with rotation [5, 0, 0] fails.
    /// </summary>
    public static bool IsFront(SceneObject o) => o.KitchenBayFront != null || (o.Kind == "box" && o.WallCode.Length == 0 && o.PlanOutline.Length == 0 && o.Profile.Length == 0 && o.Size.Length == 3 && o.Rotation.Length == 3 && Math.Abs(o.Rotation[0]) < 0.001 && Math.Abs(o.Rotation[1]) < 0.001 && Math.Min(o.Size[0], o.Size[1]) <= 50 && Math.Max(o.Size[0], o.Size[1]) >= 120 && o.Size[2] >= 80 && Regex.IsMatch(o.Label + " " + o.Id, "shutter|door|drawer.*front|front.*panel|local front", RegexOptions.IgnoreCase));
    /// <summary>
    /// Keeps scene order. Selected ids that name no object, or name a non-front, are skipped
    /// without error.
    /// </summary>
    public static SceneObject[] Fronts(Scene scene, string[] selected) => scene.Objects.Where(o => selected.Contains(o.Id) && IsFront(o)).ToArray();

    /// <summary>
    /// Every failure is an IOException whose message is shown to the user. The result is the frame
    /// that Targets and CreateCore use to place parts.
    /// </summary>
    public static Bay Resolve(Scene scene, string id)
    {
        // SingleOrDefault also throws if two objects share the id.
        var front = scene.Objects.SingleOrDefault(o => o.Id == id) ?? throw new IOException("Select a cabinet shutter first.");
        if (!IsFront(front)) throw new IOException("Click one flat cabinet shutter. A complete run or imported mesh cannot be converted.");
        // Read from the clicked object before front may be swapped for a copy. This key links all
        // parts generated by one earlier local design.
        var localKey = front.KitchenBayKey;
        // A plain shutter shortened for a profile handle is deep-copied by a JSON round trip so
        // the scene object is not changed. The relief is then added back so the full opening
        // height is used. Example: height 694 with relief 26 becomes 720.
        if (front.KitchenBayFront == null && front.ProfileHandleRelief > 0)
        {
            front = JsonSerializer.Deserialize<SceneObject>(Json.Encode(front), Json.Options)!;
            front.Size[2] += front.ProfileHandleRelief;
            front.ProfileHandleRelief = 0;
        }
        if (front.KitchenBayFront != null)
        {
            // Design the persisted shutter, not its visual top handle.
            var persisted = JsonSerializer.Deserialize<SceneObject>(Json.Encode(front.KitchenBayFront), Json.Options)!;
            // Rebuilding runs only when some part of this bay has moved or changed since its stamp
            // was written. An untouched group uses the stored front as it is.
            if (scene.Objects.Any(o => o.KitchenBayKey == localKey && o.AssemblyId == front.AssemblyId && o.KitchenPartStamp != Json.Encode(new[] { o.Position, o.Size, o.Rotation })))
            {
                double[]? delta = null;
                // An empty local key matches no parts, so the throw on the next line follows.
                var parts = scene.Objects.Where(o => localKey.Length > 0 && o.KitchenBayKey == localKey && o.AssemblyId == front.AssemblyId).ToArray();
                if (parts.Length == 0) throw new IOException("The cabinet bounds are incomplete. Select the complete cabinet group.");
                foreach (var part in parts)
                {
                    double[][]? stamp;
                    // A stamp that cannot be parsed becomes null, and the check below rejects it.
                    try { stamp = JsonSerializer.Deserialize<double[][]>(part.KitchenPartStamp, Json.Options); } catch { stamp = null; }
                    // Each part needs a 3×3 stamp and must hold the same stored front as the
                    // clicked part, compared by encoded JSON.
                    if (stamp is not { Length: 3 } || stamp.Any(v => v.Length != 3) || part.KitchenBayFront == null || Json.Encode(part.KitchenBayFront) != Json.Encode(front.KitchenBayFront)) throw new IOException("The cabinet bounds are incomplete. Rebuild this cabinet before resizing.");
                    // Shift is how far this part has moved from its stamped position.
                    var shift = Enumerable.Range(0, 3).Select(i => part.Position[i] - stamp[0][i]).ToArray();
                    // The first part's shift becomes the reference that every other part must
                    // match.
                    delta ??= shift;
                    // The group must have moved rigidly: the same shift within 0.001 and unchanged
                    // size and rotation. Example: every part moved +100 on X gives delta [100, 0,
                    // 0]. A single part dragged alone fails here.
                    if (Enumerable.Range(0, 3).Any(i => !double.IsFinite(shift[i]) || Math.Abs(shift[i] - delta[i]) > 0.001 || Math.Abs(part.Size[i] - stamp[1][i]) > 0.001 || Math.Abs(part.Rotation[i] - stamp[2][i]) > 0.001))
                        throw new IOException("Only part of this cabinet was changed. Restore the complete group before resizing.");
                }
                // Delta is non-null here because parts is non-empty and the first loop pass sets
                // it. The stored front follows the whole group's move.
                for (var i = 0; i < 3; i++) persisted.Position[i] += delta![i];
            }
            // The clicked id and assembly are kept so that Targets can find the clicked object
            // again and the group lookup below matches.
            persisted.Id = front.Id;
            persisted.AssemblyId = front.AssemblyId;
            persisted.AssemblyName = front.AssemblyName;
            front = persisted;
        }
        // The group includes the clicked object itself. An empty assembly id gives an empty group,
        // which throws on the next line.
        var group = scene.Objects.Where(o => front.AssemblyId.Length > 0 && o.AssemblyId == front.AssemblyId).ToArray();
        if (group.Length < 2) throw new IOException("This shutter has no cabinet depth information. Select a shutter belonging to a modeled cabinet assembly.");
        // Rotation Z is in degrees. When the panel's longer plan side lies along local Y, 90° is
        // added so that (cos, sin) points along the shutter's width. Example: rotation 0 with size
        // [18, 600, …] gives 90°.
        var angle = (front.Rotation[2] + (front.Size[1] > front.Size[0] ? 90 : 0)) * Math.PI / 180;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        // Use the cabinet's own open side as its depth axis instead of the panel
        // side normal. Some base cabinets store the door face on either X or Y,
        // so the panel normal can differ from the cabinet floor/carcass depth.
        double nx = -sin, ny = cos;
        // Corners of every group member are projected onto the normal, relative to the front's
        // centre. Min and max give how far the carcass reaches behind and in front.
        var body = group.SelectMany(WallFaceSections.Corners).ToArray();
        double ProjectOntoNormal(Point3D p) => (p.X - front.Position[0]) * nx + (p.Y - front.Position[1]) * ny;
        double min = body.Min(ProjectOntoNormal), max = body.Max(ProjectOntoNormal);
        // The side with the larger reach is taken as the cabinet body.
        bool negativeSideOpen = -min > max;
        // The bay is rejected when the body reaches less than 150 on both sides. It is also
        // rejected when a shutter without a bay key has more than 80 of carcass on both sides,
        // which means the front sits inside the body rather than on its face.
        if (Math.Max(-min, max) < 150 || (localKey.Length == 0 && Math.Min(-min, max) > 80)) throw new IOException("Cabinet front/depth is ambiguous. Select an outer shutter;");
        // After the flip, (nx, ny) points from the front into the cabinet.
        if (negativeSideOpen) { nx = -nx; ny = -ny; }
        // Example: min −20 and max 580 give the positive side and a depth of 580 − 30 = 550.
        var depth = Math.Max(-min, max) - 30;
        if (depth > 900) throw new IOException("This group spans more than one cabinet depth. Separate the cabinet before using local designs.");
        // Width is the larger plan dimension and height is Size[2]. Position Z serves as the
        // bottom, and generated z offsets are added to it.
        return new(front, group, angle, cos, sin, nx, ny, Math.Max(front.Size[0], front.Size[1]), front.Size[2], front.Position[2], depth);
    }
    /// <summary>
    /// Ux and Uy form the unit width direction, and Nx and Ny the unit direction into the cabinet.
    /// Angle is in radians.
    /// </summary>
    public sealed record Bay(SceneObject Front, SceneObject[] Group, double Angle, double Ux, double Uy, double Nx, double Ny, double Width, double Height, double Bottom, double Depth);

    /// <summary>
    /// Returns the ids the new design replaces, always including the shutter itself. With
    /// frontOnly, interior parts stay in place. With stacked, other fronts inside the bay are
    /// replaced instead of raising an error.
    /// </summary>
    public static string[] Targets(Scene source, Bay b, bool frontOnly = false, bool stacked = false)
    {
        var ids = new List<string> { b.Front.Id };
        var clicked = source.Objects.Single(o => o.Id == b.Front.Id);
        // A redesign of an earlier local design replaces every group member with the same bay key,
        // including the clicked part.
        if (clicked.KitchenBayKey.Length > 0) return b.Group.Where(o => o.KitchenBayKey == clicked.KitchenBayKey).Select(o => o.Id).ToArray();
        foreach (var o in b.Group.Where(o => o.Id != b.Front.Id))
        {
            var c = WallFaceSections.Corners(o);
            double ProjectAlongU(Point3D p) => (p.X - b.Front.Position[0]) * b.Ux + (p.Y - b.Front.Position[1]) * b.Uy;
            double ProjectAlongNormal(Point3D p) => (p.X - b.Front.Position[0]) * b.Nx + (p.Y - b.Front.Position[1]) * b.Ny;
            // Only parts wholly inside the bay box count. They must fit the width ±1 and the
            // height ±1, and in depth lie from 60 in front of the shutter to 30 past the usable
            // depth.
            if (c.Min(ProjectAlongU) >= -b.Width / 2 - 1 && c.Max(ProjectAlongU) <= b.Width / 2 + 1 && c.Min(p => p.Z) >= b.Bottom - 1 && c.Max(p => p.Z) <= b.Bottom + b.Height + 1 && c.Min(ProjectAlongNormal) >= -60 && c.Max(ProjectAlongNormal) <= b.Depth + 30)
            {
                // Handles, knobs and pulls inside the bay are always replaced. Other interior
                // words count only when frontOnly is false. Parts that match nothing and are not
                // fronts are kept.
                if (Regex.IsMatch(o.Label + " " + o.Id, frontOnly ? "handle|knob|\\bpull\\b" : "handle|knob|\\bpull\\b|shelf|basket|drawer|runner|trolley|local front|local insert", RegexOptions.IgnoreCase)) ids.Add(o.Id);
                else if (IsFront(o) && stacked) ids.Add(o.Id);
                else if (IsFront(o)) throw new IOException("More than one shutter overlaps this bay. Select a separate cabinet section first.");
            }
        }
        return ids.ToArray();
    }
    /// <summary>
    /// Returns four heights above the bay bottom that bound three drawers. The default is 0, 0.39H,
    /// 0.78H, H; for H = 720 that is 0, 280.8, 561.6, 720. On a base cabinet, the split of an
    /// adjacent three-drawer stack is copied when one fits.
    /// </summary>
    private static double[] CutleryLevels(Scene scene, Bay bay)
    {
        double ProjectAlongU(SceneObject o) => (o.Position[0] - bay.Front.Position[0]) * bay.Ux + (o.Position[1] - bay.Front.Position[1]) * bay.Uy;
        double ProjectAlongNormal(SceneObject o) => (o.Position[0] - bay.Front.Position[0]) * bay.Nx + (o.Position[1] - bay.Front.Position[1]) * bay.Ny;
        var uniform = new[] { 0, bay.Height * .39, bay.Height * .78, bay.Height };
        if (!BaseKitchenHandles.IsBase(bay.Front)) return uniform;
        // Candidates are base drawer fronts whose centre lies within 2 of the shutter's plane and
        // whose facing is parallel to the bay's. They are grouped by lateral offset rounded to 0.1
        // and tried nearest first.
        foreach (var side in scene.Objects.Where(o => BaseKitchenHandles.IsBase(o) && o.Kind == "box" && IsFront(o) && Regex.IsMatch(o.Label, @"(?i)drawer.*front|local front") && !Regex.IsMatch(o.Label, @"(?i)internal|handle") && Math.Abs(ProjectAlongNormal(o)) < 2 && Math.Abs(Math.Sin(o.Rotation[2] * Math.PI / 180 + (o.Size[1] > o.Size[0] ? Math.PI / 2 : 0) - bay.Angle)) < .001).GroupBy(o => Math.Round(ProjectAlongU(o), 1)).OrderBy(g => Math.Abs(g.Key)))
        {
            var panels = side.OrderBy(o => o.Position[2]).ToArray();
            // Only a stack of exactly three panels is usable.
            if (panels.Length != 3) continue;
            var width = Math.Max(panels[0].Size[0], panels[0].Size[1]);
            var expectedFacade = width + bay.Width;
            var lateralFromCabinetCentre = Math.Abs(side.Key) - expectedFacade / 2;
            // The stack must have equal widths within 2 and sit beside the bay with a gap from −1
            // to 80. Example: bay 600, panels 600 and offset 610 give 610 − 600 = 10, which is
            // accepted.
            if (lateralFromCabinetCentre < -1 || lateralFromCabinetCentre > 80 || panels.Any(o => Math.Abs(Math.Max(o.Size[0], o.Size[1]) - width) > 2)) continue;
            var bottomDrawerLevel = panels[0].Position[2];
            // Profile relief is added back so a top drawer shortened for a recessed handle still
            // reaches its full top.
            var cutleryTop = panels[2].Position[2] + panels[2].Size[2] + panels[2].ProfileHandleRelief;
            var expectedTop = bay.Bottom + bay.Height - 4;
            // The stack must start within 2 of the bay bottom and end within 5 of the bay top
            // minus 4.
            if (Math.Abs(bottomDrawerLevel - bay.Bottom) > 2 || Math.Abs(cutleryTop - expectedTop) > 5) continue;
            var deepThreshold = panels[1].Position[2] - bay.Bottom;
            var cutleryThreshold = panels[2].Position[2] - bay.Bottom;
            // The two lower drawers must each be at least a quarter of the height, and the top
            // drawer at most 30%.
            if (deepThreshold < bay.Height * .25 || cutleryThreshold - deepThreshold < bay.Height * .25 || bay.Height - cutleryThreshold > bay.Height * .30) continue;
            return new[] { 0, deepThreshold, cutleryThreshold, bay.Height };
        }
        return uniform;
    }
    /// <summary>
    /// Flags are checked in a fixed order and the first match wins. For example, a request with
    /// both an appliance and draft edits only adds the appliance.
    /// </summary>
    public static Scene Create(Scene source, LocalKitchenRequest r)
    {
        if (r.Appliance != null) return LocalAppliances.Create(source, r.Appliance);
        if (r.DrawingDraft.Length > 0)
        {
            if (r.DrawingDraft.Length > 100) throw new IOException("Apply up to 100 draft edits at once.");
            var draft = source;
            // Each draft edit is applied to the result of the previous one.
            foreach (var edit in r.DrawingDraft) draft = DrawingModelResize.Create(draft, edit);
            return draft;
        }
        if (r.CompleteInterior) return CabinetInteriorCompletion.Create(source, r);
        if (r.ConvertToLoft) return LoftConversion.Create(source, r);
        if (r.DrawingResize != null) return DrawingModelResize.Create(source, r.DrawingResize);
        if (r.MarkedStorage != null) return MarkedStorage.Create(source, r);
        if (r.BoundaryBatch.Length > 0)
        {
            // Each batched item must be a plain boundary edit with no nested batch, so recursion
            // goes only one level deep.
            if (r.BoundaryBatch.Length > 100 || r.BoundaryBatch.Any(x => !x.BoundaryResize || x.BoundaryBatch.Length > 0)) throw new IOException("Only cabinet boundary edits can share this save batch.");
            var batched = source;
            // Each item passes through the full Create, including its handle handling, on top of
            // the previous result.
            foreach (var boundary in r.BoundaryBatch) batched = Create(batched, boundary);
            return batched;
        }
        if (r.FillKitchenGap) return KitchenGapEdit.Create(source, r);
        if (r.HandlesOnly) return BaseKitchenHandles.Apply(source, r.Handle);
        // The copy takes handle overrides, while r keeps the user's original choice for the checks
        // below.
        var request = r.Copy();
        // Preserve the kitchen's handle convention unless the user asked for a
        // specific style. Otherwise changing storage internals silently strips
        // the handles from the whole wireless/retail base run.
        var preserveBaseStyle = !Cards.Any(c => c.Name == r.Design && c.Kind is "rolling" or "crockery") && source.Objects.Any(o => o.Id == r.FrontId && KitchenContext.Category(o) == "Base cabinet") && Cards.Any(c => c.Name == r.Design && c.Category == "Base cabinet") && !r.Resize && !r.BoundaryResize && r.Addition.Length == 0 && !r.LoftDepthOnly && !r.LoftHeightOnly;
        // The stored kitchen handle replaces the request's handle unless the user is setting base
        // handles now.
        if (preserveBaseStyle && !r.SetBaseHandles && source.BaseKitchenHandle.Length > 0) request.Handle = source.BaseKitchenHandle;
        // Recessed profiles are not allowed for wicker, shelf, rolling or crockery designs
        // (CreateCore would reject them), so these fall back to Handleless.
        if (preserveBaseStyle && Cards.Any(c => c.Name == r.Design && c.Kind is "wicker" or "shelf" or "rolling" or "crockery") && request.Handle.Contains("recessed", StringComparison.Ordinal)) request.Handle = "Handleless";
        // Rolling and crockery designs always get Handleless, whatever was requested.
        if (Cards.Any(c => c.Name == r.Design && c.Kind is "rolling" or "crockery")) request.Handle = "Handleless";
        var created = CreateCore(source, request);
        // After the core edit, base handles are applied again across the run, using either the
        // newly chosen style or the kitchen's stored one.
        return preserveBaseStyle && (r.SetBaseHandles || source.BaseKitchenHandle.Length > 0)
            ? BaseKitchenHandles.Apply(created, r.SetBaseHandles ? r.Handle : source.BaseKitchenHandle)
            : created;
    }

    private static Scene CreateCore(Scene source, LocalKitchenRequest r)
    {
        // Local internals are additional generated boxes, not changes to storage shells.
        if (r.BoundaryResize) return KitchenBoundaryEdit.Create(source, r);
        if (r.Ceiling != null) return LocalCeilingLibrary.Create(source, r.Ceiling);
        if (r.LoftHeightOnly) return LoftHeightEdit.Create(source, r);
        if (r.LoftDepthOnly) return r.LoftIds.Length == 0 ? LoftDepthEdit.Create(source, r) : LoftDepthBatch.Create(source, r);
        if (r.Addition.Length > 0) return KitchenAdditions.Create(source, r);
        if (r.Resize) return LocalKitchenResize.Create(source, r);
        // Tall and pantry cards are sent to the tall layout unless the request is already marked
        // prepared. A prepared request falls through to the tall and pantry branches below.
        if (!r.TallPrepared && Cards.Any(c => c.Name == r.Design && (c.Kind.StartsWith("tall") || c.Kind == "pantry" || c.Name == "Tall crockery unit"))) return TallKitchenLayout.Create(source, r);
        var b = Resolve(source, r.FrontId);
        // The card is looked up by name only, so a name listed under several categories resolves
        // to its first entry.
        var c = Cards.FirstOrDefault(c => c.Name == r.Design) ?? throw new IOException("Choose a local design.");
        // A count of 0 keeps the card's default. Any override must be 1–6 and only for the listed
        // kinds; cutlery is not among them, so it always keeps its count of 3.
        if (r.Count != 0 && (r.Count < 1 || r.Count > 6 || c.Kind is not ("drawer" or "wire" or "wicker" or "shelf" or "pullout" or "crockery"))) throw new IOException("Choose 1-6 compartments for drawers, baskets or shelves.");
        if (r.Count != 0) c = c with { Count = r.Count };
        if (r.Handle is not ("Bar handle" or "Handleless" or "Edge profile" or "C-profile recessed" or "J-profile recessed" or "G-profile recessed" or "Knob")) throw new IOException("Choose a local handle style.");
        if (r.BasketFront is not ("Open baskets" or "Cane front per basket" or "Full-height cane shutter")) throw new IOException("Choose a basket front style.");
        if (r.BasketFront != "Open baskets" && c.Kind != "wicker" && !c.Kind.StartsWith("tall")) throw new IOException("Basket front options require a wicker basket design.");
        var recessed = r.Handle is "C-profile recessed" or "J-profile recessed" or "G-profile recessed";
        if (recessed && c.Kind is not ("drawer" or "double" or "bifold" or "cutlery" or "pullout" or "solid" or "lift")) throw new IOException("Recessed profiles are available for solid drawer/shutter fronts. Choose a bar, edge profile or knob for this design.");
        // "Keep existing" gives null, so AddInsertBox falls back to the shutter's own color.
        var finish = r.Finish switch
        {
            "Keep existing" => (double[]?)null,
            "Warm white" => new[] { 235.0, 231, 220 },
            "Oak tone" => new[] { 184.0, 143, 94 },
            "Charcoal" => new[] { 65.0, 68, 69 },
            "Sage" => new[] { 138.0, 153, 131 },
            _ => throw new IOException("Choose a local finish.")
        };
        // Usable depth runs from 150 up to the bay depth, with a 0.01 tolerance for rounded input.
        if (!double.IsFinite(r.Depth) || r.Depth < 150 || r.Depth > b.Depth + .01) throw new IOException($"Usable depth must be between 150 and {b.Depth:0.00} mm.");
        // Each compartment needs at least 100 of height. Example: 4 drawers need a bay at least
        // 400 tall.
        if (b.Width < 180 || b.Width > 1200 || b.Height < c.Count * 100 || b.Height > 3000) throw new IOException("This design does not fit the selected shutter. Choose fewer drawers/baskets or another bay.");
        if (c.Kind == "pullout" && b.Width > 600) throw new IOException("Choose a narrower bay (up to 600 mm) for a bottle pull-out.");
        if (c.Kind is "lift" or "bifold" && b.Height < 350) throw new IOException("Lift-up fittings need a shutter at least 350 mm high.");
        bool glass = c.Kind is "glass" or "frosted" or "fluted";
        // Keep solid/double shutters as real products. The clicked shutter
        // defines the full opening; do not split its two leaves again.
        var ids = Targets(source, b, glass || c.Kind is "rolling" or "solid" or "double" or "lift" or "bifold");

        // The edit works on a copy, while ids and lookups below still read the unchanged source.
        var scene = OpeningGeometry.Copy(source);
        if (c.Kind is "drawer" or "cutlery")
            ids = ids.Where(id =>
            {
                var part = source.Objects.Single(o => o.Id == id);
                // For drawers, shelves inside the bay are kept unless they came from an earlier
                // local design. DrawerShelfClearance then runs on the copied scene with this bay.
                return !DrawerShelfClearance.IsShelf(part) || part.KitchenBayKey.Length > 0;
            }).ToArray();
        scene.Objects.RemoveAll(o => ids.Contains(o.Id));
        if (c.Kind is "drawer" or "cutlery") DrawerShelfClearance.Apply(scene, b);
        var index = 0;
        // A deep copy of the resolved front, with its own stamp, key and stored front cleared so
        // that stored fronts do not nest. Resolve later restores this copy as the shutter.
        var originalFront = JsonSerializer.Deserialize<SceneObject>(Json.Encode(b.Front), Json.Options)!;
        originalFront.KitchenPartStamp = ""; originalFront.KitchenBayKey = ""; originalFront.KitchenBayFront = null;
        var bayKey = source.Objects.Single(o => o.Id == r.FrontId).KitchenBayKey;
        // A redesign keeps the clicked part's existing bay key. A fresh design uses the request id
        // as its key.
        if (bayKey.Length == 0) bayKey = r.Id;
        double insertCentre = 0;
        var metal = new[] { 150.0, 155, 155 };
        var wicker = new[] { 173.0, 130, 77 };
        // D is the insert depth, 25 less than the usable depth. W stays 0 until the clear space is
        // measured, and the local functions below read both.
        double d = r.Depth - 25, w = 0;
        // The offsets are in the bay frame: x along the width from the front's centre, y along the
        // normal into the cabinet, and z above the bay bottom. Drawers, baskets, runners and plain
        // shelves are shifted by insertCentre to centre between the carcass sides, while fronts
        // and handles stay on the shutter's centre. Ids run r.Id_0, r.Id_1 and so on. Color comes
        // from the argument, then the finish, then the shutter.
        void AddInsertBox(string name, double x, double y, double z, double w, double d, double h, double[]? color = null, double opacity = 1)
        {
            if (name.StartsWith("drawer", StringComparison.Ordinal) || name.StartsWith("basket", StringComparison.Ordinal) || name.StartsWith("runner", StringComparison.Ordinal) || name == "shelf") x += insertCentre;
            scene.Objects.Add(new SceneObject
            {
                Id = r.Id + "_" + index++,
                KitchenBayKey = bayKey,
                KitchenBayFront = originalFront,
                AssemblyId = b.Front.AssemblyId,
                AssemblyName = b.Front.AssemblyName,
                Label = "Local insert - " + name,
                Category = "furniture",
                Kind = "box",
                Position = new[] { b.Front.Position[0] + x * b.Ux + y * b.Nx, b.Front.Position[1] + x * b.Uy + y * b.Ny, b.Bottom + z },
                Size = new[] { w, d, h },
                Rotation = new[] { 0, 0, b.Angle * 180 / Math.PI },
                Color = (color ?? finish ?? b.Front.Color).ToArray(),
                Opacity = opacity
            });
        }
        void AddHandle(double x, double z, double width)
        {
            // Handleless adds no parts. Negative y places handle parts in front of the shutter
            // face.
            if (r.Handle == "Handleless") return;
            if (recessed || r.Handle == "Edge profile")
            {
                // Edge profile adds a lip and a return strip near the top. Recessed profiles add a
                // back plate and a lower lip, plus an upper lip except for J, and a return for G.
                if (r.Handle == "Edge profile") { AddInsertBox("handle edge lip", x, 0, z + 16, width, 18, 2, metal); AddInsertBox("handle edge return", x, 8, z + 16, width, 2, 5, metal); }
                else { AddInsertBox("handle recessed back", x, 3.5, z - 3, width, 3, 24, metal); AddInsertBox("handle recessed lower lip", x, -2, z - 3, width, 14, 3, metal); if (r.Handle != "J-profile recessed") AddInsertBox("handle recessed upper lip", x, -2, z + 18, width, 14, 3, metal); if (r.Handle == "G-profile recessed") AddInsertBox("handle recessed return", x, -7.5, z + 13, width, 3, 8, metal); }
            }
            else AddInsertBox("handle", x, r.Handle == "Edge profile" ? -12 : -24, z, r.Handle == "Knob" ? 16 : r.Handle == "Edge profile" ? width - 8 : Math.Min(150, width * .5), r.Handle == "Edge profile" ? 8 : 12, r.Handle == "Knob" ? 16 : 8, metal);
        }
        void AddFront(double z, double height, double gap = 4)
        {
            // The front is shortened by 26 for recessed profiles or 6 for an edge profile. The
            // amount is stored as ProfileHandleRelief so Resolve and CutleryLevels can add it
            // back. Example: height 240, gap 4, recessed gives a 210 tall front.
            var frontReduction = recessed ? 26 : (r.Handle == "Edge profile" ? 6 : 0);
            AddInsertBox("local front", 0, 0, z, b.Width - 4, 18, height - gap - frontReduction);
            scene.Objects[^1].ProfileHandleRelief = frontReduction;
            // The handle sits 25 below the slot's top. With a zero gap it is raised by 4.
            AddHandle(0, z + height - 25 + (4 - gap), b.Width - 4);
        }
        void AddCaneShutter(double z, double height)
        {
            // A full-front cane weave inside a frame, followed by the selected
            // handle convention.
            var width = b.Width - 4;
            var frameHeight = height - 4;
            // The frame is 19% of the smaller clear dimension, capped at 40. Example: 596 × 716
            // gives min(40, 113.24) = 40.
            var frame = Math.Min(40, Math.Min(width, frameHeight) * .19);
            AddInsertBox("cane frame left", -width / 2 + frame / 2, 0, z, frame, 18, frameHeight);
            AddInsertBox("cane frame right", width / 2 - frame / 2, 0, z, frame, 18, frameHeight);
            AddInsertBox("cane frame bottom", 0, 0, z, width - 2 * frame, 18, frame);
            AddInsertBox("cane frame top", 0, 0, z + frameHeight - frame, width - 2 * frame, 18, frame);
            var clearWidth = width - 2 * frame;
            var clearHeight = frameHeight - 2 * frame;
            var wicker = new[] { 190.0, 151, 97 };
            var highlight = new[] { 209.0, 177, 124 };
            // There is one strand about every 12, with at least 3. The loops include both ends, so
            // stitches + 1 lines are drawn.
            var stitches = Math.Max(3, (int)Math.Ceiling(clearWidth / 12));
            var horizontalStitches = Math.Max(3, (int)Math.Ceiling(clearHeight / 12));
            for (var i = 0; i <= stitches; i++)
            {
                var x = -clearWidth / 2 + i * clearWidth / stitches;
                AddInsertBox("cane vertical weave", x, 1, z + frame, 2.4, 2.4, clearHeight, wicker);
                // The offset fine strand is clamped so it never passes the right edge of the clear
                // area.
                AddInsertBox("cane fine vertical weave", Math.Min(clearWidth / 2, x + 3.5), 2, z + frame, 1, 1.5, clearHeight, highlight);
            }
            for (var j = 0; j <= horizontalStitches; j++)
            {
                var y = z + frame + j * clearHeight / horizontalStitches;
                AddInsertBox("cane horizontal weave", 0, -1, y, clearWidth, 2.4, 2.4, highlight);
                // The offset fine strand is clamped to stay 1 below the top frame.
                AddInsertBox("cane fine horizontal weave", 0, 0, Math.Min(z + frameHeight - frame - 1, y + 3.5), clearWidth, 1.5, 1, wicker);
            }
            AddHandle(0, z + frameHeight - frame / 2 - 4, width);
        }
        // Uses the outer w and d, so it must run after the clear width is measured. A woven basket
        // returns early, and otherwise a wire basket is built.
        void AddBasket(double z, double height, bool weave)
        {
            if (weave)
            {
                // Avoid the ten-strip look of cheap modular baskets: use a finer
                // woven-cane skin, rope rim and a larger double-layered grip.
                var baseColor = new[] { 130.0, 85, 42 }; var band = new[] { 194.0, 150, 89 }; var rope = new[] { 157.0, 108, 59 };
                var front = 20.0; var back = d + 14;
                var basketTop = z + height - 14;
                AddInsertBox("basket base", 0, d / 2 + 18, z, w - 8, d - 8, 5, baseColor);
                // The strand counts are about one per 18, clamped to 8–40. Example: w 500 gives 27
                // columns, and d 475 gives 26 rows.
                var u = Math.Clamp((int)(w / 18), 8, 40); var v = Math.Clamp((int)(d / 18), 8, 40);
                var pitchX = (w - 12) / u; var pitchZ = (d - 12) / v;
                for (var i = 0; i < u; i++)
                {
                    var x = -w / 2 + 6 + (i + .5) * pitchX;
                    AddInsertBox("basket woven floor", x, d / 2 + 18, z + 5, pitchX * .8, d - 12, 2, i % 2 == 0 ? wicker : band);
                    foreach (var y in new[] { front, back }) AddInsertBox("basket woven upright", x, y, z + 7, pitchX * .36, 3, height - 19, i % 2 == 0 ? band : wicker);
                }
                for (var j = 0; j < v; j++) { var y = 24 + (j + .5) * pitchZ; AddInsertBox("basket woven floor cross", 0, y, z + 7, w - 12, pitchZ * .3, 2, wicker); foreach (var x in new[] { -w / 2 + 3, w / 2 - 3 }) AddInsertBox("basket side upright", x, y, z + 7, 3, pitchZ * .36, height - 19, band); }
                // Rows are about 11 apart, at least 3. Alternate rows swap material and sag ±2 in
                // depth to read as a weave.
                var rows = Math.Max(3, (int)((height - 24) / 11));
                var rowHeight = (height - 24) / rows;
                for (var r = 0; r < rows; r++)
                {
                    var rowZ = z + 10 + r * rowHeight;
                    var sag = r % 2 == 0 ? 2 : -2;
                    var rowMaterial = r % 2 == 0 ? wicker : band;
                    AddInsertBox("basket woven front band", 0, front + sag, rowZ, w - 6, 3, rowHeight * .74, rowMaterial);
                    AddInsertBox("basket woven back band", 0, back - sag, rowZ, w - 6, 3, rowHeight * .74, rowMaterial);
                    AddInsertBox("basket woven side band", -w / 2 + 3 + sag, d / 2 + 18, rowZ, 3, d - 6, rowHeight * .74, rowMaterial);
                    AddInsertBox("basket woven side band", w / 2 - 3 - sag, d / 2 + 18, rowZ, 3, d - 6, rowHeight * .74, rowMaterial);
                }
                AddInsertBox("basket rim back", 0, back - 4, basketTop, w, 20, 14, rope);
                foreach (var x in new[] { -w / 2 + 9, w / 2 - 9 }) AddInsertBox("basket rim side", x, d / 2 + 18, basketTop, 18, d, 14, rope);
                // The centre grip spans min(120, 0.36w). Side grips centred at ±(span + grip)/2
                // run exactly from the span's ends to the basket's outer edges.
                var handleSpan = Math.Min(120, w * .36);
                var gripWidth = (w - handleSpan) / 2;
                foreach (var x in new[] { -(handleSpan + gripWidth) / 2, (handleSpan + gripWidth) / 2 }) AddInsertBox("basket grip side", x, front + 5, basketTop, gripWidth, 30, 14, rope);
                AddInsertBox("basket grip front", 0, front - 6, basketTop, handleSpan, 8, 14, rope);
                AddInsertBox("basket grip rear", 0, front + 16, basketTop, handleSpan, 8, 14, rope);
                return;
            }
            var material = weave ? wicker : metal;
            AddInsertBox("basket base", 0, d / 2 + 18, z, w, d, 8, material);
            // Four rail levels are spaced evenly from z + 12 to z + height − 12.
            for (var r = 0; r < 4; r++)
            {
                var by = z + 12 + r * (height - 24) / 3;
                AddInsertBox("basket front rail", 0, 20, by, w, 6, 6, material);
                AddInsertBox("basket back rail", 0, d + 16, by, w, 6, 6, material);
                AddInsertBox("basket side rail", -w / 2, d / 2 + 18, by, 6, d, 6, material);
                AddInsertBox("basket side rail", w / 2, d / 2 + 18, by, 6, d, 6, material);
            }
            // Nine uprights per face are placed at eighths of the width, edges included.
            for (var u = 0; u <= 8; u++)
            {
                var x = -w / 2 + u * w / 8;
                AddInsertBox("basket upright", x, 20, z, 5, 5, height, material);
                AddInsertBox("basket upright", x, d + 16, z, 5, 5, height, material);
            }
        }
        double ProjectAlongU(Point3D p) => (p.X - b.Front.Position[0]) * b.Ux + (p.Y - b.Front.Position[1]) * b.Uy;
        double ProjectAlongNormal(Point3D p) => (p.X - b.Front.Position[0]) * b.Nx + (p.Y - b.Front.Position[1]) * b.Ny;
        // The clear span starts 8 inside each shutter edge, and the checks below narrow it to the
        // carcass side panels.
        double ax = -b.Width / 2 + 8, bx = b.Width / 2 - 8;
        foreach (var side in b.Group.Where(o => !ids.Contains(o.Id) && o.Kind == "box"))
        {
            var corners = WallFaceSections.Corners(side);
            double left = corners.Min(ProjectAlongU), right = corners.Max(ProjectAlongU);
            double near = corners.Min(ProjectAlongNormal), far = corners.Max(ProjectAlongNormal);
            double visibleTop = Math.Min(b.Bottom + b.Height, corners.Max(p => p.Z)) - Math.Max(b.Bottom, corners.Min(p => p.Z));
            // A remaining box counts as a side panel only if it is at most 80 across, at least 100
            // deep, overlaps the depth range 20 to usable depth, and covers at least 60% of the
            // bay height.
            if (right - left > 80 || far - near < 100 || near > r.Depth || far < 20 || visibleTop < b.Height * .6) continue;
            // Panels wholly left of centre with their inner face within 100 of the left edge move
            // the limit to 2 past that face. The right side mirrors this.
            if (right <= 0 && Math.Abs(right + b.Width / 2) <= 100) ax = Math.Max(ax, right + 2);
            if (left >= 0 && Math.Abs(left - b.Width / 2) <= 100) bx = Math.Min(bx, left - 2);
        }
        insertCentre = (ax + bx) / 2;
        // 28 is left for the runners placed just outside w. Example: width 600 and inner faces at
        // ±282 give ax −280, bx 280, w 532 and centre 0.
        w = bx - ax - 28;
        if (w < 120) throw new IOException("The clear space between cabinet sides is too narrow for this insert.");
        if (c.Kind == "rolling")
        {
            // A shallow visible curtain and rails. No rear shelf, basket or internal door.
            var rail = 18.0; var slatWidth = b.Width - 2 * rail - 4;
            AddInsertBox("rolling guide left", -b.Width / 2 + rail / 2, 0, 2, rail, 18, b.Height - 4, metal);
            AddInsertBox("rolling guide right", b.Width / 2 - rail / 2, 0, 2, rail, 18, b.Height - 4, metal);
            // There are at least 4 slats, each about 25 over height − 30. The 1.5 gap separates
            // adjacent slats.
            var slats = Math.Max(4, (int)Math.Ceiling((b.Height - 30) / 25));
            var pitch = (b.Height - 30) / slats;
            for (var i = 0; i < slats; i++)
                AddInsertBox("rolling shutter slat", 0, 0, 24 + i * pitch, slatWidth, 12, pitch - 1.5, finish ?? new[] { 190.0, 191, 185 });
            AddInsertBox("rolling bottom rail", 0, 0, 2, slatWidth, 18, 20, metal);
            AddInsertBox("rolling finger grip", 0, -12, 8, Math.Min(140, slatWidth * .5), 6, 6, metal);
        }
        else if (c.Kind == "crockery")
        {
            // A realistic glass display shutter with its own profile and a display lighting strip.
            var rail = 22; var brass = new[] { 91.0, 73, 53 };
            AddInsertBox("crockery profile left", -b.Width / 2 + rail / 2, 0, 2, rail, 18, b.Height - 4, brass);
            AddInsertBox("crockery profile right", b.Width / 2 - rail / 2, 0, 2, rail, 18, b.Height - 4, brass);
            AddInsertBox("crockery profile bottom", 0, 0, 2, b.Width - 2 * rail, 18, rail, brass);
            AddInsertBox("crockery profile top", 0, 0, b.Height - rail - 2, b.Width - 2 * rail, 18, rail, brass);
            AddInsertBox("crockery glass", 0, 0, rail + 2, b.Width - 2 * rail, 6, b.Height - 2 * rail - 4, new[] { 180.0, 197, 190 }, .25);
            // Count translucent shelves are spaced evenly over height − 40, starting at 20.
            for (var i = 1; i <= c.Count; i++) AddInsertBox("shelf", 0, d / 2 + 18, i * (b.Height - 40) / (c.Count + 1) + 20, w, d, 8, new[] { 187.0, 205, 199 }, .6);
            foreach (var x in new[] { -w / 2 + 5, w / 2 - 5 }) AddInsertBox("crockery warm light strip", x, 25, 25, 5, 5, b.Height - 50, new[] { 255.0, 220, 155 });
        }
        else if (c.Kind == "pantry")
        {
            AddFront(0, b.Height);
            // Five shelves are placed at sixths of height − 40, above a single full-height front.
            for (var i = 1; i <= 5; i++) AddInsertBox("shelf", 0, d / 2 + 18, i * (b.Height - 40) / 6 + 20, w, d, 18);
        }
        else if (glass)
        {
            var g = 25.0;
            AddInsertBox("profile left", -b.Width / 2 + g / 2, 0, 0, g, 18, b.Height, metal);
            AddInsertBox("profile right", b.Width / 2 - g / 2, 0, 0, g, 18, b.Height, metal);
            AddInsertBox("profile bottom", 0, 0, 0, b.Width - 2 * g, 18, g, metal);
            AddInsertBox("profile top", 0, 0, b.Height - g, b.Width - 2 * g, 18, g, metal);
            AddInsertBox("glass", 0, 0, g, b.Width - 2 * g, 6, b.Height - 2 * g, new[] { 184.0, 209, 211 }, c.Kind == "glass" ? .28 : .65);
            // Flutes are placed every 20, inside the side profiles.
            if (c.Kind == "fluted") for (double x = -b.Width / 2 + 35; x < b.Width / 2 - 25; x += 20) AddInsertBox("glass flute", x, -4, g, 3, 3, b.Height - 2 * g, new[] { 200.0, 218, 218 }, .5);
        }
        else if (c.Kind is "solid" or "double" or "lift" or "bifold")
        {
            // Two leaves are placed at ±W/4, each W/2 − 4 wide. The handle sits high for profile
            // handles and at 35 otherwise.
            if (c.Kind == "double") { foreach (var s in new[] { -1, 1 }) { var x = s * b.Width / 4.0; var z = recessed ? 26 : (r.Handle == "Edge profile" ? 6 : 0); AddInsertBox("local front", x, 0, 0, b.Width / 2 - 4, 18, b.Height - 4 - z); scene.Objects[^1].ProfileHandleRelief = z; AddHandle(x, z > 0 ? b.Height - 25 : 35, b.Width / 2 - 4); } }
            else if (c.Kind == "bifold") { AddFront(0, b.Height / 2); AddFront(b.Height / 2, b.Height / 2); AddInsertBox("fold hinge", 0, 12, b.Height / 2 - 6, b.Width - 60, 6, 12, metal); }
            else AddFront(0, b.Height);
            // Two lift housings and linkages sit near the clear sides, from 160 below the top.
            if (c.Kind is "lift" or "bifold") foreach (var x in new[] { -w / 2 + 10, w / 2 - 10 }) { AddInsertBox("lift mechanism housing", x, 65, b.Height - 160, 16, 90, 120, metal); AddInsertBox("lift linkage", x, 30, b.Height - 190, 8, 8, 160, metal); }
        }
        else if (c.Kind.StartsWith("tall")) // 600 mm basket level, bottom-up: two wicker baskets, then the appliances.
        {
            var micro = c.Kind is "tallmicro" or "tallboth"; var oven = c.Kind is "talloven" or "tallboth";
            // The minimum height is the basket level plus each appliance plus 40. Example:
            // tallboth needs 600 + 400 + 470 + 40 = 1510.
            const double TallLevel = 600; var applianceHeight = TallLevel + (micro ? 400 : 0) + (oven ? 470 : 0) + 40;
            if (b.Height < applianceHeight || b.Width < 450 || r.Depth < 400) throw new IOException($"This tall layout needs at least {applianceHeight:0} mm height, 450 mm width and 400 mm usable depth.");
            // Two 200-high baskets sit at 20 and 320 on runners. Per-basket cane fronts each cover
            // a 300 band.
            for (var fi = 0; fi < 2; fi++) { AddBasket(fi * TallLevel / 2 + 20, 200, true); foreach (var x in new[] { -w / 2 - 8, w / 2 + 8 }) AddInsertBox("runner basket", x, d / 2 + 18, fi * TallLevel / 2 + 20, 8, d, 12, metal); if (r.BasketFront == "Cane front per basket") AddCaneShutter(fi * TallLevel / 2, TallLevel / 2); }
            if (r.BasketFront == "Full-height cane shutter") AddCaneShutter(0, TallLevel);
            double level = TallLevel;
            // Each call stacks an appliance at level and then raises level, so with both
            // appliances the oven sits under the microwave.
            void AddAppliance(string label, double applianceHeight, string texture)
            {
                AddInsertBox("shelf appliance support", 0, d / 2 + 18, level, w, d, 18);
                // Use the approved appliance media as material on true appliance proportions.
                AddInsertBox(label + " body", insertCentre, Math.Min(d, 500) / 2 + 22, level + 20, w - 8, Math.Min(d, 500), applianceHeight - 24, new[] { 38.0, 40, 43 });
                // The textured front spans the shutter width, with UVs covering the whole image.
                AddInsertBox(label + " image front", 0, 0, level + 20, b.Width - 8, 8, applianceHeight - 24, new[] { 255.0, 255, 255 }); scene.Objects[^1].TextureId = texture; scene.Objects[^1].FinishUv = new[] { 0.0, 0, 1, 1 };
                level += applianceHeight;
            }
            if (oven) AddAppliance("OTG oven", 470, r.OvenTexture);
            if (micro) AddAppliance("Microwave", 400, r.MicrowaveTexture);
            // A top front is added only when more than 80 remains above the appliances.
            if (b.Height - level > 80) AddFront(level, b.Height - level);
        }
        else if (c.Kind == "shelf") for (var i = 0; i < c.Count; i++) AddInsertBox("shelf", 0, d / 2 + 18, 25 + i * (b.Height - 60) / c.Count, w, d, 18);
        else { var cutleryLevels = CutleryLevels(source, b);
        for (var i = 0; i < c.Count; i++)
            {
                // Cutlery uses the three drawer heights from CutleryLevels, since its count is
                // always 3. Other kinds split the height equally.
                var h = c.Kind == "cutlery" ? cutleryLevels[i + 1] - cutleryLevels[i] : b.Height / c.Count;
                var z = c.Kind == "cutlery" ? cutleryLevels[i] : i * h;
                if (c.Kind is "drawer" or "cutlery")
                {
                    // The top cutlery front gets no gap, so the stack reaches the full bay height.
                    AddFront(z, h, c.Kind == "cutlery" && i == c.Count - 1 ? 0 : 4);
                    // The inner box height is the slot minus 55. The sides and back start 37 up
                    // and are a further 12 shorter.
                    var inner = h - 55;
                    AddInsertBox("drawer bottom", 0, d / 2 + 18, z + 25, w, d, 12);
                    AddInsertBox("drawer left", -w / 2 + 6, d / 2 + 18, z + 37, 12, d, inner - 12);
                    AddInsertBox("drawer right", w / 2 - 6, d / 2 + 18, z + 37, 12, d, inner - 12);
                    AddInsertBox("drawer back", 0, d + 12, z + 37, w, 12, inner - 12);
                }
                else
                {
                    // Baskets are min(h − 45, 200) tall and start 20 above the slot.
                    AddBasket(z + 20, Math.Min(h - 45, 200), c.Kind == "wicker");
                    if (c.Kind == "wicker" && r.BasketFront == "Cane front per basket") AddCaneShutter(z, h);
                }
                AddInsertBox("runner left", -w / 2 - 8, d / 2 + 18, z + 20, 8, d, 12, metal);
                AddInsertBox("runner right", w / 2 + 8, d / 2 + 18, z + 20, 8, d, 12, metal);
            }
            // A pull-out adds one full-height front over all its baskets.
            if (c.Kind == "pullout") AddFront(0, b.Height);
            if (c.Kind == "wicker" && r.BasketFront == "Full-height cane shutter") AddCaneShutter(0, b.Height);
        }
        // Returns [minU, maxU, minN, maxN, minZ, maxZ] in absolute projections. Both sides of each
        // comparison use the same frame, so no origin is needed.
        double[] GetBounds(SceneObject o)
        {
            var corners = WallFaceSections.Corners(o);
            return new[] { corners.Min(p => p.X * b.Ux + p.Y * b.Uy), corners.Max(p => p.X * b.Ux + p.Y * b.Uy), corners.Min(p => p.X * b.Nx + p.Y * b.Ny), corners.Max(p => p.X * b.Nx + p.Y * b.Ny), corners.Min(p => p.Z), corners.Max(p => p.Z) };
        }
        // Generated boxes that stay inside the original shutter's bounds (±0.01) are exempt. Any
        // other box that overlaps a kept assembly part by more than 1 on all three axes throws
        // with that part's label.
        foreach (var o in scene.Objects.Where(o => o.Id.StartsWith(r.Id + "_", StringComparison.Ordinal))) { var tf = GetBounds(o); var deco = GetBounds(b.Front); if (!Enumerable.Range(0, 3).All(i => tf[i * 2] >= deco[i * 2] - .01 && tf[i * 2 + 1] <= deco[i * 2 + 1] + .01)) foreach (var existing in scene.Objects.Where(o => o.AssemblyId == b.Front.AssemblyId && !o.Id.StartsWith(r.Id + "_", StringComparison.Ordinal))) { var et = GetBounds(existing); if (Enumerable.Range(0, 3).All(i => Math.Min(tf[i * 2 + 1], et[i * 2 + 1]) - Math.Max(tf[i * 2], et[i * 2]) > 1)) throw new IOException("The insert overlaps a retained part: " + existing.Label + ". Use a clear cabinet bay or reduce insert depth."); } }
        // The stamps are written last, after all placement. Resolve compares them to detect later
        // moves.
        foreach (var o in scene.Objects.Where(o => o.Id.StartsWith(r.Id + "_", StringComparison.Ordinal))) o.KitchenPartStamp = Json.Encode(new[] { o.Position, o.Size, o.Rotation });
        scene.Validate();
        return scene;
    }

    /// <summary>
    /// The edit from before is rebuilt and compared as encoded JSON, so any difference in after is
    /// rejected.
    /// </summary>
    public static void Validate(Scene before, Scene after, LocalKitchenRequest r)
    { if (Json.Encode(Create(before, r)) != Json.Encode(after)) throw new IOException("Local kitchen edit must preserve all unrelated objects."); }

    /// <summary>
    /// Each card holds a category, a design name, a kind and a default count. "Rolling shutter" and
    /// "Solid hinged shutter" appear under several categories, and a lookup by name alone finds the
    /// base cabinet entry first.
    /// </summary>
    public static readonly KitchenCard[] Cards =
    {
        new("Base cabinet","Rolling shutter","rolling",1),new("Upper cabinet","Rolling shutter","rolling",1),new("Tall unit","Rolling shutter","rolling",1),
        new("Upper cabinet","Glass crockery unit","crockery",3),new("Tall unit","Tall crockery unit","crockery",5),new("Tall unit","Full-height pantry shutter","pantry",1),
        new("Base cabinet","2 drawers","drawer",2),new("Base cabinet","3 drawers","drawer",3),new("Base cabinet","Cutlery + 2 deep drawers","cutlery",3),new("Base cabinet","4 drawers","drawer",4),
        new("Base cabinet","2 wire trolleys","wire",2),new("Base cabinet","3 wire trolleys","wire",3),new("Base cabinet","1 wicker basket","wicker",1),new("Base cabinet","2 wicker baskets","wicker",2),new("Base cabinet","3 wicker baskets","wicker",3),
        new("Base cabinet","Bottle pull-out","pullout",2),new("Base cabinet","Open shelves","shelf",2),new("Base cabinet","Solid hinged shutter","solid",1),new("Base cabinet","Double hinged shutters","double",2),
        new("Upper cabinet","Clear glass profile","glass",1),new("Upper cabinet","Frosted glass profile","frosted",1),new("Upper cabinet","Fluted glass profile","fluted",1),new("Upper cabinet","Open display shelves","shelf",3),new("Upper cabinet","Hydraulic lift-up","lift",1),new("Upper cabinet","Bi-fold lift-up","bifold",2),new("Upper cabinet","Solid hinged shutter","solid",1),
        new("Tall unit","Microwave + 2 wicker baskets","tallmicro",2),new("Tall unit","OTG + 2 wicker baskets","talloven",2),new("Tall unit","Microwave + OTG + 2 baskets","tallboth",2),new("Tall unit","4 pantry baskets","wire",4),new("Tall unit","5 pantry shelves","shelf",5)
    };
}
