/*
 * Holds the preview's saved camera and measurement settings, a ceiling test for clicked objects,
 * checks for texture edits, and a queued edit job that is replayed onto the newest scene.
 * PreviewQueuedEdit.Rebase first confirms that the job's Before snapshots still match the latest
 * scene, then hands the job to one builder picked by which request field is set. The texture
 * checks compare whole JSON encodings, so any change beyond the allowed texture fields fails.
 * MeasurementSettings loads and saves its preferences as JSON, validating them on both paths, and
 * Format turns millimetres into a string in the chosen units.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ElviTia;

public sealed class PreviewCameraPreferences
{
    public bool ShowLegacyCurrentViews { get; set; }
    public Dictionary<string, bool> VerticalCorrections { get; set; } = new Dictionary<string, bool>();
    public Dictionary<string, string[]> HiddenObjects { get; set; } = new Dictionary<string, string[]>();
    public Dictionary<string, string> Ratios { get; set; } = new Dictionary<string, string>();
    public Dictionary<string, string> Names { get; set; } = new Dictionary<string, string>();
    public List<string> CustomIds { get; set; } = new List<string>();
    public List<string> Deleted { get; set; } = new List<string>();
    public List<string> RenderCompleted { get; set; } = new List<string>();
    public Dictionary<string, Camera> SavedViews { get; set; } = new Dictionary<string, Camera>();
    public Dictionary<string, double> NearClipsMm { get; set; } = new Dictionary<string, double>();
    public Dictionary<string, string> WallFocusStamps { get; set; } = new Dictionary<string, string>();
    public string LastSavedId { get; set; } = "";
}

/// <summary>
/// Aspect defaults to 4:3 and VerticalCorrection defaults to true, so a pose built only from
/// position, target and field of view gets both.
/// </summary>
public sealed record PreviewCameraPose(Point3D Position, Point3D Target, double Fov, double NearClip = 0, double Aspect = 4d / 3d)
{
    public string[] HiddenIds { get; init; } = Array.Empty<string>();
    public double VerticalShift { get; init; }
    public bool VerticalCorrection { get; init; } = true;
}
public static class PreviewContextTargets
{
    /// <summary>
    /// Searches the label, assembly name and id together, ignoring case, so names like
    /// "False_Ceiling" or "false-ceil" match, as does a Devanagari spelling.
    /// </summary>
    private static bool CeilingPart(SceneObject o) => Regex.IsMatch(o.Label + " " + o.AssemblyName + " " + o.Id, "ceiling|false[ _-]*ceil|सीलिंग", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// A clicked part counts as ceiling if it matches itself or any object in its assembly matches.
    /// An empty AssemblyId skips the group test, so objects with no assembly are never matched to
    /// each other.
    /// </summary>
    public static bool IsCeiling(Scene scene, SceneObject clicked) => CeilingPart(clicked) || (clicked.AssemblyId.Length > 0 && scene.Objects.Any(o => o.AssemblyId == clicked.AssemblyId && CeilingPart(o)));
}

public static class LocalTextureEdit
{
    /// <summary>
    /// Throws when ids is empty or any id is not in the original. Duplicate ids are harmless
    /// because targets are found with Contains.
    /// </summary>
    public static Scene Remove(Scene original, string[] ids)
    {
        if (ids.Length == 0 || ids.Any(id => !original.Objects.Any(o => o.Id == id)))
            throw new IOException("Select the textured surface again.");
        // The edit runs on the result of OpeningGeometry.Copy, not on original.
        var proposed = OpeningGeometry.Copy(original);
        foreach (var target in proposed.Objects.Where(o => ids.Contains(o.Id)))
        {
            // Each target must be a modeled surface that has a texture; mirror and scale are reset
            // to their defaults along with the id.
            if (target.Kind == "asset" || target.TextureId.Length == 0)
                throw new IOException("This surface has no applied texture to remove.");
            target.TextureId = "";
            target.TextureMirror = false;
            target.TextureScale = 1;
        }
        proposed.Validate(); return proposed;
    }
    public static void ValidateRemoval(Scene original, Scene proposed, string[] ids)
    {
        // Rebuilds the expected removal from the original and requires the same JSON encoding as
        // the proposal, so even a change in object order fails.
        if (Json.Encode(Remove(original, ids)) != Json.Encode(proposed))
            throw new IOException("Removing texture must preserve geometry, base materials and unrelated objects.");
    }
    public static void Validate(Scene original, Scene proposed, string[] ids)
    {
        // Proposed is validated before anything else; the HashSet folds repeated ids into one.
        proposed.Validate(); var selected = ids.ToHashSet();
        if (selected.Count == 0 || selected.Any(id => !original.Objects.Any(o => o.Id == id))) throw new IOException("Texture target is missing.");
        // A JSON round trip gives a separate copy, so putting the original texture ids back below
        // leaves proposed unchanged.
        var comparable = System.Text.Json.JsonSerializer.Deserialize<Scene>(Json.Encode(proposed), Json.Options)!;
        foreach (var obj in comparable.Objects.Where(o => selected.Contains(o.Id)))
        {
            // Each selected object must still be a non-asset with a texture id. That id is then
            // swapped back to the original's, so the encodings can only match if texture ids on
            // the selection were the sole change.
            if (obj.Kind == "asset" || obj.TextureId.Length == 0) throw new IOException("Select a modeled surface for texture editing.");
            // Single throws if the original holds the id more than once.
            obj.TextureId = original.Objects.Single(o => o.Id == obj.Id).TextureId;
        }
        if (Json.Encode(original) != Json.Encode(comparable)) throw new IOException("Texture edit cannot change geometry or unrelated objects.");
    }
}
public sealed class PreviewQueuedEdit
{
    public string BatchInstruction { get; set; } = "";
    [System.Text.Json.Serialization.JsonIgnore] public Project? Owner { get; set; }
    /// <summary>
    /// True only when objects were moved or a kitchen boundary was resized and WorkBilling.Category
    /// returns null for this job. JsonIgnore keeps it and Owner out of the saved job.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool NumericEdit => (MovedObjects.Count > 0 || (LocalKitchen?.BoundaryResize ?? false)) && WorkBilling.Category(this) == null;
    public string Source { get; set; } = "";
    public string SourceStamp { get; set; } = "";
    public string WindowAction { get; set; } = "";
    public FaceTextureRequest? FaceTexture { get; set; }
    public string WallFaceId { get; set; } = "";
    public string[] TargetIds { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Snapshots of the targeted objects taken at queue time; Rebase rejects the job if any of them
    /// has changed since.
    /// </summary>
    public List<SceneObject> Before { get; set; } = new List<SceneObject>();
    public SceneObject? Replacement { get; set; }
    public List<SceneObject> Replacements { get; set; } = new List<SceneObject>();
    public List<SceneObject> CopiedObjects { get; set; } = new List<SceneObject>();
    public List<SceneObject> MovedObjects { get; set; } = new List<SceneObject>();
    public ObjectTransformRequest? ObjectTransform { get; set; }
    public LocalKitchenRequest? LocalKitchen { get; set; }
    public WindowCoveringRequest? WindowCovering { get; set; }
    public WallLibraryRequest? LibraryAddition { get; set; }
    public AddOpeningRequest? OpeningCreation { get; set; }
    public bool OpeningChange { get; set; }
    public bool InstructionRemodel { get; set; }
    public bool ReferenceDesign { get; set; }
    public bool WallAddition { get; set; }
    public ElevationImportRequest? ElevationImport { get; set; }
    public MarkedStorageRequest? MarkedStorage { get; set; }
    public WallFace? AdditionFace { get; set; }
    /// <summary>The run the completed edit produced.</summary>
    public string Run { get; set; } = "";
    public bool DeleteObjects { get; set; }
    public bool RemoveTexture { get; set; }
    public bool Texture { get; set; }
    public string Status { get; set; } = "Queued";
    public ModelingChatEntry Entry { get; set; } = new ModelingChatEntry();
    /// <summary>
    /// Each builder that receives latest gets the untouched scene. Only the copy, move, texture and
    /// replacement branches work on the rebased clone.
    /// </summary>
    public static Scene Rebase(Scene latest, PreviewQueuedEdit job, string assetId = "")
    {
        foreach (var old in job.Before)
        {
            // A missing object or a changed encoding stops the job; SingleOrDefault also throws if
            // the id occurs twice.
            var current = latest.Objects.SingleOrDefault(o => o.Id == old.Id);
            if (current == null || Json.Encode(old) != Json.Encode(current))
                throw new IOException("The selected object has changed since this edit was queued. Select it again in the updated preview.");
        }
        var rebased = System.Text.Json.JsonSerializer.Deserialize<Scene>(Json.Encode(latest), Json.Options)!;
        // Branches are tried in a fixed order and the first match wins; a job carrying both
        // LocalKitchen and DeleteObjects runs only the kitchen edit. This branch also writes
        // assetId into the job's own request unless it is a removal.
        if (job.FaceTexture != null) { if (!job.FaceTexture.Remove) job.FaceTexture.TextureId = assetId; return FaceTextureEdit.Create(latest, job.FaceTexture); }
        if (job.LocalKitchen != null) return LocalKitchenLibrary.Create(latest, job.LocalKitchen);
        if (job.DeleteObjects) return LocalObjectDelete.Create(latest, job.TargetIds);
        if (job.RemoveTexture) return LocalTextureEdit.Remove(latest, job.TargetIds);
        if (job.ObjectTransform != null) return ObjectTransformEdit.Create(latest, job.ObjectTransform);
        if (job.WindowCovering != null) return WindowCoveringLibrary.Create(latest, job.WindowCovering);
        if (job.LibraryAddition != null) return BuiltInWallLibrary.Create(latest, job.LibraryAddition);
        if (job.CopiedObjects.Count > 0)
        {
            // Each copy goes through JSON so the scene gets its own objects rather than the ones
            // held by the job.
            rebased.Objects.AddRange(job.CopiedObjects.Select(o => System.Text.Json.JsonSerializer.Deserialize<SceneObject>(Json.Encode(o), Json.Options)!));
            PreviewObjectCopy.Validate(latest, rebased, job.TargetIds); return rebased;
        }
        if (job.OpeningCreation != null) return AddOpening.Create(latest, job.OpeningCreation);
        if (job.MovedObjects.Count > 0)
        {
            foreach (var moved in job.MovedObjects)
            {
                // Single throws if a moved id is missing or repeated in the latest scene.
                var target = rebased.Objects.Single(o => o.Id == moved.Id);
                target.Position = moved.Position.ToArray();
                // Size is taken only for opening changes, which are checked by OpeningGeometry
                // instead of PreviewObjectMove.
                if (job.OpeningChange) target.Size = moved.Size.ToArray();
            }
            if (job.OpeningChange) OpeningGeometry.Validate(latest, rebased, job.TargetIds);
            else PreviewObjectMove.Validate(latest, rebased, job.TargetIds);
        }
        else if (job.Texture)
        {
            // Every selected object gets the new assetId before LocalTextureEdit.Validate checks
            // that nothing else changed.
            foreach (var target in rebased.Objects.Where(o => job.TargetIds.Contains(o.Id))) target.TextureId = assetId;
            LocalTextureEdit.Validate(latest, rebased, job.TargetIds);
        }
        else
        {
            // A list of replacements wins over the single Replacement; with neither set the job
            // fails.
            var replacements = job.Replacements.Count > 0 ? job.Replacements : new List<SceneObject> { job.Replacement ?? throw new IOException("Replacement data is missing.") };
            // Replacements go where the first target stood. If that is 3, three replacements land
            // at 3, 4 and 5 in their list order; Clamp keeps Insert in range when no target is
            // found and the index is -1.
            var index = rebased.Objects.FindIndex(o => job.TargetIds.Contains(o.Id));
            rebased.Objects.RemoveAll(o => job.TargetIds.Contains(o.Id));
            foreach (var replacement in replacements)
            {
                var target = System.Text.Json.JsonSerializer.Deserialize<SceneObject>(Json.Encode(replacement), Json.Options)!;
                // Each inserted clone is stamped with the assetId passed in, overriding the value
                // it was queued with.
                target.AssetId = assetId;
                rebased.Objects.Insert(Math.Clamp(index++, 0, rebased.Objects.Count), target);
            }
            ModelReplacement.Validate(latest, rebased, job.TargetIds);
        }
        return rebased;
    }
}

/// <summary>
/// Triangle is -1 and SnapKind is "Surface" unless a hit sets them.
/// </summary>
public sealed record MeasureHit(Point3D Point, bool Snapped, int Triangle = -1, string SnapKind = "Surface");
public sealed class MeasurementPreferences
{
    /// <summary>
    /// Must be one of MeasurementSettings.Fractions; 16 means sixteenths of an inch.
    /// </summary>
    public int FractionDenominator { get; set; } = 16;
    public string Units { get; set; } = "Feet / Inches";
    public bool SnapToVertices { get; set; } = true;
    public string SnapMode { get; set; } = "All";
}
public static class MeasurementSettings
{
    public static readonly int[] Fractions = { 1, 2, 4, 8, 16, 32, 64 };
    public static readonly string[] Units = { "Feet / Inches", "Millimeters", "Centimeters", "Meters" };
    /// <summary>
    /// Denominator 1 is labelled as whole inches, every other value as "1/n″", such as "1/8″".
    /// </summary>
    public static KeyValuePair<int, string>[] FractionChoices => Fractions.Select(n => new KeyValuePair<int, string>(n, n == 1 ? "Whole ″ (no fractions)" : "1/" + n + "″")).ToArray();
    private static string FileName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElviTia", "preview-measurements.json");
    public static MeasurementPreferences Read(string fallback, string? path = null)
    {
        // When the file exists it is read as is. Otherwise the fallback unit is used if it is a
        // known unit, else feet and inches. Both paths are validated, so a bad file throws
        // InvalidDataException.
        var p = File.Exists(path ?? FileName) ? Json.Read<MeasurementPreferences>(path ?? FileName) : new MeasurementPreferences { Units = Units.Contains(fallback) ? fallback : "Feet / Inches" };
        Validate(p); return p;
    }
    public static void Save(MeasurementPreferences p, string? path = null)
    {
        // Validating before writing keeps unsupported values out of the file.
        Validate(p); Json.Save(path ?? FileName, p);
    }
    private static void Validate(MeasurementPreferences p)
    {
        if (!Fractions.Contains(p.FractionDenominator)) throw new InvalidDataException("Choose a supported fraction precision.");
        if (!new[] { "All", "Corner", "Midpoint", "Edge", "Face centre" }.Contains(p.SnapMode)) throw new InvalidDataException("Choose a valid snap type.");
        if (!Units.Contains(p.Units)) throw new InvalidDataException("Choose feet/inches, mm, cm or meters.");
    }
    public static string Format(double mm, string unit, int precision = 16)
    {
        // NaN, infinity and negatives are rejected; zero is allowed and gives "0′ 0″".
        if (!double.IsFinite(mm) || mm < 0) throw new InvalidDataException("Invalid measured distance.");
        // Metric output uses the current culture with at most two decimals; 1234.567 mm in
        // centimetres shows as "123.46 cm" under en-US.
        if (unit == "Millimeters") return mm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " mm";
        if (unit == "Centimeters") return (mm / 10).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " cm";
        if (unit == "Meters") return (mm / 1000).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " m";
        if (unit != "Feet / Inches") throw new InvalidDataException("Unknown measurement units.");
        if (!Fractions.Contains(precision)) throw new InvalidDataException("Choose a supported fraction precision.");
        // Counts whole 1/precision-inch steps, rounding halves away from zero: 12.7 mm at 16 is 8
        // steps, shown as "0′ 0 1/2″".
        var steps = (long)Math.Round(mm / 25.4 * precision, MidpointRounding.AwayFromZero);
        // With 630 and 16: stepsPerFoot is 192, so 3 ft, 54 remain, 3 in, n is 6. The result is 3′ 3 3/8″.
        long stepsPerFoot = 12L * precision, ft = steps / stepsPerFoot, inch = steps % stepsPerFoot / precision, n = steps % precision, d = precision;
        // The denominator is a power of two, so halving both parts while the numerator is even
        // fully reduces it: 6/16 becomes 3/8.
        while (n > 0 && n % 2 == 0) { n /= 2; d /= 2; }
        // The fraction is left out when no steps remain: 304.8 mm is 192 steps and shows as "1′
        // 0″".
        return ft + "′ " + inch + (n > 0 ? " " + n + "/" + d : "") + "″";
    }
}
