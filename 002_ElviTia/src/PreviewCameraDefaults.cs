/*
 * Builds the default preview cameras for a scene: four exterior views around the bounding box of
 * all objects, or up to four generated cameras per room. Interior mode runs RoomCameras.Apply on a
 * single-room scene for each room and wraps its cameras; a scene with no rooms falls back to its
 * existing one-point cameras.
 */
namespace ElviTia;

public static class PreviewCameraDefaults
{
    public static List<PreviewCameraEntry> Create(Scene scene, bool exterior)
    {
        if (exterior)
        {
            return Exterior(scene);
        }

        var entries = new List<PreviewCameraEntry>();
        foreach (var room in scene.Rooms)
        {
            // Giving each room its own scene with the same objects means Apply only produces
            // cameras for that room.
            var roomScene = new Scene { Objects = scene.Objects, Rooms = [room] };
            try
            {
                RoomCameras.Apply(roomScene, 4);
            }
            catch (InvalidDataException)
            {
                // A room that Apply rejects is skipped, and the other rooms still get cameras.
                continue;
            }
            foreach (var camera in roomScene.Cameras)
            {
                // The label is the text after the last " · ", so "Kitchen · North" gives "North".
                var label = camera.Name[(camera.Name.LastIndexOf(" · ", StringComparison.Ordinal) + 3)..];
                entries.Add(new PreviewCameraEntry("room:" + room.Id + ":" + label, camera.Name, null, camera));
            }
        }
        if (scene.Rooms.Count == 0)
        {
            // Keeps at most four one-point cameras per RoomId, taken in scene order.
            foreach (var legacy in scene.Cameras.Where(c => c.Perspective == "one-point").GroupBy(c => c.RoomId).SelectMany(g => g.Take(4)))
            {
                entries.Add(new PreviewCameraEntry(PreviewCameras.LegacyId(legacy), legacy.Name, null, legacy));
            }
        }
        return entries;
    }

    static List<PreviewCameraEntry> Exterior(Scene scene)
    {
        if (scene.Objects.Count == 0)
        {
            return [];
        }

        var points = new List<double[]>();
        foreach (var solid in scene.Objects)
        {
            // Rotation[2] is in degrees and turns the footprint about the vertical axis.
            var radians = solid.Rotation[2] * Math.PI / 180.0;
            foreach (var localX in new[] { -0.5, 0.5 })
            {
                foreach (var localY in new[] { -0.5, 0.5 })
                {
                    foreach (var corner in new[] { 0, 1 })
                    {
                        // Each solid adds eight corners: its footprint corners rotated about
                        // Position, at the base height and at base plus Size[2].
                        points.Add(
                        [
                            solid.Position[0] + localX * solid.Size[0] * Math.Cos(radians) - localY * solid.Size[1] * Math.Sin(radians),
                            solid.Position[1] + localX * solid.Size[0] * Math.Sin(radians) + localY * solid.Size[1] * Math.Cos(radians),
                            solid.Position[2] + corner * solid.Size[2]
                        ]);
                    }
                }
            }
        }

        var min = Enumerable.Range(0, 3).Select(i => points.Min(p => p[i])).ToArray();
        var max = Enumerable.Range(0, 3).Select(i => points.Max(p => p[i])).ToArray();
        var center = Enumerable.Zip(min, max, (a, b) => (a + b) / 2.0).ToArray();
        // Twice the largest extent, with a floor of 1000: a 3000-wide box gives 6000, and a
        // 400-wide box gives 2000.
        var radius = Math.Max(1000, Enumerable.Zip(max, min, (a, b) => a - b).Max()) * 2;
        // The four cameras sit on the axis directions at center height and all aim at the box
        // center.
        return new[] { ("North", 0.0, 1.0), ("East", 1.0, 0.0), ("South", 0.0, -1.0), ("West", -1.0, 0.0) }
            .Select(v => new PreviewCameraEntry(
                "exterior:" + v.Item1,
                "Exterior · " + v.Item1,
                null,
                new Camera
                {
                    Name = "Exterior · " + v.Item1,
                    Perspective = "one-point",
                    Position = [center[0] + v.Item2 * radius, center[1] + v.Item3 * radius, center[2]],
                    Target = center.ToArray(),
                    Fov = 50
                }))
            .ToList();
    }
}
