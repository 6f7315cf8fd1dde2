using System.Windows;
using System.Windows.Media.Media3D;

namespace ElviTia;

/// <summary>
/// Saved 360° cameras, one per room, in Preview/panorama-cameras.json. Positions are millimetres
/// from the room centre along the room's own axes; angles are degrees (see PanoramaView).
/// </summary>
public static class PanoramaCameras
{
    const string File = "Preview/panorama-cameras.json";
    /// <summary>The camera stays this many millimetres inside the room walls.</summary>
    const double WallClearance = 150;

    public static List<PanoramaView> Read(Project p)
        => System.IO.File.Exists(p.Resolve(File)) ? Json.Read<List<PanoramaView>>(p.Resolve(File)) : [];

    /// <summary>Replaces the room's saved camera.</summary>
    public static void Save(Project p, PanoramaView view)
    {
        view.Validate();
        var views = Read(p);
        views.RemoveAll(v => v.RoomId == view.RoomId);
        views.Add(view);
        Json.Save(p.Resolve(File), views);
    }

    public static Point Clamp(CameraRoom room, double x, double y)
    {
        double halfWidth = Math.Max(0, room.Width / 2 - WallClearance), halfDepth = Math.Max(0, room.Depth / 2 - WallClearance);
        return new Point(Math.Clamp(x, -halfWidth, halfWidth), Math.Clamp(y, -halfDepth, halfDepth));
    }

    /// <summary>World point in millimetres: the room-local offset turned by the room rotation, at eye height above the floor (Center[2]).</summary>
    public static Point3D Eye(CameraRoom room, double x, double y)
    {
        double r = room.Rotation * Math.PI / 180;
        return new Point3D(room.Center[0] + x * Math.Cos(r) - y * Math.Sin(r),
            room.Center[1] + x * Math.Sin(r) + y * Math.Cos(r), room.Center[2] + room.EyeHeight);
    }

    /// <summary>Yaw from world +X; a positive pitch looks down.</summary>
    public static Vector3D Direction(double yaw, double pitch)
    {
        double a = yaw * Math.PI / 180, b = pitch * Math.PI / 180;
        return new Vector3D(Math.Cos(b) * Math.Cos(a), Math.Cos(b) * Math.Sin(a), -Math.Sin(b));
    }
}
