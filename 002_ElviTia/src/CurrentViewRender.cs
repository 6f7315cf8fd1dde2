using System.IO;
using System.Text.RegularExpressions;

namespace ElviTia;

/// <summary>Saved camera images of a run, kept in Renders/&lt;run&gt;/Preview where ChatGPT Render lists them.</summary>
public static class CurrentViewRender
{
    static string Folder(Project owner, string run) => Path.Combine(owner.Resolve("Renders/" + Path.GetFileName(run)), "Preview");

    /// <summary>Copies the image into the run's previews as "yyyyMMdd-HHmmss-xxxxxx-name.png".</summary>
    public static Task SaveAsync(Project owner, string run, RenderImage image) => Task.Run(() =>
    {
        if (!File.Exists(image.Path)) throw new IOException("The captured view image is missing.");
        var folder = Folder(owner, run);
        Directory.CreateDirectory(folder);
        var name = Regex.Replace(image.Name, @"[^\w\- ]+", "_").Trim();
        var target = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}-{(name.Length > 0 ? name : "view")}.png");
        File.Copy(image.Path, target);
        if (File.Exists(image.Path + ".visibility.json")) File.Copy(image.Path + ".visibility.json", target + ".visibility.json");
    });
}
