/*
 * Keeps each project's preview camera settings in one JSON file and turns them into the camera
 * list, the poses and the render bookkeeping that the preview uses. Every write goes through
 * Change, which holds an exclusive lock file while it reads, edits and saves the whole document,
 * and then schedules background renders. Cameras are looked up by their own id and also by an
 * alias, so settings stored under either key still apply. Stored and Pose convert between
 * normalized preview-mesh coordinates and millimetre world coordinates, and each is the inverse of
 * the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;

namespace ElviTia;

/// <summary>Preview camera metadata. Built-in poses remain code-synthesized; custom views store native cameras.</summary>
public static class PreviewCameras
{
    /// <summary>
    /// This relative path is resolved against the project. Read loads it, and only Change writes
    /// it.
    /// </summary>
    const string Preferences = "Preview/cameras.json";
    /// <summary>
    /// A null id or an id with no entry both return an empty array.
    /// </summary>
    public static string[] Hidden(Project p, string id) => id is null ? [] : Read(p).HiddenObjects.GetValueOrDefault(id, []);
    public static void SetHidden(Project p, string id, IEnumerable<string> ids, bool hidden)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new IOException("Choose a saved camera first.");
        Change(p, prefs =>
        {
            // The ordinal set merges the new ids into the stored list and drops duplicates.
            var set = prefs.HiddenObjects.GetValueOrDefault(id, []).ToHashSet(StringComparer.Ordinal);
            foreach (var item in ids)
            {
                if (hidden) set.Add(item); else set.Remove(item);
            }
            // The array is sorted so the saved output does not depend on the order of insertion.
            prefs.HiddenObjects[id] = set.Order().ToArray();
        });
    }
    public static Scene ReadScene(Project project, string run)
    {
        var scene = Json.Read<Scene>(project.Resolve(run + "/scene.json")); WallIdentity.Ensure(scene); return scene;
    }
    public static string LegacyId(Camera c)
    {
        // The id comes from the JSON serialization of the camera, so a change to any serialized
        // field gives a different id. It keeps the first 20 of the 64 hex characters of the
        // SHA-256 hash and appends ":0".
        var json = JsonSerializer.Serialize(c); return "model:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).Substring(0, 20) + ":0";
    }

    public static List<PreviewCameraEntry> All(Scene scene) => PreviewCameraDefaults.Create(scene, false);
    /// <summary>
    /// An entry without a native camera uses its own id as its alias.
    /// </summary>
    static string Alias(PreviewCameraEntry entry) => entry.Native is null ? entry.Id : LegacyId(entry.Native);

    public static List<PreviewCameraEntry> Visible(Project project, Scene scene)
    {
        var prefs = Read(project);
        var entries = PreviewCameraDefaults.Create(scene, project.Type == "Exterior");
        // Custom ids with no saved view are skipped.
        foreach (var id in prefs.CustomIds)
            if (prefs.SavedViews.TryGetValue(id, out var c))
                entries.Add(new(id, "Custom camera", null, c));
        // An entry is dropped if it is a hidden legacy view or if it was deleted by id or by
        // alias. A name stored under the id wins over one stored under the alias.
        return entries.Where(c => !IsLegacyCurrentView(prefs, c.Id) && !prefs.Deleted.Contains(c.Id) && !prefs.Deleted.Contains(Alias(c))).Select(c => prefs.Names.TryGetValue(c.Id, out var name) || prefs.Names.TryGetValue(Alias(c), out name) ? c with { Name = name } : c).ToList();
    }
    /// <summary>
    /// Hides custom cameras named "Current view · " followed by two digits, a word with no spaces
    /// and an hh:mm:ss time, unless Restore has turned ShowLegacyCurrentViews on.
    /// </summary>
    static bool IsLegacyCurrentView(PreviewCameraPreferences prefs, string id) =>
        !prefs.ShowLegacyCurrentViews && prefs.CustomIds.Contains(id) && prefs.Names.TryGetValue(id, out var name) && Regex.IsMatch(name, "^Current view · [0-9]{2} [^\\s]+ [0-9]{2}:[0-9]{2}:[0-9]{2}$");
    /// <summary>Returns a listed camera by id, refusing cameras that are marked Render Completed.</summary>
    public static PreviewCameraEntry RequireFixedCamera(Project p, Scene scene, string id)
    {
        // Only visible entries qualify, so a deleted camera is reported as not chosen.
        var entry = Visible(p, scene).FirstOrDefault(e => e.Id == id) ?? throw new IOException("Choose a saved camera in Cameras before rendering. Use Add camera only when you want a new angle.");
        // Both keys are checked because completion may have been recorded under either one.
        if (IsRenderCompleted(p, entry.Id) || IsRenderCompleted(p, Alias(entry))) throw new IOException("This camera is marked Render Completed. Uncheck it in the Render panel to render it again.");
        return entry;
    }

    /// <summary>
    /// The preferences file is read again on every call.
    /// </summary>
    public static HashSet<string> Completed(Project p) => Read(p).RenderCompleted.ToHashSet(StringComparer.Ordinal);
    public static bool IsRenderCompleted(Project p, string? id) => id is not null && Completed(p).Contains(id);
    public static List<PreviewCameraEntry> PendingRenders(Project p, Scene scene)
    {
        var completed = Completed(p);
        return Visible(p, scene).Where(e => !completed.Contains(e.Id) && !completed.Contains(Alias(e))).ToList();
    }
    /// <summary>
    /// Only ids in the shown scope are changed. For example, stored [a, x], shown {a, b} and
    /// completed {b} give [x, b]. Ids outside the scope keep their flag.
    /// </summary>
    public static void SetRenderCompleted(Project p, IEnumerable<string> shown, IEnumerable<string> completed)
    {
        var scope = shown.ToHashSet(StringComparer.Ordinal);
        var selected = completed.ToHashSet(StringComparer.Ordinal);
        // Every id marked completed must also be in the shown set.
        if (!selected.IsSubsetOf(scope)) throw new InvalidDataException("Choose a listed camera.");
        Change(p, prefs =>
        {
            prefs.RenderCompleted.RemoveAll(scope.Contains);
            prefs.RenderCompleted.AddRange(selected);
            prefs.RenderCompleted = prefs.RenderCompleted.Distinct().ToList();
        });
    }

    public static bool IsLastSaved(string? id, PreviewCameraEntry entry) => entry.Id == id || Alias(entry) == id;
    public static string Add(Project p, string name, PreviewCameraPose pose, PreviewMesh mesh, double mmPerUnit)
    {
        name = CleanName(name);
        // A random GUID in "N" form makes each custom id unique, even when two cameras share a
        // name.
        var id = "custom:" + Guid.NewGuid().ToString("N");
        var (camera, clip) = Stored(pose, mesh, mmPerUnit);
        Change(p, prefs =>
        {
            prefs.CustomIds.Add(id);
            // Hidden ids are deduplicated and sorted, the same way SetHidden stores them.
            prefs.HiddenObjects[id] = pose.HiddenIds.Distinct().Order().ToArray();
            prefs.Names[id] = name; prefs.SavedViews[id] = camera; prefs.NearClipsMm[id] = clip;
            prefs.Ratios[id] = CameraFrame.Name(pose.Aspect);
            // Adding a camera also makes it the last saved camera.
            prefs.LastSavedId = id; prefs.VerticalCorrections[id] = pose.VerticalCorrection;
        });
        return id;
    }

    static string CleanName(string name)
    {
        // The length is checked after trimming, and any control character is rejected.
        name = name.Trim(); if (name.Length is < 1 or > 120 || name.Any(char.IsControl)) throw new InvalidDataException("Enter a camera name of 1–120 characters.");
        return name;
    }
    /// <summary>
    /// A missing file gives default preferences and is not created until the first Change.
    /// </summary>
    static PreviewCameraPreferences Read(Project p) => File.Exists(p.Resolve(Preferences)) ? Json.Read<PreviewCameraPreferences>(p.Resolve(Preferences)) : new();
    public static string Rename(Project p, string id, string name)
    {
        name = CleanName(name); if (string.IsNullOrWhiteSpace(id)) throw new InvalidDataException("Choose a camera to rename.");
        Change(p, prefs => prefs.Names[id] = name); return name;
    }
    /// <summary>
    /// Deleting twice leaves the list unchanged.
    /// </summary>
    public static void Delete(Project p, string id) => Change(p, prefs => { if (!prefs.Deleted.Contains(id)) prefs.Deleted.Add(id); });
    /// <summary>
    /// Clears every deletion and also shows the legacy current-view cameras again.
    /// </summary>
    public static void Restore(Project p) => Change(p, prefs => { prefs.Deleted.Clear(); prefs.ShowLegacyCurrentViews = true; });
    static void Change(Project p, Action<PreviewCameraPreferences> edit)
    {
        Directory.CreateDirectory(p.Resolve("Preview"));
        // FileShare.None makes a concurrent open fail with IOException instead of waiting. The
        // using declaration holds the lock until the method ends, so it covers the read, the edit,
        // the save and the scheduling.
        using var gate = new FileStream(p.Resolve("Preview/cameras.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var prefs = Read(p); edit(prefs); Json.Save(p.Resolve(Preferences), prefs);
        BackgroundCameraRenders.Schedule(p);
    }
    public static string? LastSaved(Project p) => Read(p).LastSavedId;
    public static void SaveView(Project p, string id, PreviewCameraPose pose, PreviewMesh mesh, double mmPerUnit)
    {
        if (string.IsNullOrWhiteSpace(id) || mmPerUnit <= 0 || !double.IsFinite(mmPerUnit) || mesh.SourceExtent <= 0) throw new InvalidDataException("Choose a camera before saving its view.");
        var (saved, clip) = Stored(pose, mesh, mmPerUnit);
        // A stamp is recorded only for "wall:" ids when the current run has a scene. If no face
        // matches, the stamp is empty.
        var stamp = ""; if (id.StartsWith("wall:") && File.Exists(p.Resolve(p.CurrentRun + "/scene.json")))
        {
            var face = WallFaces.All(ReadScene(p, p.CurrentRun)).FirstOrDefault(f => "wall:" + f.Id == id);
            stamp = FaceStamp(face);
        }
        // An empty stamp leaves any earlier stamp for this id in place.
        Change(p, prefs => { prefs.SavedViews[id] = saved; prefs.NearClipsMm[id] = clip; prefs.Ratios[id] = CameraFrame.Name(pose.Aspect); prefs.LastSavedId = id; prefs.VerticalCorrections[id] = pose.VerticalCorrection; if (stamp.Length > 0) prefs.WallFocusStamps[id] = stamp; });
    }

    static (Camera Camera, double NearClipMm) Stored(PreviewCameraPose pose, PreviewMesh mesh, double mmPerUnit)
    {
        // Maps a normalized point to millimetres. For example, X 0.5 with extent 2000, centre X
        // 100 and 1 mm per unit gives (1000 + 100) × 1 = 1100.
        double[] World(Point3D point) => [
            (point.X * mesh.SourceExtent + mesh.SourceCenter.X) * mmPerUnit,
            (point.Y * mesh.SourceExtent + mesh.SourceCenter.Y) * mmPerUnit,
            (point.Z * mesh.SourceExtent + mesh.SourceCenter.Z) * mmPerUnit
        ];
        if (!double.IsFinite(mmPerUnit) || mmPerUnit <= 0 || !double.IsFinite(mesh.SourceExtent) || mesh.SourceExtent <= 0) throw new InvalidDataException("Invalid preview scale.");
        var camera = new Camera { Position = World(pose.Position), Target = World(pose.Target), Fov = pose.Fov, VerticalShift = pose.VerticalShift };
        Validate(camera);
        // The near clip is scaled by the same extent and mm factor as the positions, then stored
        // in millimetres.
        var clip = pose.NearClip * mesh.SourceExtent * mmPerUnit;
        if (!double.IsFinite(clip) || clip < 0) throw new InvalidDataException("Invalid near clipping distance.");
        return (camera, clip);
    }
    static string FaceStamp(WallFace? face)
    {
        // A missing or unconstrained area gives an empty stamp, so the saved view then applies
        // without a stamp check.
        var a = face?.Area; if (a is null || !a.Constrained) return "";
        return CompactPlanning.Encode(new { NameKey = face!.NameKey, a.StartMm, a.EndMm, a.SurfaceMm, a.BottomMm, a.TopMm });
    }

    public static PreviewCameraPose Resolve(Project p, Scene scene, PreviewCameraEntry entry, PreviewMesh mesh, double mmPerUnit, double aspect)
    {
        var prefs = Read(p);
        // The incoming aspect is replaced by the stored ratio for this id, or by 4:3 if there is
        // none. The ratio is looked up by id only, not by alias.
        aspect = CameraFrame.Aspect(prefs.Ratios.GetValueOrDefault(entry.Id, "4:3"));
        // The saved view is found under the id first, then under the alias.
        var previewAlias = prefs.SavedViews.ContainsKey(entry.Id) ? entry.Id : Alias(entry);
        // Wall-specific saved views are keyed by the wall face and a constrained-area stamp.
        var currentStamp = FaceStamp(entry.Face);
        // For a constrained wall face, the saved view is used only while its stored stamp matches
        // the face's current stamp. Otherwise the code falls through to the computed default pose.
        if (currentStamp.Length == 0 || prefs.WallFocusStamps.GetValueOrDefault(previewAlias) == currentStamp)
        if (prefs.SavedViews.TryGetValue(previewAlias, out var saved))
        {
            // A missing clip reads as 0.
            var clip = prefs.NearClipsMm.GetValueOrDefault(previewAlias);
            if (!double.IsFinite(clip) || clip < 0) throw new InvalidDataException("Invalid saved near clipping distance.");
            // Face is cleared so that Pose uses the saved native camera and not the wall focus.
            // The clip is divided back into normalized units.
            return CameraVerticalCorrection.Apply(Pose(scene, entry with { Face = null, Native = saved }, mesh, mmPerUnit, aspect) with
            {
                NearClip = clip / (mesh.SourceExtent * mmPerUnit), Aspect = aspect, HiddenIds = Hidden(p, entry.Id),
                VerticalCorrection = prefs.VerticalCorrections.GetValueOrDefault(previewAlias, true)
            });
        }
        // Vertical correction defaults to true when nothing has been stored.
        return CameraVerticalCorrection.Apply(Pose(scene, entry, mesh, mmPerUnit, aspect) with { Aspect = aspect, HiddenIds = Hidden(p, entry.Id), VerticalCorrection = prefs.VerticalCorrections.GetValueOrDefault(previewAlias, true) });
    }
    static void Validate(Camera camera)
    {
        // Requires a shift within [-1, 1], three finite coordinates for position and target, an
        // fov strictly between 0 and 179, and a squared eye-to-target distance of at least 1e-12.
        if (!double.IsFinite(camera.VerticalShift) || Math.Abs(camera.VerticalShift) > 1 ||
            camera.Position.Length != 3 || camera.Target.Length != 3 || camera.Position.Concat(camera.Target).Any(v => !double.IsFinite(v)) || !double.IsFinite(camera.Fov) || camera.Fov <= 0 || camera.Fov >= 179 ||
            camera.Position.Zip(camera.Target, (a, b) => (a - b) * (a - b)).Sum() < 1e-12)
            throw new InvalidDataException("Invalid saved camera view.");
    }

    public static PreviewCameraPose Pose(Scene scene, PreviewCameraEntry entry, PreviewMesh mesh, double mmPerUnit, double aspect)
    {
        Point3D Normalize(double[] values)
        {
            if (values.Length != 3 || values.Any(v => !double.IsFinite(v))) throw new InvalidDataException("Invalid camera coordinates.");
            // This is the inverse of World in Stored: divide by mm per unit, subtract the centre,
            // then divide by the extent.
            var offset = (new Point3D(values[0] / mmPerUnit, values[1] / mmPerUnit, values[2] / mmPerUnit) - mesh.SourceCenter) / mesh.SourceExtent;
            return new Point3D(offset.X, offset.Y, offset.Z);
        }
        if (entry.Face is not null)
        {
            var focus = PreviewWallFocus.Create(scene, entry.Face, mesh, mmPerUnit, 50, aspect);
            // The eye is placed Distance away from the target, along the yaw direction in the XY
            // plane, with fov 50. The 4:3 aspect returned here is overridden by Resolve.
            return new(focus.Target + new Vector3D(Math.Cos(focus.Yaw), Math.Sin(focus.Yaw), 0) * focus.Distance, focus.Target, 50, 0, 4.0 / 3.0);
        }
        var camera = entry.Native ?? throw new InvalidDataException("Camera is unavailable.");
        Validate(camera);
        var eye = Normalize(camera.Position); var target = Normalize(camera.Target);
        // The 1e-6 limit applies to normalized units, after scaling by the mesh extent.
        if ((eye - target).Length < 1e-6 || !double.IsFinite(camera.Fov) || camera.Fov <= 0 || camera.Fov >= 179) throw new InvalidDataException("Invalid camera direction or field of view.");
        return new(eye, target, camera.Fov, 0, 4.0 / 3.0) { VerticalShift = camera.VerticalShift };
    }

    public static string ImagePath(Project p, string run, string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid file name characters and control characters become '_', then the name is trimmed
        // and trailing dots are removed.
        var clean = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // The name is cut to 85 characters. An empty result becomes "Camera".
        if (clean.Length > 85) clean = clean.Substring(0, 85); if (clean.Length == 0) clean = "Camera";
        // Only the last segment of the run is used. A local timestamp plus 6 GUID hex characters
        // keeps names distinct, for example "20240101-120000-ab12cd-Front.png".
        return p.Resolve("Renders/" + Path.GetFileName(run) + "/Preview/" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6] + "-" + clean + ".png");
    }
}
