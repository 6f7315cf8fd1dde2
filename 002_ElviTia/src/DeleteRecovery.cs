using System.IO;

namespace ElviTia;

/// <summary>
/// Before a delete is queued, the objects it removes are copied to Recovery/deleted-objects.json
/// with the run they came from, so they can be restored by hand. A queued delete counts as done only
/// once that copy is written.
/// </summary>
public static class DeleteRecovery
{
    public sealed record Deleted(DateTime At, string Run, List<SceneObject> Objects);

    static readonly Dictionary<string, Task> pending = new(StringComparer.OrdinalIgnoreCase);
    static readonly object fileLock = new();

    public static string PathFor(Project owner) => owner.Resolve("Recovery/deleted-objects.json");

    public static Task QueueAsync(MainWindow main, Project owner, string[] ids) =>
        main.QueueObjectDelete(owner, ids, scene =>
        {
            var record = new Deleted(DateTime.UtcNow, owner.CurrentRun, scene.Objects.Where(o => ids.Contains(o.Id)).ToList());
            var write = Task.Run(() => Record(PathFor(owner), record));
            lock (pending) pending[owner.Root] = pending.TryGetValue(owner.Root, out var earlier) ? Task.WhenAll(earlier, write) : write;
            return write;
        });

    public static void Record(string path, Deleted record)
    {
        lock (fileLock)
        {
            var all = File.Exists(path) ? Json.Read<List<Deleted>>(path) : [];
            all.Add(record);
            Json.Save(path, all);
        }
    }

    public static Task WaitAsync(Project owner)
    {
        lock (pending) return pending.TryGetValue(owner.Root, out var task) ? task : Task.CompletedTask;
    }
}
