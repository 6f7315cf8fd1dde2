/*
 * Renders preview images of a model revision from its saved cameras and keeps them as PNG files
 * whose names or index stamps are hashes of the inputs that affect the picture. Changing the mesh,
 * scene, camera, units or modeler therefore points at a new file instead of a stale one. Saved
 * camera views use the native Blender lighting render when it is available and a WPF 3D snapshot
 * otherwise, while chat colour previews always use the snapshot. Both paths hold one static
 * semaphore, call Verify before writing, and report each finished image to a ready callback by
 * panel index.
 */
using System.Security.Cryptography;
using System.Windows.Media.Media3D;

namespace ElviTia;
public static class ChatColourPreview {
    // Keep cached camera images aligned with the visual pipeline.
    private const string StyleVersion = "studio-interior-bounce-v3";
    public static string MeshPath(Project p, Revision revision) => p.Resolve(revision.Run + "/preview.stl");
    /// <summary>
    /// Hashes the concatenated inputs with SHA-256 and keeps 24 hex characters (96 bits) as the
    /// file name under the run's ChatColours folder.
    /// </summary>
    public static string CachePath(Project p, Revision revision, Camera camera) {
        var units = OutputUnits.Read(p.Resolve(revision.Run));
        var source = StyleVersion + WorkingModel.Stamp(p.Resolve(revision.Run + "/scene.json")) + WorkingModel.Stamp(MeshPath(p, revision)) + Json.Encode(camera) +
            revision.Modeler + Json.Encode(units);
        var key = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source))).Substring(0, 24);
        return p.Resolve("Renders/" + Path.GetFileName(revision.Run) + "/ChatColours/" + key + ".png");
    }

    /// <summary>
    /// On-disk index of a full refresh: Stamp must equal the freshly computed stamp, and Images are
    /// stored in panel order.
    /// </summary>
    public sealed class CameraImageCache { public string Stamp { get; set; } = ""; public List<RenderImage> Images { get; set; } = []; }
    /// <summary>
    /// The ready callback may fire before the task completes, once per image, with that image's
    /// panel index.
    /// </summary>
    public static Task<List<RenderImage>> SavedCameraImages(Project p, CancellationToken token,
        Revision? sourceRevision = null, Action<int, RenderImage>? ready = null) =>
        PreviewRenderWorker.Run(() => SavedCameraImagesCore(p, token, sourceRevision, ready));

    /// <summary>
    /// With a camera id the core throws unless exactly one pending entry matches, so Single returns
    /// that image.
    /// </summary>
    public static async Task<RenderImage> SavedCameraImage(Project p, string cameraId, CancellationToken token) =>
        (await PreviewRenderWorker.Run(() => SavedCameraImagesCore(p, token, null, null, cameraId))).Single();

    static async Task<List<RenderImage>> SavedCameraImagesCore(Project p, CancellationToken token,
        Revision? sourceRevision, Action<int, RenderImage>? ready, string? onlyCameraId = null) {
        // Only single-camera requests check the Render Completed mark here.
        if (onlyCameraId != null && PreviewCameras.IsRenderCompleted(p, onlyCameraId))
            throw new IOException("This camera is marked Render Completed. Uncheck it in Render Completed to render it again.");
        var revision = sourceRevision ?? p.History.LastOrDefault(r => r.Run == p.CurrentRun)
            ?? throw new IOException("Current model revision is unavailable.");
        token.ThrowIfCancellationRequested();
        // Native lighting and sampling must invalidate the index without changing the session or model.
        var cacheFile = p.Resolve("Renders/" + Path.GetFileName(revision.Run) + "/SavedCameraViews/image-index.json");
        // The stamp mixes project root, refresh stamp, run, modeler and size:ticks stamps of six
        // run files. A file appearing, vanishing or being rewritten changes it and forces a
        // re-render.
        var cacheStamp = LibraryCache.Hash("camera-index-v3-fixed-cameras" + p.Root + SavedCameraRefresh.Stamp(p) + revision.Run + revision.Modeler +
            CameraFileStamp(MeshPath(p, revision)) + CameraFileStamp(p.Resolve(revision.Run + "/scene.json")) + CameraFileStamp(p.Resolve(revision.Run + "/preview-receipt.json")) +
            CameraFileStamp(p.Resolve(revision.Run + "/output-units.json")) + CameraFileStamp(p.Resolve(revision.Run + "/model.blend")) +
            CameraFileStamp(p.Resolve(revision.Run + "/native-lighting.json")));
        Verify(p, revision);
        // The index is only read (and in Finish only saved) for full refreshes, and a
        // single-camera render bypasses it.
        if (onlyCameraId == null && File.Exists(cacheFile)) {
            try {
                var cached = Json.Read<CameraImageCache>(cacheFile);
                cached.Images = cached.Images.Select(i => i with { Path = RenderFolders.Existing(p, i.Path) }).ToList();
                // Reuse needs a matching stamp and every image present, plus a .visibility.json
                // sidecar per image for Blender. Parse or IO errors fall through to rendering
                // again.
                if (cached.Stamp == cacheStamp && cached.Images.All(i => File.Exists(i.Path) &&
                    (revision.Modeler != "Blender" || File.Exists(i.Path + ".visibility.json")))) {
                    for (var index = 0; index < cached.Images.Count; index++) ready?.Invoke(index, cached.Images[index]);
                    return cached.Images;
                }
            } catch (System.Text.Json.JsonException) { } catch (IOException) { }
        }
        var scene = PreviewCameras.ReadScene(p, revision.Run);
        // Poses come from the revision's scene, but which cameras are pending comes from the
        // current run's scene.
        var analysisScene = revision.Run == p.CurrentRun ? scene : PreviewCameras.ReadScene(p, p.CurrentRun);
        var entries = PreviewCameras.PendingRenders(p, analysisScene);
        var result = new List<RenderImage>();
        if (onlyCameraId != null) {
            entries = entries.Where(e => e.Id == onlyCameraId).ToList();
            if (entries.Count != 1)
                throw new IOException("The selected camera is unavailable. Return to preview and select it again.");
            // Rendering one camera on request is only supported through the native Blender path.
            if (revision.Modeler != "Blender" || !NativeLightPreview.Available(p, revision.Run))
                throw new IOException("A saved Blender model with lights and materials is required to render this camera.");
        }
        if (entries.Count == 0) return result;

        // Geometry may change while waiting for the gate, so Verify runs again once it is held.
        await gate.WaitAsync(token);
        try {
            Verify(p, revision);
            var mesh = await Task.Run(() => PreviewMeshReader.Read(MeshPath(p, revision), token), token);
            var units = OutputUnits.Read(p.Resolve(revision.Run));
            var mm = PreviewWallFocus.MillimetersPerMeshUnit(revision.Modeler, units);
            if (revision.Modeler == "Blender" && NativeLightPreview.Available(p, revision.Run)) {
                // Resolve geometry-aware views once, render in the shared warm process, then keep panel order.
                var views = entries.Select(e => (e.Name, PreviewCameras.Resolve(p, scene, e, mesh, mm, 4d / 3d))).ToList();
                var priority = BackgroundCameraRenders.Priority(p);
                // OrderBy is stable, so only the priority camera moves to the front. Example: ids
                // A,B,C with priority C give order [2,0,1], so rendered[0] lands in images[2] and
                // the callback reports index 2.
                var order = Enumerable.Range(0, entries.Count).OrderBy(i => entries[i].Id == priority ? 0 : 1).ToArray();
                var rendered = await NativeLightPreview.Render(p, revision.Run, mesh, mm,
                    order.Select(i => views[i]).ToList(), token,
                    (index, image) => ready?.Invoke(order[index], image));
                var images = new RenderImage[entries.Count];
                for (var i = 0; i < order.Length; i++) images[order[i]] = rendered[i];
                return Finish(p, revision, token, cacheFile, cacheStamp, [.. images], onlyCameraId);
            }
            // Snapshot path used when native lighting is unavailable.
            foreach (var entry in entries) {
                token.ThrowIfCancellationRequested();
                var pose = PreviewCameras.Resolve(p, scene, entry, mesh, mm, 4d / 3d);
                // Hiding objects per camera is not possible in the snapshot renderer, so such a
                // camera aborts the whole loop.
                if (pose.HiddenIds.Length != 0)
                    throw new IOException("Camera object hiding requires the native Blender render. Regenerate native lighting before rendering this camera.");
                // An existing PNG with the same hash of style, mesh stamp, resolved pose, camera
                // id and units is reused without rendering.
                var key = StyleVersion + WorkingModel.Stamp(MeshPath(p, revision)) + Json.Encode(pose) + entry.Id + Json.Encode(units);
                var path = p.Resolve("Renders/" + Path.GetFileName(revision.Run) + "/SavedCameraViews/"
                    + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key))).Substring(0, 24) + ".png");
                if (!File.Exists(path)) {
                    var view = pose.Target - pose.Position;
                    // When the view is within about 2.6 degrees of the Z axis, Z can't serve as
                    // up, so Y is used.
                    var up = Math.Abs(view.Z / view.Length) > .999 ? new Vector3D(0, 1, 0) : new Vector3D(0, 0, 1);
                    // The near plane is floored at .001 so a zero or negative clip from the pose
                    // is never used.
                    var camera = new PerspectiveCamera(pose.Position, view, up, pose.Fov) { NearPlaneDistance = Math.Max(.001, pose.NearClip), FarPlaneDistance = 1000 };
                    CameraLens.Set(camera, pose.VerticalShift);
                    Verify(p, revision);
                    PreviewSnapshot.Save(path, PreviewStyle.World(mesh, camera), camera, pose.Aspect);
                }
                result.Add(new(path, "Model view", entry.Name, "", null, ""));
                ready?.Invoke(result.Count - 1, result[^1]);
                await Task.Yield();
            }
            return Finish(p, revision, token, cacheFile, cacheStamp, result, onlyCameraId);
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Cancellation is checked before saving so a cancelled run leaves the previous index in place.
    /// </summary>
    static List<RenderImage> Finish(Project p, Revision revision, CancellationToken token, string cacheFile, string cacheStamp,
        List<RenderImage> images, string? onlyCameraId) {
        token.ThrowIfCancellationRequested();
        if (onlyCameraId == null) Json.Save(cacheFile, new CameraImageCache { Stamp = cacheStamp, Images = images });
        return images;
    }

    /// <summary>
    /// Compares the mesh stamp recorded in preview-receipt.json with the mesh file now on disk and
    /// throws on any difference, which stops rendering before an image is written.
    /// </summary>
    static void Verify(Project p, Revision revision) {
        if (Json.Read<PreviewReceipt>(p.Resolve(revision.Run + "/preview-receipt.json")).MeshStamp != WorkingModel.Stamp(MeshPath(p, revision)))
            throw new IOException("Saved preview geometry changed; keeping the original camera image.");
    }

    /// <summary>
    /// Builds the WPF camera for a chat preview at a fixed 4:3 aspect, after pulling a front review
    /// camera inside the walls.
    /// </summary>
    public static PerspectiveCamera CameraFor(Scene scene, Camera source, PreviewMesh mesh, double mmPerUnit) {
        source = ClearReviewCamera(scene, source);
        var pose = PreviewCameras.Pose(scene, new PreviewCameraEntry("chat", source.Name, null, source), mesh, mmPerUnit, 4d / 3d);
        var view = pose.Target - pose.Position;
        var up = Math.Abs(view.Z / view.Length) > .999 ? new Vector3D(0, 1, 0) : new Vector3D(0, 0, 1);
        var camera = new PerspectiveCamera(pose.Position, view, up, pose.Fov) { NearPlaneDistance = .001, FarPlaneDistance = 1000 };
        CameraLens.Set(camera, pose.VerticalShift);
        return camera;
    }

    /// <summary>
    /// For "Front review" cameras, slides the position toward the target until it sits in front of
    /// the nearest boundary wall, widening the field of view so the framing at the target stays the
    /// same. Example: a camera 1000 units back with a 40° FOV and a wall entered at 600 gets
    /// clearPlane 500 and FOV 2·atan(tan 20°·2) ≈ 72.1°, clamped to 10–110.
    /// </summary>
    public static Camera ClearReviewCamera(Scene scene, Camera source) {
        const double guard = 100;
        if (source.Perspective != "Front review") return source;
        var target = new Point3D(source.Target[0], source.Target[1], source.Target[2]);
        var ray = new Vector3D(source.Position[0] - target.X, source.Position[1] - target.Y, source.Position[2] - target.Z);
        var backPlane = ray.Length;
        // Cameras under one unit from their target are left alone, which also avoids normalising a
        // near-zero ray.
        if (backPlane < 1) return source;
        ray.Normalize();
        var clearPlane = backPlane;
        foreach (var wall in scene.Objects.Where(WallFaceSections.BoundaryWall)) {
            var enter = RevisionView.RayEnter(wall, target, ray);
            // Wall hits at or inside the 100-unit guard are ignored. Farther hits move the camera
            // 100 units short of the wall, but never closer than 100 to the target.
            if (enter is > guard and var value && value < clearPlane)
                clearPlane = Math.Max(guard, value - guard);
        }
        // If no wall lies between target and camera, the original is returned unchanged.
        if (clearPlane >= backPlane) return source;
        var point = target + ray * clearPlane;
        return new Camera {
            Name = source.Name, RoomId = source.RoomId, Perspective = source.Perspective,
            Position = [point.X, point.Y, point.Z], Target = [.. source.Target],
            Fov = Math.Clamp(2 * Math.Atan(Math.Tan(source.Fov * Math.PI / 360) * backPlane / clearPlane) * 180 / Math.PI, 10, 110)
        };
    }

    /// <summary>
    /// Chat previews are not produced for AutoCAD 2D Layout revisions. Repeated and out-of-range
    /// indices are skipped, and the mesh is read once, only when some image is missing.
    /// </summary>
    public static async Task Generate(Project p, Revision revision, Scene scene, IEnumerable<int> indices,
        Action<int, string> ready, CancellationToken token) {
        if (revision.Modeler == "AutoCAD 2D Layout") return;
        await gate.WaitAsync(token);
        try {
            Verify(p, revision);
            PreviewMesh? mesh = null;
            foreach (var index in indices.Distinct()) {
                token.ThrowIfCancellationRequested();
                if (index < 0 || index >= scene.Cameras.Count) continue;
                var path = CachePath(p, revision, scene.Cameras[index]);
                if (!File.Exists(path)) {
                    mesh ??= await Task.Run(() => PreviewMeshReader.Read(MeshPath(p, revision), token), token);
                    // Previews need per-vertex base colours, so a mesh without them aborts
                    // generation.
                    if (mesh.Colors.Count == 0) throw new IOException("This exported mesh has no base colours; keeping the original camera image.");
                    var units = OutputUnits.Read(p.Resolve(revision.Run));
                    var camera = CameraFor(scene, scene.Cameras[index], mesh, PreviewWallFocus.MillimetersPerMeshUnit(revision.Modeler, units));
                    token.ThrowIfCancellationRequested();
                    Verify(p, revision);
                    // Rendering into a unique temporary file and then moving it means a cancelled
                    // or failed render never leaves a partial PNG at the cache path. The finally
                    // block removes any leftover temporary file.
                    var partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try {
                        PreviewSnapshot.Save(partial, PreviewStyle.World(mesh, camera), camera, 4d / 3d);
                        token.ThrowIfCancellationRequested();
                        File.Move(partial, path, overwrite: true);
                    } finally { if (File.Exists(partial)) File.Delete(partial); }
                }
                token.ThrowIfCancellationRequested();
                ready(index, path);
                await Task.Yield();
            }
        } finally { gate.Release(); }
    }
    /// <summary>
    /// The single permit lets only one render run at a time across both paths.
    /// </summary>
    static readonly SemaphoreSlim gate = new(1);

    /// <summary>
    /// A cheap stamp of length and last-write ticks, or "missing". Content is not read, so only
    /// size or time changes are noticed.
    /// </summary>
    internal static string CameraFileStamp(string path) {
        var file = new FileInfo(path);
        return file.Exists ? $"{file.Length}:{file.LastWriteTimeUtc.Ticks}" : "missing";
    }
}
