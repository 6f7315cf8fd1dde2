/*
 * Validates project names and rewrites only the name and updated fields of a manifest on disk. It
 * edits the parsed JSON object rather than going through the Project type. The returned timestamp
 * can be passed back as expected on the next call.
 */
using System.IO;

namespace ElviTia;

public static class ProjectRename
{
    /// <summary>
    /// The trimmed name. The length is checked after trimming. Control characters are rejected at
    /// any position.
    /// </summary>
    internal static string ValidName(string name)
    {
        name = name.Trim();
        if (name.Length is < 1 or > 70 || name.Any(char.IsControl))
            throw new ArgumentException("Enter a project name of 1–70 characters.");
        return name;
    }

    public static DateTime Save(string manifest, string name, DateTime? expected = null)
    {
        name = ValidName(name);
        string project = Path.GetDirectoryName(manifest)!;
        // The lock file is held open with no sharing until the method returns, so any other opener
        // of the same file is blocked for that time.
        using var gate = new FileStream(Path.Combine(project, ".generation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var loaded = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(manifest))!.AsObject();
        // When an expected stamp is given, a differing saved stamp means another writer saved
        // since, and the rename is refused.
        if (expected is not null && loaded["updated"]!.GetValue<DateTime>() != expected.Value)
            throw new IOException("This project changed in another window. Reopen it before renaming.");
        var changed = DateTime.UtcNow;
        loaded["name"] = name;
        loaded["updated"] = changed;
        Json.Save(manifest, loaded);
        return changed;
    }
}
