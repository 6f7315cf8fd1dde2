/*
 * Holds the input for a scene revision: target objects, nearby objects, rooms, an omitted count,
 * selected wall faces, and unit-edit and window-move flags.
 */
namespace ElviTia;

public sealed record RevisionContext(
    List<SceneObject> Targets,
    List<SceneObject> Neighbors,
    List<CameraRoom> Rooms,
    int Omitted)
{
    public List<WallFace> SelectedFaces { get; init; } = new();
    public bool UnitEdit { get; init; }
    public bool WindowMove { get; init; }
}
