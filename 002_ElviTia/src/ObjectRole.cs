namespace ElviTia;

/// <summary>Values of SceneObject.Role; an empty role is an ordinary object.</summary>
public static class ObjectRole
{
    public const string Opening = "opening";
    public const string WallPart = "wall-part";
}
