using System.IO;

namespace ElviTia;

public static class Publish
{
    /// <summary>
    /// A 2D layout run keeps the option it was chosen from; after the run's scene is edited in place,
    /// the option's scene and preview are brought up to date so the option list shows the same layout.
    /// </summary>
    public static async Task SyncWorkspaceOptionRun(Project? p, CancellationToken token)
    {
        if (p == null || p.CurrentRun.Length == 0) return;
        string draftPath = p.Resolve(p.CurrentRun + "/layout-draft.json");
        if (!File.Exists(draftPath)) return;
        foreach (var option in Json.Read<LayoutDraft>(draftPath).Options.Where(o => Directory.Exists(o.Folder)))
        {
            token.ThrowIfCancellationRequested();
            await File.WriteAllTextAsync(Path.Combine(option.Folder, "scene.json"), await File.ReadAllTextAsync(p.CurrentModel, token), token);
            LayoutDrawingPreview.RefreshSaved(p, Path.GetRelativePath(p.Root, option.Folder).Replace('\\', '/'), option.Preview);
        }
    }
}
