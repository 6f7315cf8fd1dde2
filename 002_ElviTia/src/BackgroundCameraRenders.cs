/*
 * Runs background render jobs for a project's saved camera views, one job per project manifest
 * path (ignoring case). Callers poll Request, which returns a snapshot of progress. Request starts
 * a new job when there is none, when the saved-camera stamp has changed, or when a failed job is
 * more than 30 seconds old. All state lives in static collections guarded by a single lock. Pause
 * and YieldToCurrentView cancel the current job, and Pause also blocks new jobs until Resume.
 * Every change to a job increments its Version, so pollers can tell when a snapshot is new.
 */
using System.IO;

namespace ElviTia;

/// <summary>Short-lived saved-camera renders run after the main preview/model work is settled.</summary>
public static class BackgroundCameraRenders
{
    public static string Priority(Project p)
    {
        // The default is the project's last saved camera when no camera has been prioritised.
        lock (Sync) return Priorities.GetValueOrDefault(p.Manifest, PreviewCameras.LastSaved(p));
    }

    public static void Prioritize(Project p, string cameraId)
    {
        lock (Sync) Priorities[p.Manifest] = cameraId;
    }

    public static Snapshot Request(Project p)
    {
        var manifest = p.Manifest;
        var stamp = SavedCameraRefresh.Stamp(p);
        lock (Sync)
        {
            // A paused project gets a placeholder snapshot with Version -1, Running true and no
            // images, and no job is started.
            if (Paused.Contains(manifest))
                return new(stamp, -1, 0, true, "Model update in progress; background renders resume afterwards.", []);
            // A job that finished without error on the current stamp is kept and never rerun. A
            // failed one is retried once its finish is over 30 seconds old: polled 20 seconds
            // after failing it still reports the error, and at 31 seconds a new job starts.
            if (!Jobs.TryGetValue(manifest, out var job) || job.Stamp != stamp
                || !job.Running && job.Error.Length > 0 && DateTime.UtcNow - job.Finished > TimeSpan.FromSeconds(30))
            {
                // The replaced job is cancelled and is no longer in Jobs, so its later updates
                // never reach a snapshot.
                job?.Cancel.Cancel();
                job = new Job { Stamp = stamp };
                Jobs[manifest] = job;
                // Prepare catches its own exceptions, so the discarded task cannot fault
                // unobserved.
                _ = Task.Run(() => Prepare(manifest, job));
            }
            return new(job.Stamp, job.Version, job.Total, job.Running, job.Error,
                job.Ready.OrderBy(k => k.Key).Select(k => k.Value).ToList());
        }
    }

    public static bool IsRunning(Project p)
    {
        lock (Sync) return Jobs.TryGetValue(p.Manifest, out var job) && job.Running;
    }

    public static void Schedule(Project p)
    {
        // Nothing is started for a project that has no current run.
        if (p.CurrentRun.Length > 0) Request(p);
    }

    public static void Pause(Project p)
    {
        lock (Sync)
        {
            Paused.Add(p.Manifest);
            // The job is removed, not just cancelled, so the first Request after Resume starts a
            // fresh one.
            if (Jobs.Remove(p.Manifest, out var job)) job.Cancel.Cancel();
        }
    }

    public static void Resume(Project p)
    {
        lock (Sync) Paused.Remove(p.Manifest);
        Schedule(p);
    }

    /// <summary>Release native processing to a just-opened/changed main preview without freezing the session.</summary>
    public static void YieldToCurrentView(Project p)
    {
        // Unlike Pause, this does not block new jobs, so the next Request restarts rendering.
        lock (Sync) if (Jobs.Remove(p.Manifest, out var job)) job.Cancel.Cancel();
    }

    static async Task Prepare(string manifest, Job job)
    {
        try
        {
            // The project is reopened from its manifest rather than sharing the caller's object
            // across threads.
            var p = Project.Open(manifest);
            var request = p.Resolve("Renders/" + Path.GetFileName(p.CurrentRun) + "/SavedCameraViews/image-index.json");
            // If the image index is not written yet, this waits once for 1.5 seconds and then
            // continues either way.
            if (!File.Exists(request)) await Task.Delay(1500, job.Cancel.Token);
            job.Cancel.Token.ThrowIfCancellationRequested();
            // If the stamp changed meanwhile, the job ends quietly, and the next Request sees the
            // mismatch and starts over.
            if (SavedCameraRefresh.Stamp(p) != job.Stamp) return;
            var entries = PreviewCameras.PendingRenders(p, PreviewCameras.ReadScene(p, p.CurrentRun));
            lock (Sync)
            {
                // Total is published before rendering starts, so pollers can show the expected
                // count.
                job.Total = entries.Count;
                job.Version++;
            }
            if (entries.Count == 0) return;
            if (p.CurrentModeler == "Blender" && !NativeLightPreview.Available(p, p.CurrentRun))
                throw new IOException("Saved Blender lighting/model is not available yet.");
            await ChatColourPreview.SavedCameraImages(p, job.Cancel.Token, null, (index, image) =>
            {
                job.Cancel.Token.ThrowIfCancellationRequested();
                if (p.CurrentModeler == "Blender") RenderObjectVisibility.Warm(p, image);
                lock (Sync)
                {
                    // Ready is keyed by the same index used to look up the camera id in entries.
                    job.Ready[index] = new ReadyCamera(entries[index].Id, image);
                    job.Version++;
                }
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            lock (Sync)
            {
                job.Error = ex.Message;
                job.Version++;
            }
        }
        finally
        {
            // Every outcome ends here, marking the job finished and raising its Version.
            lock (Sync)
            {
                job.Running = false;
                job.Finished = DateTime.UtcNow;
                job.Version++;
            }
        }
    }

    public static void StopAll()
    {
        lock (Sync)
        {
            foreach (var job in Jobs.Values) job.Cancel.Cancel();
            Jobs.Clear();
            Paused.Clear();
            Priorities.Clear();
        }
    }

    /// <summary>
    /// Holds the chosen camera id per manifest path.
    /// </summary>
    static readonly Dictionary<string, string> Priorities = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> Paused = new(StringComparer.OrdinalIgnoreCase);
    static readonly object Sync = new();
    /// <summary>
    /// Holds the current job per manifest path, and only the job stored here feeds snapshots.
    /// </summary>
    static readonly Dictionary<string, Job> Jobs = new(StringComparer.OrdinalIgnoreCase);

    public sealed record ReadyCamera(string Id, RenderImage Image);

    public sealed record Snapshot(string Stamp, int Version, int Total, bool Running, string Error,
        List<ReadyCamera> Ready);

    /// <summary>
    /// All fields are changed only under Sync. Running starts true, so a new job reports running
    /// before Prepare has begun.
    /// </summary>
    sealed class Job
    {
        public string Stamp = "";
        public int Version, Total;
        public bool Running = true;
        public string Error = "";
        public DateTime Finished;
        public CancellationTokenSource Cancel = new();
        public Dictionary<int, ReadyCamera> Ready = [];
    }
}
