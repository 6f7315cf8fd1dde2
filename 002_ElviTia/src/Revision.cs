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
    /// <summary>The version label usage steps are recorded under ("3"; steps may say "v3").</summary>
    public string Label { get; set; } = "";
    /// <summary>A ModelingChatStore marker for revisions made without the planning model, and the reply they showed.</summary>
    public string Model { get; set; } = "";
    public string Plan { get; set; } = "";
    public bool OmittedBlueWindow { get; set; }
    /// <summary>The file format of an imported model.</summary>
    public string ModelFormat { get; set; } = "";
}
