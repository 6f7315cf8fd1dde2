namespace ElviTia;

/// <summary>
/// Records how a run's preview.stl was made (Run/preview.stl.source.json), so the preview can say
/// which geometry it shows. A record whose mesh stamp no longer matches preview.stl is ignored.
/// </summary>
public static class PreviewCache
{
    sealed record Entry(string Source, string MeshStamp);

    /// <summary>Throws when the current run has no preview mesh; otherwise returns its recorded source.</summary>
    public static string Check(Project p)
    {
        string mesh = p.Resolve(p.CurrentRun + "/preview.stl"), record = mesh + ".source.json";
        if (!File.Exists(mesh))
            throw new IOException(File.Exists(mesh + ".error.txt")
                ? "The 3D preview could not be exported: " + File.ReadAllText(mesh + ".error.txt").Trim()
                : "This model version has no saved 3D preview.");
        var entry = File.Exists(record) ? Json.Read<Entry>(record) : null;
        return entry is not null && entry.MeshStamp == WorkingModel.Stamp(mesh) ? entry.Source : "Saved preview geometry";
    }

    public static void Record(Project p, string source)
    {
        string mesh = p.Resolve(p.CurrentRun + "/preview.stl");
        Json.Save(mesh + ".source.json", new Entry(source, WorkingModel.Stamp(mesh)));
    }
}
