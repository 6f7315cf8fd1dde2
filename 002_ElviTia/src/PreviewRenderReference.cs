/*
 * Copies a user-chosen reference image into the project and records it as a render reference for
 * the selected object groups. The link is appended to the saved reference list and written back to
 * disk, and the new link is returned.
 */
namespace ElviTia;

public static class PreviewRenderReference
{
    public static ObjectRenderReference Link(Project project, Scene scene, string[] selected, string source)
    {
        // 20,971,520 bytes is 20 × 1024 × 1024, the "20 MB" in the message; zero-byte files are
        // also rejected.
        if (!ChatGptRender.IsImage(source) || !File.Exists(source) || new FileInfo(source).Length is < 1 or > 20_971_520) throw new IOException("Choose a PNG, JPG or WebP image up to 20 MB.");
        var ids = selected.SelectMany(id => PreviewSelection.Group(scene, id)).Distinct().ToArray();
        if (ids.Length == 0) throw new IOException("Select an object to link.");
        // Produces one "Name [ids]" entry per distinct group, with groups identified by their
        // sorted IDs, so a group reached from several selected members is listed once.
        var targetNames = string.Join("; ", ids.Select(id => PreviewSelection.Group(scene, id)).DistinctBy(g => string.Join("|", g.Order())).Select(g => { var o = scene.Objects.First(o => g.Contains(o.Id)); return (o.AssemblyName.Length > 0 ? o.AssemblyName : o.Label) + " [" + string.Join(", ", g) + "]"; }));
        // A fresh GUID folder lets two images with the same file name be stored side by side.
        var rel = "References/FinalObjects/" + Guid.NewGuid().ToString("N") + "/" + Path.GetFileName(source);
        var target = project.Resolve(rel); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(source, target);
        var link = new ObjectRenderReference { Path = rel, Name = targetNames, Ids = ids, GroupKey = "selection:" + Guid.NewGuid().ToString("N") };
        var list = SavedDesignReferences.Load(project); list.Add(link); Json.Save(project.Resolve("Renders/ChatGPT/object-references.json"), list);
        return link;
    }
}
