namespace ElviTia;

/// <summary>One model version in a project's history: the run folder it produced and the request behind it.</summary>
public sealed class Revision
{
    public string Run { get; set; } = "";
    public string Manifest { get; set; } = "";
    public string Instruction { get; set; } = "";
    public string Modeler { get; set; } = "";
    public string PlanningModel { get; set; } = "";
    public string[] Attachments { get; set; } = Array.Empty<string>();
    public DateTime Created { get; set; } = DateTime.UtcNow;
}
