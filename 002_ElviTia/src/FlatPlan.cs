namespace ElviTia;

public static class FlatPlan
{
    /// <summary>Objects whose outer side lies in the plane of the face (within 1 mm), the face's own objects included.</summary>
    public static IEnumerable<SceneObject> Coplanar(Scene scene, WallFace face)
    {
        var n = face.Normal;
        double surface = face.Area?.SurfaceMm ?? scene.Objects.Where(o => face.ObjectIds.Contains(o.Id)).SelectMany(WallFaceSections.Corners).Max(p => p.X * n[0] + p.Y * n[1]);
        return scene.Objects.Where(o => face.ObjectIds.Contains(o.Id)
            || WallFaceSections.Corners(o) is { Length: > 0 } c && Math.Abs(c.Max(p => p.X * n[0] + p.Y * n[1]) - surface) <= 1);
    }
}
