/*
 * Decides which object-reference images may go with a render view, using per-view lists of visible
 * model object IDs and camera positions held in one JSON cache per project. The cache is valid
 * only while its stamp matches a hash of the current working model and saved cameras, and any
 * mismatch discards it whole. Warm folds per-image sidecar results into it, Ensure fills missing
 * views by running Blender in the background, and Filter reads it and throws when data is absent
 * or stale. The file also keeps user-hidden reference paths and send receipts keyed by content
 * hashes.
 */
using System.Text.Json;

namespace ElviTia;

/// <summary>Local-only, fail-closed selection of images eligible for object-reference visibility.</summary>
public static class RenderObjectVisibility
{
    /// <summary>
    /// Serializes the read-merge-save of the cache file in Warm and Ensure within this process, so
    /// two merges cannot overwrite each other's entries.
    /// </summary>
    private static readonly object CacheSync = new();

    public sealed class PreparedVisibility
    {
        public string[] Ids { get; set; } = [];
        public double[] Position { get; set; } = [];
        public string ModelStamp { get; set; } = "";
        public string DependencyKey { get; set; } = "";
        public bool Reused { get; set; }
    }

    /// <summary>
    /// Views and Positions are keyed by image path and count only while Stamp equals Stamp(p).
    /// </summary>
    public sealed class Cache
    {
        public string Stamp { get; set; } = "";
        public Dictionary<string, string[]> Views { get; set; } = new();
        public Dictionary<string, double[]> Positions { get; set; } = new();
    }

    /// <summary>
    /// Returns false and changes nothing when the sidecar is absent, its position is not three
    /// coordinates, or it was made for another working model. Otherwise the cache is re-read inside
    /// the lock, reset when its stamp differs, and given this view's entry.
    /// </summary>
    public static bool Warm(Project p, RenderImage view)
    {
        var path = view.Path + ".visibility.json";
        if (!File.Exists(path)) return false;
        var value = Json.Read<PreparedVisibility>(path);
        if (value.Position.Length != 3 || value.ModelStamp != WorkingModel.Stamp(WorkingModel.Current(p)))
            return false;
        lock (CacheSync)
        {
            var stamp = Stamp(p);
            var cache = File.Exists(CachePath(p)) ? Json.Read<Cache>(CachePath(p)) : new();
            if (cache.Stamp != stamp) cache = new Cache { Stamp = stamp };
            cache.Views[view.Path] = value.Ids;
            cache.Positions[view.Path] = value.Position;
            Json.Save(CachePath(p), cache);
        }
        return true;
    }

    /// <summary>
    /// The fixed label is hashed in, so changing it invalidates every existing cache, as do model
    /// or saved-camera changes.
    /// </summary>
    private static string Stamp(Project p) => LibraryCache.Hash("visibility-v2-wall-faces" +
        WorkingModel.Stamp(WorkingModel.Current(p)) + SavedCameraRefresh.Stamp(p));
    private static string CachePath(Project p) => p.Resolve("Renders/ChatGPT/object-visibility.json");

    /// <summary>
    /// Non-object references always pass. An object reference passes only if one of its ObjectIds
    /// is in the view's visible list and Facing accepts it for the cached camera position. Every
    /// object reference must first name an object still in the current run's scene.json, or the
    /// call throws.
    /// </summary>
    public static List<RenderImage> Filter(Project p, RenderImage view, IReadOnlyList<RenderImage> refs)
    {
        if (!refs.Any(r => r.Role == "Object reference")) return refs.ToList();
        // Warm's result is ignored: a missing sidecar is fine when Ensure has already filled the
        // cache.
        Warm(p, view);
        var present = Json.Read<Scene>(p.Resolve(p.CurrentRun + "/scene.json")).Objects.Select(o => o.Id).ToHashSet();
        foreach (var reference in refs.Where(r => r.Role == "Object reference"))
            if (!(reference.ObjectIds ?? []).Any(present.Contains))
                throw new IOException("Relink the final reference for " + reference.Target +
                    ": its model object is no longer present.");
        var cache = File.Exists(CachePath(p))
            ? Json.Read<Cache>(CachePath(p))
            : new Cache();
        // Only an exact generated saved-camera view may borrow this analysis.
        if (cache.Stamp != Stamp(p) || !cache.Views.TryGetValue(view.Path, out var ids))
            throw new IOException("Object visibility is not ready for " + view.Name +
                ". Use Auto attach or Generate with saved Blender cameras first; imported screenshots cannot be auto-matched.");
        return refs.Where(r => r.Role != "Object reference" || ((r.ObjectIds ?? []).Intersect(ids).Any() &&
            SavedDesignReferences.Facing(p, r, cache.Positions.GetValueOrDefault(view.Path)))).ToList();
    }

