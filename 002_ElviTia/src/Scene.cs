/*
 * Holds the model scene as JSON: objects, cameras, rooms, lights, and edits to CAD blocks and
 * native nodes. From reads a scene file and stamps Id from the name of its folder and Created from
 * the file's write time. Read also attaches the project's room setup, and Save writes back to the
 * project's current model path. Because Id, Created and Room are not serialized, Clone copies them
 * by hand after a JSON round trip. Validate checks counts, identifiers and numeric ranges, and
 * throws InvalidDataException at the first rule that fails.
 */
using System.Text.Json.Serialization;

namespace ElviTia;

public sealed class Scene
{
    public string BaseKitchenHandle { get; set; } = "";
    public Dictionary<string, string> WallSectionNames { get; set; } = new();
    public string Clarification { get; set; } = "";
    public string Summary { get; set; } = "";
    public string[] Assumptions { get; set; } = Array.Empty<string>();
    public List<SceneObject> Objects { get; set; } = new();
    public List<Camera> Cameras { get; set; } = new();
    public List<CameraRoom> Rooms { get; set; } = new();
    public List<Light> Lights { get; set; } = new();
    public List<CadBlockEdit> CadBlockEdits { get; set; } = new();
    public List<NativeEdit> NativeEdits { get; set; } = new();

    /// <summary>The run folder name and file time of the scene file this scene was read from.</summary>
    [JsonIgnore] public string Id { get; private set; } = "";
    /// <summary>
    /// Set by From to the scene file's last write time in UTC.
    /// </summary>
    [JsonIgnore] public DateTime Created { get; private set; }
    /// <summary>The project's room heights; Read fills it from the project.</summary>
    [JsonIgnore] public RoomSetup Room { get; set; } = RoomSetup.Defaults();

    /// <summary>
    /// Returns the first object with this exact, case-sensitive Id, or null. After Validate, Ids
    /// are unique.
    /// </summary>
    public SceneObject? Object(string id) => Objects.FirstOrDefault(o => o.Id == id);

    /// <summary>
    /// Deep copies the scene by encoding and decoding it with the same JSON options.
    /// </summary>
    public Scene Clone()
    {
        var copy = System.Text.Json.JsonSerializer.Deserialize<Scene>(Json.Encode(this), Json.Options)!;
        // The serializer skips these JsonIgnore properties, so without this line the copy would
        // have an empty Id, a default Created and default room heights.
        copy.Id = Id; copy.Created = Created; copy.Room = Room;
        return copy;
    }

