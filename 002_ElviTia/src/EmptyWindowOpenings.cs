namespace ElviTia;

/// <summary>
/// Window-sized gaps left in straight walls with nothing in them: a wall piece below (the sill) and
/// one above (the lintel) spanning the same run, with no object in the gap's centre.
/// </summary>
public static class EmptyWindowOpenings
{
    public static List<AddOpeningRequest> Find(Scene scene)
    {
        var found = new List<AddOpeningRequest>();
        foreach (var wall in scene.Objects.Where(WallFaceSections.BoundaryWall).Where(o => o.Kind == "box" && o.Size.Length == 3 && o.Rotation.Length == 3).GroupBy(o => o.WallCode))
        {
            var first = wall.First();
            double angle = (first.Rotation[2] + (first.Size[1] > first.Size[0] ? 90 : 0)) * Math.PI / 180, ux = Math.Cos(angle), uy = Math.Sin(angle);
            var spans = wall.Select(o => { var c = WallFaceSections.Corners(o); return (o, s0: c.Min(p => p.X * ux + p.Y * uy), s1: c.Max(p => p.X * ux + p.Y * uy), z0: c.Min(p => p.Z), z1: c.Max(p => p.Z)); }).ToList();
            double floor = spans.Min(s => s.z0);
            foreach (var below in spans.Where(s => s.z0 <= floor + 1))
                foreach (var above in spans.Where(s => Math.Abs(s.s0 - below.s0) < 1 && Math.Abs(s.s1 - below.s1) < 1 && s.z0 - below.z1 >= 200))
                {
                    double along = (below.s0 + below.s1) / 2, z = (below.z1 + above.z0) / 2;
                    if (spans.Any(s => s.z0 < above.z0 - 1 && s.z1 > below.z1 + 1 && s.s0 < below.s1 - 1 && s.s1 > below.s0 + 1)) continue;
                    double x = ux * along + (first.Position[0] * -uy + first.Position[1] * ux) * -uy, y = uy * along + (first.Position[0] * -uy + first.Position[1] * ux) * ux;
                    if (scene.Objects.Any(o => o.WallCode.Length == 0 && o.Size.Length == 3 && o.Position.Length == 3 && Inside(o, x, y, z))) continue;
                    found.Add(new AddOpeningRequest { WallId = below.o.Id, Kind = "Window", Along = along, Width = below.s1 - below.s0, Sill = below.z1, Lintel = above.z0, FillExistingGap = true });
                }
        }
        return found;
    }

    static bool Inside(SceneObject o, double x, double y, double z)
    {
        var c = WallFaceSections.Corners(o);
        return x >= c.Min(p => p.X) - 50 && x <= c.Max(p => p.X) + 50 && y >= c.Min(p => p.Y) - 50 && y <= c.Max(p => p.Y) + 50 && z >= c.Min(p => p.Z) && z <= c.Max(p => p.Z);
    }
}