    /// <summary>Reuse current camera/--geometry-node visibility signatures; otherwise run Blender in background.</summary>
    public static async Task Ensure(Project p, IReadOnlyList<RenderImage> views, IReadOnlyDictionary<string,string> cameraIds,
        CancellationToken token)
    {
        if (p.CurrentModeler != "Blender")
            throw new IOException("Automatic object reference visibility currently requires a Blender model.");
        // Sidecars are merged first so the views they cover need no Blender run. The early return
        // happens only when every requested view is cached under the current stamp.
        foreach (var v in views) { token.ThrowIfCancellationRequested(); Warm(p, v); }
        var stamp = Stamp(p);
        var cache = File.Exists(CachePath(p)) ? Json.Read<Cache>(CachePath(p)) : new Cache();
        if (cache.Stamp == stamp && views.All(v => cache.Views.ContainsKey(v.Path))) return;
        var scene = PreviewCameras.ReadScene(p, p.CurrentRun);
        var entries = PreviewCameras.Visible(p, scene);
        var mesh = await Task.Run(() => PreviewMeshReader.Read(p.Resolve(p.CurrentRun + "/preview.stl"), token), token);
        var cameras = new List<object>();
        var positions = new Dictionary<string, double[]>();
        // Maps preview-space points back to model coordinates by scaling each axis by SourceExtent
        // and adding SourceCenter. For example, extent 10 and center (1,2,3) turn (0.5,0,-0.1)
        // into (6,2,2).
        double[] W(System.Windows.Media.Media3D.Point3D point) => [point.X * mesh.SourceExtent + mesh.SourceCenter.X,
            point.Y * mesh.SourceExtent + mesh.SourceCenter.Y, point.Z * mesh.SourceExtent + mesh.SourceCenter.Z];
        foreach (var v in views)
        {
            if (cache.Stamp == stamp && cache.Views.ContainsKey(v.Path)) continue;
            // Each uncached view needs a camera id matching exactly one visible entry.
            // SingleOrDefault throws if several entries share the id.
            if (!cameraIds.TryGetValue(v.Path, out var id) ||
                entries.SingleOrDefault(e => e.Id == id) is not { } entry)
                throw new IOException("Choose a saved Blender camera for automatic object references: " + v.Name);
            var pose = PreviewCameras.Resolve(p, scene, entry, mesh, 1000, 4.0 / 3.0);
            positions[v.Path] = W(pose.Position);
            // The near clip is scaled by SourceExtent like the other coordinates.
            cameras.Add(new { path = v.Path, position = W(pose.Position), target = W(pose.Target),
                hidden = pose.HiddenIds, fov = pose.Fov, shift = pose.VerticalShift, aspect = pose.Aspect,
                near = pose.NearClip * mesh.SourceExtent });
        }
        // A fresh folder per run keeps repeated jobs from sharing job, output and log files.
        var folder = p.Resolve("Renders/ChatGPT/Visibility/" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var job = Path.Combine(folder, "job.json");
        var output = Path.Combine(folder, "visibility.json");
        Json.Save(job, new { stamp = WorkingModel.Current(p), ids = scene.Objects.Select(o => o.Id), cameras, output });
        var script = Path.Combine(folder, "visibility.py");
        // Dependencies are spliced into the template first. The job path then goes in as a JSON
        // string literal, so quotes and backslashes in it stay escaped.
        var py = (await RuntimeTemplates.Read("reference_visibility.py", token))
            .Replace("__RENDER_DEPENDENCIES__", await RuntimeTemplates.Read("render_dependencies.py", token));
        await File.WriteAllTextAsync(script, py.Replace("__JOB_LITERAL__",
            JsonSerializer.Serialize(job)), token);
        // Blender runs headless with factory settings and auto-run scripts disabled.
        // --python-exit-code 1 turns a script error into a non-zero exit, and the run is capped at
        // ten minutes.
        await Processes.Run(Installation.Detect().Blender
            ?? throw new IOException("Blender is not installed."),
            ["--background", "--factory-startup", "--disable-autoexec", "--python-exit-code", "1", "--python", script],
            folder, Path.Combine(folder, "visibility.log"), TimeSpan.FromMinutes(10), token);
        using var result = JsonDocument.Parse(await File.ReadAllTextAsync(job + ".result.json", token));
        if (!result.RootElement.GetProperty("ok").GetBoolean())
            throw new IOException(result.RootElement.GetProperty("error").GetString());
        // The stamp is recomputed after the long run so results for an outdated model or camera
        // set never reach the cache.
        if (Stamp(p) != stamp) throw new IOException("Model/cameras changed during visibility analysis. Retry with refreshed views.");
        lock (CacheSync)
        {
            // Re-reading under the lock picks up entries saved meanwhile before this run's views
            // and positions are merged in.
            cache = File.Exists(CachePath(p))
                ? Json.Read<Cache>(CachePath(p))
                : new();
            if (cache.Stamp != stamp) cache = new Cache { Stamp = stamp };
            foreach (var pair in Json.Read<Dictionary<string, string[]>>(output)) cache.Views[pair.Key] = pair.Value;
            foreach (var pair in positions) cache.Positions[pair.Key] = pair.Value;
            Json.Save(CachePath(p), cache);
        }
    }
}

/// <summary>User-selectable exclusions from the active chat's final four references. Missing references remain reusable.</summary>
public static class RenderReferenceSelection
{
    private static string FilePath(Project p) => p.Resolve("Renders/reference-exclusions.json");
    /// <summary>
    /// Keys are paths relative to the project root after full resolution, compared
    /// case-insensitively, so different spellings of one file share an entry.
    /// </summary>
    private static string Key(Project p, string path) => Path.GetRelativePath(p.Root, Path.GetFullPath(path));
    private static HashSet<string> Read(Project p) => File.Exists(FilePath(p)) ?
        new(Json.Read<List<string>>(FilePath(p)), StringComparer.OrdinalIgnoreCase) : new(StringComparer.OrdinalIgnoreCase);
    public static bool Hidden(Project p, string path) => Read(p).Contains(Key(p, path));
    /// <summary>
    /// Rewrites the whole list. Hiding an already hidden path or showing a visible one changes
    /// nothing.
    /// </summary>
    public static void SetHidden(Project p, IEnumerable<string> paths, bool hidden)
    {
        var values = Read(p); foreach (var path in paths) { if (hidden) values.Add(Key(p, path)); else values.Remove(Key(p, path)); }
        Directory.CreateDirectory(p.Resolve("Renders")); Json.Save(FilePath(p), values.ToList());
    }
}

public sealed class RenderSendReceipts(Project p)
{
    public sealed class Receipt
    {
        public string State { get; set; } = "Sending";
        public string Chat { get; set; } = "";
        public string Download { get; set; } = "";
        public DateTime Updated { get; set; } = DateTime.UtcNow;
    }
    private readonly string file = p.Resolve("Renders/ChatGPT/send-receipts.json");
    private Dictionary<string, Receipt> Read() => File.Exists(file) ?
        Json.Read<Dictionary<string, Receipt>>(file) : [];
    /// <summary>
    /// Hashes the trimmed prompt plus the SHA-256 of each image's bytes, in order, joined by
    /// newlines. File names don't matter, but image order and content do.
    /// </summary>
    public static string Key(RenderHandoff package)
    {
        var parts = new List<string> { package.Prompt.Trim() };
        foreach (var path in package.Images) { using var stream = File.OpenRead(path); parts.Add(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream))); }
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", parts))));
    }
    /// <summary>Every explicit Generate click is a new non-idempotent operation, even when the prompt/images are identical.</summary>
    public static string AttemptKey(RenderHandoff package, string attempt)
    {
        if (string.IsNullOrWhiteSpace(attempt)) throw new ArgumentException("Generation attempt is required.");
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(attempt + "|" + Key(package))));
    }
    public Receipt? Find(string key) => Read().GetValueOrDefault(key);
    /// <summary>
    /// The .lock file is opened with FileShare.None, so a concurrent Reserve or Update cannot open
    /// it until this one is done. A key already present throws, so each key is reserved once.
    /// </summary>
    public void Reserve(string key, string chat)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var guard = new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var values = Read(); if (values.ContainsKey(key)) throw new IOException("This camera request has already been sent; duplicate Send blocked.");
        values[key] = new() { Chat = chat }; Json.Save(file, values);
    }
    /// <summary>
    /// Needs an earlier Reserve for the key and overwrites state, chat, download and time together.
    /// </summary>
    public void Update(string key, string state, string chat, string download = "")
    {
        using var guard = new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var values = Read(); if (!values.TryGetValue(key, out var receipt)) throw new IOException("Send receipt is missing.");
        (receipt.State, receipt.Chat, receipt.Download, receipt.Updated) = (state, chat, download, DateTime.UtcNow);
        Json.Save(file, values);
    }
}
