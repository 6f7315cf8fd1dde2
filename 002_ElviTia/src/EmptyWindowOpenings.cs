namespace ElviTia;

/// <summary>
/// Window-sized gaps left in straight walls with nothing in them: a wall piece standing on the floor
/// (the sill) and one above it (the lintel) spanning the same run, with no wall piece between them
/// and no object in the gap's centre. Positions are measured along the sill piece as AddOpening does.
/// </summary>
public static class EmptyWindowOpenings
{
    public static List<AddOpeningRequest> Find(Scene scene)
    {
        var found = new List<AddOpeningRequest>();
        foreach (var wall in scene.Objects.Where(o => WallFaceSections.BoundaryWall(o) && o.Size.Length == 3 && o.Rotation.Length == 3).GroupBy(o => o.WallCode))
        {
            double floor = wall.Min(o => o.Position[2]);
            foreach (var sill in wall.Where(o => o.Position[2] <= floor + 1))
            {
                double angle = (sill.Rotation[2] + (sill.Size[1] > sill.Size[0] ? 90 : 0)) * Math.PI / 180, ux = Math.Cos(angle), uy = Math.Sin(angle);
                var spans = wall.Select(o => { var c = WallFaceSections.Corners(o); return (o, s0: c.Min(p => p.X * ux + p.Y * uy), s1: c.Max(p => p.X * ux + p.Y * uy), z0: c.Min(p => p.Z), z1: c.Max(p => p.Z)); }).ToList();
                var below = spans.Single(s => s.o == sill);
                foreach (var above in spans.Where(s => Math.Abs(s.s0 - below.s0) < 1 && Math.Abs(s.s1 - below.s1) < 1 && s.z0 - below.z1 >= 200))
                {
                    if (spans.Any(s => s.z0 < above.z0 - 1 && s.z1 > below.z1 + 1 && s.s0 < below.s1 - 1 && s.s1 > below.s0 + 1)) continue;
                    double along = (below.s0 + below.s1) / 2, plane = sill.Position[0] * -uy + sill.Position[1] * ux;
                    double x = ux * along - uy * plane, y = uy * along + ux * plane, z = (below.z1 + above.z0) / 2;
                    if (scene.Objects.Any(o => o.WallCode.Length == 0 && o.Size.Length == 3 && o.Position.Length == 3 && o.Rotation.Length == 3 && Inside(o, x, y, z))) continue;
                    found.Add(new AddOpeningRequest { WallId = sill.Id, Kind = "Window", Along = along, Width = below.s1 - below.s0, Sill = below.z1, Lintel = above.z0, FillExistingGap = true });
                }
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
