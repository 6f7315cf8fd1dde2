using System.Text.RegularExpressions;

namespace ElviTia;

/// <summary>Which parts close a cabinet's front, and what a front elevation shows behind them.</summary>
public static class ElevationVisibility
{
    /// <summary>
    /// A shutter, door or drawer front seen from the room. A part that replaced a bay front counts
    /// when it is thin and lies within 5 mm of that front's plane (front, frame, profile, glass);
    /// handles and other hardware never count.
    /// </summary>
    public static bool IsExteriorFront(SceneObject o)
    {
        if (Regex.IsMatch(o.Label, "(?i)handle|grip|knob|hinge|internal|interior")) return false;
        if (o.KitchenBayFront is not { } front) return LocalKitchenLibrary.IsFront(o);
        if (o.Size.Length != 3 || o.Position.Length != 3 || front.Position.Length != 3 || o.Size[1] > 25) return false;
        double angle = o.Rotation[2] * Math.PI / 180;
        return Math.Abs(-(o.Position[0] - front.Position[0]) * Math.Sin(angle) + (o.Position[1] - front.Position[1]) * Math.Cos(angle)) <= 5;
    }

    /// <summary>An internal elevation leaves out fronts and their hardware.</summary>
    public static bool RemoveForInternal(SceneObject o) => IsExteriorFront(o) || Regex.IsMatch(o.Label, "(?i)handle|pull|grip|knob");

    /// <summary>
    /// The parts of <paramref name="line"/> (of part <paramref name="id"/>, whose front stands at
    /// <paramref name="front"/>) not inside a cover standing further forward.
    /// </summary>
    public static IEnumerable<DrawingLine> Visible(DrawingLine line, string id, double front, IEnumerable<ElevationCover> covers)
    {
        double dx = line.X2 - line.X1, dy = line.Y2 - line.Y1;
        var hidden = new List<(double From, double To)>();
        foreach (var c in covers)
        {
            if (c.Id == id || c.Front <= front) continue;
            double t0 = 0, t1 = 1;
            if (Clip(-dx, line.X1 - c.Left, ref t0, ref t1) && Clip(dx, c.Right - line.X1, ref t0, ref t1)
                && Clip(-dy, line.Y1 - c.Bottom, ref t0, ref t1) && Clip(dy, c.Top - line.Y1, ref t0, ref t1) && t1 - t0 > 1e-9)
                hidden.Add((t0, t1));
        }
        DrawingLine Part(double from, double to) => line with { X1 = line.X1 + dx * from, Y1 = line.Y1 + dy * from, X2 = line.X1 + dx * to, Y2 = line.Y1 + dy * to };
        double at = 0;
        foreach (var (from, to) in hidden.OrderBy(h => h.From))
        {
            if (from - at > 1e-9) yield return Part(at, from);
            at = Math.Max(at, to);
        }
        if (1 - at > 1e-9) yield return at == 0 ? line : Part(at, 1);
    }

    // Liang–Barsky step: narrows [t0, t1] to the side p·t <= q of one cover edge.
    static bool Clip(double p, double q, ref double t0, ref double t1)
    {
        if (p == 0) return q >= 0;
        double r = q / p;
        if (p < 0) t0 = Math.Max(t0, r); else t1 = Math.Min(t1, r);
        return t0 <= t1;
    }
}
