namespace ElviTia;

/// <summary>
/// Extraction and build are passed in as delegates, so layout code runs against whichever backend
/// supplies them.
/// </summary>
public sealed record LayoutBackend(
    Func<string, string, string, CancellationToken, Task<string>> Extract,
    Func<string, Scene, string, string, ObjectChanges, OutputUnits, CancellationToken, Task> Build);

public sealed record LayoutOption(int Number, string Folder, string Drawing, string Preview, string Summary,
    string DrawingStamp = "");

public sealed class LayoutDraft
{
    public string Signature { get; set; } = "";
    public string Source { get; set; } = "";
    public string SourceStamp { get; set; } = "";
    public string Units { get; set; } = "";
    public List<LayoutOption> Options { get; set; } = [];
}
