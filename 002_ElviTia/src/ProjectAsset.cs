/*
 * Plain data record for one entry in a project's Assets list; every member is a settable string or
 * flag with an empty default.
 */
namespace ElviTia;

public sealed class ProjectAsset
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public bool Preferred { get; set; }
    public string Path { get; set; } = "";
    public string SourceDirectory { get; set; } = "";
    public string Inspection { get; set; } = "";
}
