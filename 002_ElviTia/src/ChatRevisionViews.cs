/*
 * Stores and recovers which scene cameras a Chat-created revision should show. Save writes the
 * distinct indices in ascending order to chat-views.json in the run folder. Read prefers that
 * file, and otherwise derives a choice from the revision's kind and its scene changes.
 */
using System.IO;

namespace ElviTia;

/// <summary>Camera selection for Chat-created revisions.</summary>
public sealed class ChatViewSelection
{
    public int[] CameraIndices { get; set; } = Array.Empty<int>();
}

public static class ChatRevisionViews
{
    public static void Save(string run, IEnumerable<int> indices) => Json.Save(
        Path.Combine(run, "chat-views.json"),
        new ChatViewSelection { CameraIndices = indices.Distinct().Order().ToArray() });

    public static int[] Read(Project p, Revision revision, Scene scene)
    {
        var path = p.Resolve(revision.Run + "/chat-views.json");
        if (File.Exists(path))
            return Json.Read<ChatViewSelection>(path).CameraIndices
                .Where(i => i >= 0 && i < scene.Cameras.Count).Distinct().ToArray();
        if (revision.Instruction == "Initial generation" || p.History.FindIndex(r => r.Run == revision.Run) == 0)
            return Enumerable.Range(0, scene.Cameras.Count).ToArray();
        if (revision.Modeler == "AutoCAD 2D Layout")
            return scene.Cameras.Count == 0 ? Array.Empty<int>() : new[] { 0 };
        var index = p.History.FindIndex(r => r.Run == revision.Run);
        // Compares against the nearest earlier revision that was not undone.
        var ancestor = p.History.Take(Math.Max(0, index)).LastOrDefault(r => !p.UndoneRuns.Contains(r.Run));
        if (ancestor != null && File.Exists(p.Resolve(ancestor.Run + "/scene.json")))
        {
            var changed = RevisionView.Changed(Json.Read<Scene>(p.Resolve(ancestor.Run + "/scene.json")), scene);
            if (changed.Count == 0) return Array.Empty<int>();
            return RevisionView.SelectExisting(scene, changed);
        }
        // Without a readable earlier scene, only cameras whose perspective is "Front review" are
        // chosen.
        return scene.Cameras.Select((c, i) => (c, i)).Where(x => x.c.Perspective is "Front review").Select(x => x.i).ToArray();
    }
}