    public static Scene From(string path)
    {
        var scene = Json.Read<Scene>(path);
        // Id is the name of the folder that holds the file. For example, "runs/r42/scene.json"
        // gives "r42". GetFullPath lets a bare relative file name still resolve to a folder.
        scene.Id = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(path)))!;
        scene.Created = File.GetLastWriteTimeUtc(path);
        return scene;
    }

    /// <summary>The current run's scene.</summary>
    public static Scene Read(Project p)
    {
        // Reads the file at the project's CurrentModel path.
        var scene = From(p.CurrentModel);
        scene.Room = p.RoomSetup;
        return scene;
    }

    /// <summary>
    /// Writes to the same path that Read uses. Id, Created and Room are not written.
    /// </summary>
    public void Save(Project p) => Json.Save(p.CurrentModel, this);

    public void Validate()
    {
        // The limits are: Summary up to 4000 characters, at most 50 assumptions, and each
        // assumption up to 2000 characters.
        if (Summary == null || Summary.Length > 4000 || Assumptions == null || Assumptions.Length > 50 || Assumptions.Any(x => x == null || x.Length > 2000))
            throw new InvalidDataException("Invalid scene description.");
        if (Objects == null)
            throw new InvalidDataException("AI did not return a valid object list. No model was created.");
        // A scene with no objects is allowed only when it carries native or CAD block edits.
        if (Objects.Count == 0 && (NativeEdits == null || NativeEdits.Count == 0) && CadBlockEdits.Count == 0)
        {
            // The message prefers Clarification, then Summary, then a fixed request to clarify.
            string guidance = string.IsNullOrWhiteSpace(Clarification)
                ? (string.IsNullOrWhiteSpace(Summary) ? "Please clarify the drawing measurements or requested objects in chat." : Summary)
                : Clarification;
            throw new InvalidDataException("AI returned no walls, doors or other model geometry. " + guidance);
        }
        SceneComplexity.Validate(Objects);
        if (Cameras == null || Cameras.Count == 0) throw new InvalidDataException("Model preview cameras could not be prepared. No new model was applied.");
        if (Cameras.Count > 120) throw new InvalidDataException("Too many preview views were returned. Reduce the room scope.");
        if (Lights == null || Lights.Count > 12) throw new InvalidDataException("Unexpected lighting data in the model response. This workflow does not require lights.");

        var ids = new HashSet<string>();
        foreach (var o in Objects)
        {
            // An Id must start with a letter and be at most 64 characters of letters, digits and
            // underscores. "wall_1" passes and "1wall" fails. HashSet.Add returns false on a
            // repeat, which rejects duplicates.
            if (o == null || o.Id is null || !System.Text.RegularExpressions.Regex.IsMatch(o.Id, "^[a-zA-Z][a-zA-Z0-9_]{0,63}$") || !ids.Add(o.Id))
                throw new InvalidDataException("Object IDs must be unique simple identifiers.");
            if (o.Category is not ("" or "architecture" or "furniture" or "decorative_prop" or "lighting_fixture"))
                throw new InvalidDataException("Invalid object category.");
            if (o.Kind is not ("box" or "cylinder" or "sphere" or "asset"))
                throw new InvalidDataException("Unsupported geometry.");
            // Each ID must be empty or "a_" followed by 12 lowercase hex digits. An asset needs an
            // AssetId and no TextureId, while other kinds must have no AssetId but may have a
            // texture.
            if (o.AssetId is null || o.TextureId is null
                || !System.Text.RegularExpressions.Regex.IsMatch(o.AssetId, "^(|a_[0-9a-f]{12})$")
                || !System.Text.RegularExpressions.Regex.IsMatch(o.TextureId, "^(|a_[0-9a-f]{12})$")
                || (o.Kind == "asset" && (o.AssetId == "" || o.TextureId != ""))
                || (o.Kind != "asset" && o.AssetId != ""))
                throw new InvalidDataException("Invalid asset ID.");
            if (o.Label == null || o.Label.Length > 160)
                throw new InvalidDataException("Invalid object label.");
            // Size components are at least 1, so no object can be flat or zero-sized. Rotations
            // stay within ±360 degrees and colours within 0 to 255.
            Vector(o.Position, -1000000, 1000000); Vector(o.Size, 1, 200000); Vector(o.Rotation, -360, 360); Vector(o.Color, 0, 255);
            CurvedGeometry.Validate(o);
            // A finish needs a unit normal, checked on its squared length with a tolerance of
            // 0.001. For example, (0.6, 0.8, 0) gives 0.36 + 0.64 = 1. It also needs four UV
            // values whose last two are positive.
            if (o.FinishFaceKey.Length > 0)
            {
                if (o.FinishNormal.Length != 3 || o.FinishUv.Length != 4 ||
                    o.FinishNormal.Concat(o.FinishUv).Any(v => !double.IsFinite(v)) ||
                    Math.Abs(o.FinishNormal.Sum(v => v * v) - 1) > 0.001 ||
                    o.FinishUv[2] <= 0 || o.FinishUv[3] <= 0)
                    throw new InvalidDataException("Invalid bounded face finish.");
            }
            // A scale of 0.05 to 20 is the 5% to 2000% range named in the message.
            if (!double.IsFinite(o.TextureScale) || o.TextureScale is < 0.05 or > 20)
                throw new InvalidDataException("Texture scale must be between 5% and 2000%.");
            if (!double.IsFinite(o.Opacity) || o.Opacity is < 0 or > 1) throw new InvalidDataException("Invalid opacity.");
        }
        if (Rooms == null || Rooms.Count > 20) throw new InvalidDataException("Invalid room list.");
        foreach (var room in Rooms) room.Validate();
        foreach (var c in Cameras)
        {
            Vector(c.Position, -1000000, 1000000); Vector(c.Target, -1000000, 1000000);
            // The squared distance from camera to target must be at least 1. For example, position
            // (0,0,0) with target (0,0,0.5) gives 0.25 and is rejected. The field of view must be
            // from 20 to 100.
            if (c.Position.Zip(c.Target).Sum(x => Math.Pow(x.First - x.Second, 2)) < 1 || (!double.IsFinite(c.Fov)) || c.Fov is < 20 or > 100) throw new InvalidDataException("Invalid camera.");
        }
        foreach (var l in Lights)
        {
            Vector(l.Position, -1000000, 1000000); Vector(l.Color, 0, 255);
            if (!double.IsFinite(l.Intensity) || l.Intensity is < 0.01 or > 5) throw new InvalidDataException("Invalid light intensity.");
        }
        // A null native edit list is rejected here. At most 100 edits are allowed.
        if (NativeEdits == null || NativeEdits.Count > 100) throw new InvalidDataException("Too many native model edits.");
        foreach (var n in NativeEdits)
        {
            if (n == null || string.IsNullOrWhiteSpace(n.NodeName) || n.NodeName.Length > 160 || n.Operation is not ("move" or "rotate" or "recolor" or "hide" or "delete"))
                throw new InvalidDataException("Invalid native model edit.");
            // A NodeId is either empty or "n_" followed by 32 lowercase hex digits.
            if (n.NodeId is null || !System.Text.RegularExpressions.Regex.IsMatch(n.NodeId, "^(|n_[0-9a-f]{32})$"))
                throw new InvalidDataException("Invalid stable native object ID.");
            // A null TextureId is treated as empty and passes.
            if (n.NodeName.Any(char.IsControl) || !System.Text.RegularExpressions.Regex.IsMatch(n.TextureId ?? "", "^(|a_[0-9a-f]{12})$"))
                throw new InvalidDataException("Invalid native edit target or texture.");
            Vector(n.Position, -1000000, 1000000); Vector(n.Rotation, -360, 360); Vector(n.Color, 0, 255);
        }
    }
    /// <summary>
    /// Requires exactly three finite components, each within min to max inclusive.
    /// </summary>
    static void Vector(double[] v, double min, double max)
    { if (v == null || v.Length != 3 || v.Any(n => !double.IsFinite(n) || n < min || n > max)) throw new InvalidDataException("Invalid scene vector."); }
}

