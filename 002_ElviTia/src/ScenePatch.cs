/*
 * Describes one proposed scene change: a summary, assumptions and an optional clarification, plus
 * objects and rooms to add or replace, ids to remove, and native edits. Every member starts empty
 * rather than null.
 */
namespace ElviTia;

public sealed class ScenePatch
{
    public string Summary { get; set; } = "";
    public string[] Assumptions { get; set; } = Array.Empty<string>();
    public string Clarification { get; set; } = "";
    public List<SceneObject> UpsertObjects { get; set; } = new();
    public string[] RemoveIds { get; set; } = Array.Empty<string>();
    public List<CameraRoom> UpsertRooms { get; set; } = new();
    public string[] RemoveRoomIds { get; set; } = Array.Empty<string>();
    public List<NativeEdit> NativeEdits { get; set; } = new();
}
