/*
 * Spreads dimension labels on a sheet so they stop overlapping other text, then draws leader lines
 * back to their starting points. Apply first reserves the bounds of all non-dimension text and
 * keys each dimension label, placing those with a saved offset. The remaining labels are pushed
 * outward in order, each placed label reserving its own bounds for the next.
 */
using System.Globalization;
using System.Linq;
using System.Windows;

namespace ElviTia;
/// <summary>Renderer-independent duplicate-marker spreading and leader-line calculation for drawing dimensions/labels.</summary>
public static class DrawingLabelLayout
{
    /// <summary>True for text on the dimension layers.</summary>
    public static bool IsDimension(DrawingText t) => t.Layer is "DIMENSIONS" or "SERVICE_DIMENSIONS";

    /// <summary>World-space bounds for rotated centered single-line text.</summary>
    public static Rect Bounds(DrawingSheet s, DrawingText t)
    {
        // Estimated width. With LabelHeight 10 and "1200" it is 10*4*.72+6 = 34.8, and an empty
        // string still counts as one character.
        double height = s.LabelHeight, width = height * Math.Max(1, t.Value.Length) * .72 + height * .6;
        height *= 1.65;
        double a = t.Angle * Math.PI / 180;
        // Axis-aligned box around the rotated rectangle. At 90° a 34.8×16.5 label becomes 16.5
        // wide and 34.8 tall.
        double rectW = Math.Abs(Math.Cos(a)) * width + Math.Abs(Math.Sin(a)) * height, rectH = Math.Abs(Math.Sin(a)) * width + Math.Abs(Math.Cos(a)) * height;
        return new Rect(t.X - rectW / 2, t.Y - rectH / 2, rectW, rectH);
    }

    public static void Apply(DrawingSheet s, DrawingSettings settings, string scope)
    {
        double factor = OutputUnits.For(s.Units).MillimetersPerUnit;
        string FormatCoordinate(double v) => Math.Round(v * factor, 3).ToString("0.###", CultureInfo.InvariantCulture);
        var counts = new Dictionary<string, int>();
        var occupied = new List<Rect>();
        var dims = new List<(int Index, DrawingText Text)>();
        for (int i = 0; i < s.Texts.Count; i++)
        {
            var t = s.Texts[i];
            if (!IsDimension(t)) { occupied.Add(Bounds(s, t)); continue; }
            // Dimension texts at the same position to 0.001 mm, with the same layer, angle and
            // scope, share this key. The ordinal appended below tells duplicates apart as 0, 1, 2
            // and so on.
            string basePosition = scope + "|" + t.Layer + "|" + FormatCoordinate(t.X) + "|" + FormatCoordinate(t.Y) + "|" + t.Angle.ToString("R", CultureInfo.InvariantCulture);
            counts.TryGetValue(basePosition, out int ordinal); counts[basePosition] = ordinal + 1;
            t = t with { PlacementKey = basePosition + "|" + ordinal, AnchorX = t.X, AnchorY = t.Y };
            s.Texts[i] = t;
            // Saved offsets are in millimetres and are divided by factor into sheet units. They
            // are used only when exactly two finite values are stored.
            if (settings.LabelOffsetsMm.TryGetValue(t.PlacementKey, out double[]? off) && off.Length == 2 && off.All(double.IsFinite))
            {
                var moved = t with { X = t.X + off[0] / factor, Y = t.Y + off[1] / factor };
                s.Texts[i] = moved; occupied.Add(Bounds(s, moved)); Leader(s, t, moved);
            }
            else dims.Add((i, t));
        }
        foreach (var (itemIndex, original) in dims)
        {
            // A label whose X lies outside the sheet width moves along X, and any other moves
            // along Y, away from the sheet's centre line. Each try goes one step further than the
            // last, giving total shifts of 2, 6, 12… label heights.
            var t = original; double step = s.LabelHeight * 2; bool vertical = t.X < 0 || t.X > s.Width; int step_index = 0;
            while (occupied.Any(b => b.IntersectsWith(Bounds(s, t))))
            {
                double amount = (step_index + 1) * step;
                t = vertical
                    ? t with { X = t.X + (t.X < s.Width / 2 ? -amount : amount) }
                    : t with { Y = t.Y + (t.Y < s.Height / 2 ? -amount : amount) };
                step_index++;
            }
            s.Texts[itemIndex] = t; occupied.Add(Bounds(s, t)); Leader(s, original, t);
        }
    }

    private static void Leader(DrawingSheet s, DrawingText from, DrawingText to)
    {
        if (Math.Abs(from.X - to.X) + Math.Abs(from.Y - to.Y) < .00000001) return;
        var b = Bounds(s, to); double dx = from.X - to.X, dy = from.Y - to.Y;
        // Scale that brings the anchor direction onto the moved box's edge. For a 34.8×16.5 box
        // with dx 0 and dy 33, t = 1/(33/8.25) = 0.25, so the line ends 8.25 from the centre. A t
        // of 1 or more means the anchor lies inside the box, so no line is drawn.
        double t = 1 / Math.Max(Math.Abs(dx) / (b.Width / 2), Math.Abs(dy) / (b.Height / 2));
        if (t >= 1) return;
        s.Lines.Add(new DrawingLine(from.X, from.Y, to.X + dx * t, to.Y + dy * t, "DIMENSIONS"));
    }
}