/// <summary>
/// One change to a node of the native model. Validate allows only the operations move, rotate,
/// recolor, hide and delete.
/// </summary>
public sealed class NativeEdit
{
    public string NodeName { get; set; } = "";
    public string NodeId { get; set; } = "";
    public string Operation { get; set; } = "";
    public double[] Position { get; set; } = new double[3];
    public double[] Rotation { get; set; } = new double[3];
    public double[] Color { get; set; } = new double[] { 210, 210, 210 };
    public string TextureId { get; set; } = "";
}

/// <summary>
/// One model part. Validate requires Position, Size and Rotation to have three entries, and Color
/// three entries from 0 to 255.
/// </summary>
public sealed class SceneObject
{
    public string CeilingRoomId { get; set; } = "";
    public double ProfileHandleRelief { get; set; }
    public SceneObject? KitchenBayFront { get; set; }
    public string KitchenPartStamp { get; set; } = "";
    public string KitchenBayKey { get; set; } = "";
    public string AssemblyId { get; set; } = "";
    public string AssemblyName { get; set; } = "";
    public double ArchRise { get; set; }
    public double FrameWidth { get; set; }
    public double BevelRadius { get; set; }
    public string Profile { get; set; } = "";
    public string WallFace1Name { get; set; } = "";
    public string WallFace2Name { get; set; } = "";
    public double[] WallFaceNormal { get; set; } = Array.Empty<double>();
    public string WallCode { get; set; } = "";
    public string WallName { get; set; } = "";

    /// <summary>
    /// A cleaned label for display. It is not serialized.
    /// </summary>
    [JsonIgnore]
    public string DisplayLabel => CustomerCopy.Clean(Label);

    public double[][] PlanOutline { get; set; } = Array.Empty<double[]>();
    public double[][][] PlanDetails { get; set; } = Array.Empty<double[][]>();
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Kind { get; set; } = "box";
    public string Category { get; set; } = "";
    public string AssetId { get; set; } = "";
    public string[] AssetNodes { get; set; } = Array.Empty<string>();
    public string TextureId { get; set; } = "";
    public double[] Position { get; set; } = Array.Empty<double>();
    public double[] Size { get; set; } = Array.Empty<double>();
    public double[] Rotation { get; set; } = new double[3];
    public double[] Color { get; set; } = new double[] { 210, 210, 210 };
    public bool MirrorX { get; set; }
    public bool TextureMirror { get; set; }
    public string FinishFaceKey { get; set; } = "";
    public string FinishFaceId { get; set; } = "";
    public double[] FinishNormal { get; set; } = Array.Empty<double>();
    public double[] FinishUv { get; set; } = Array.Empty<double>();
    public double TextureScale { get; set; } = 1;
    public double Opacity { get; set; } = 1;
    public bool MoveLocked { get; set; }
    public string Role { get; set; } = "";
    public ObjectGeometry Geometry { get; set; } = new();

    /// <summary>Plan centre and footprint: Position[0..1] and Size[0..1].</summary>
    [JsonIgnore] public double X { get => Position[0]; set => Position[0] = value; }
    /// <summary>
    /// X, Y, Width and Depth read and write the array entries directly, so Position and Size need
    /// at least two entries before these are used.
    /// </summary>
    [JsonIgnore] public double Y { get => Position[1]; set => Position[1] = value; }
    [JsonIgnore] public double Width { get => Size[0]; set => Size[0] = value; }
    [JsonIgnore] public double Depth { get => Size[1]; set => Size[1] = value; }
}

/// <summary>An explicit mesh: vertex positions and face indices, each base64-encoded.</summary>
public sealed class ObjectGeometry
{
    public string PositionsBase64 { get; set; } = "";
    public string FacesBase64 { get; set; } = "";
}

/// <summary>
/// A preview viewpoint. Its default Fov of 60 lies within the 20 to 100 range that Validate
/// enforces.
/// </summary>
public sealed class Camera
{
    public string Name { get; set; } = "";
    public string RoomId { get; set; } = "";
    public string Perspective { get; set; } = "";
    public double[] Position { get; set; } = Array.Empty<double>();
    public double[] Target { get; set; } = Array.Empty<double>();
    public double Fov { get; set; } = 60;
    public double VerticalShift { get; set; }
}

/// <summary>
/// The defaults (warm colour, intensity 0.8) lie within the ranges Validate checks. Position has no
/// default and must be set to three values.
/// </summary>
public sealed class Light
{
    public double[] Position { get; set; } = Array.Empty<double>();
    public double[] Color { get; set; } = new double[] { 255, 245, 230 };
    public double Intensity { get; set; } = .8;
}
