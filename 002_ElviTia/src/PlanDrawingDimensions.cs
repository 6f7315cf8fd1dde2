/*
 * Draws chained dimension rows along the four sides of a plan sheet, measured from the edges of
 * the given boxes. sideOf assigns each box to one side, and on each side the box edges become
 * break points along the interior line, thinned so every label fits. segment then draws the
 * extension lines, dimension line, end ticks and label for each span, stacking rows outward from
 * the sheet edge by row number. Lengths are in sheet units, and label multiplies them by f to get
 * the value shown.
 */
using System.Windows.Media.Media3D;
namespace ElviTia;

/// <summary>Adds architectural dimensions around a drawing's footprint, without obscuring the cabinetry.</summary>
public static class PlanDrawingDimensions
{
    /// <param name="inside">Interior line to dimension. Defaults to the full sheet.</param>
    public static void Add(DrawingSheet s, IEnumerable<DimensionBounds> source, DrawingSettings settings, double f, DimensionBounds? inside = null)
    {
        if (settings.Dimensions == "None") return;
        // Drops empty or inverted boxes, then keeps one box per set whose edges match after
        // scaling by f and rounding to whole units, so repeated items add no duplicate break
        // points.
        var items = source.Where(b => b.Right > b.Left && b.Top > b.Bottom)
            .DistinctBy(b => (Math.Round(b.Left * f), Math.Round(b.Right * f), Math.Round(b.Bottom * f), Math.Round(b.Top * f))).ToArray();
        var bounds = inside ?? new DimensionBounds(0, s.Width, 0, s.Height);
        double labelHeight = s.LabelHeight;
        // The gap between stacked rows stays between 2.5 and 6 label heights, whatever RowSpacing
        // holds.
        double step = labelHeight * Math.Clamp(settings.RowSpacing, 2.5, 6);
        string label(double v)
        {
            // In decimal format the sheet value is rounded before scaling: 0 places for
            // millimeters, 1 for centimeters, 3 for meters and 2 otherwise. Other formats pass the
            // raw value.
            double display = settings.Format == "Decimal"
                ? Math.Round(v, s.Units == "Millimeters" ? 0 : s.Units == "Centimeters" ? 1 : s.Units == "Meters" ? 3 : 2)
                : v;
            return WorkingDrawings.DimensionLabel(display * f, s.Units, settings.Format, settings.FractionDenominator);
        }
        int sideOf(DimensionBounds b)
        {
            double x = (b.Left + b.Right) / 2, y = (b.Bottom + b.Top) / 2;
            // A box more than twice as wide as it is tall goes to the bottom (0) or top (1), based
            // on its centre against the interior bounds. A box more than twice as tall as it is
            // wide goes to the left (2) or right (3).
            if (b.Right - b.Left > (b.Top - b.Bottom) * 2) return y < (bounds.Bottom + bounds.Top) / 2 ? 0 : 1;
            if (b.Top - b.Bottom > (b.Right - b.Left) * 2) return x < (bounds.Left + bounds.Right) / 2 ? 2 : 3;
            double[] nearest = { Math.Abs(y - bounds.Bottom), Math.Abs(bounds.Top - y), Math.Abs(x - bounds.Left), Math.Abs(bounds.Right - x) };
            // Any other box takes the bounds edge nearest its centre. On a tie IndexOf returns the
            // first match, so bottom beats top, left and right.
            return Array.IndexOf(nearest, nearest.Min());
        }
        void segment(double a, double b, int side, int row)
        {
            // Spans shorter than half a unit after scaling are not drawn.
            if (b - a < .5 / f) return;
            bool horizontal = side < 2;
            double envelope = side == 0 ? 0 : side == 1 ? s.Height : side == 2 ? 0 : s.Width;
            double direction = side is 0 or 2 ? -1 : 1, interior = side == 0 ? bounds.Bottom : side == 1 ? bounds.Top : side == 2 ? bounds.Left : bounds.Right;
            // Rows grow outward from the sheet edge, not from the interior line. For side 0 with a
            // step of 10, row 2 sits at -20.
            double offset = envelope + direction * step * row;
            void line(double u, double v, double w, double z)
            {
                s.Lines.Add(horizontal ? new DrawingLine(u, v, w, z, "DIMENSIONS") : new DrawingLine(v, u, z, w, "DIMENSIONS"));
            }
            // Extension lines run from the interior edge to a quarter label height past the
            // dimension line.
            line(a, interior, a, offset + direction * labelHeight * .25);
            line(b, interior, b, offset + direction * labelHeight * .25);
            line(a, offset, b, offset);
            double t = labelHeight * .22;
            // Each end tick is a diagonal stroke 2t long on each axis, centred on the dimension
            // line. On vertical sides line swaps the coordinates, which keeps the same slant.
            line(a - t, offset - t, a + t, offset + t);
            line(b - t, offset - t, b + t, offset + t);
            // The label sits 0.8 label heights outside the dimension line. It is horizontal on
            // sides 0 and 1 and rotated 90 degrees on sides 2 and 3.
            s.Texts.Add(horizontal ? new DrawingText((a + b) / 2, offset + direction * labelHeight * .8, label(b - a), "DIMENSIONS", 0) : new DrawingText(offset + direction * labelHeight * .8, (a + b) / 2, label(b - a), "DIMENSIONS", 90));
        }
        for (int side = 0; side < 4; side++)
        {
            double start = side < 2 ? bounds.Left : bounds.Bottom, total = side < 2 ? bounds.Right : bounds.Top;
            var group = items.Where(b => sideOf(b) == side).ToArray();
            // Break points are used only when the side has boxes and the setting is not "Overall
            // only". Otherwise one overall span is drawn on row 1.
            bool detailed = settings.Dimensions != "Overall only" && group.Length > 0;
            if (detailed)
            {
                double[] interior = group.SelectMany(b => side < 2 ? new[] { b.Left, b.Right } : new[] { b.Bottom, b.Top })
                    .Append(start).Append(total).Select(v => Math.Clamp(v, start, total)).Order().ToArray();
                var points = new List<double> { start };
                foreach (double p in interior)
                {
                    double span = p - points[^1];
                    // A span must reach both the minimum detail length and the room its label
                    // needs. For example, a 3-character label needs 3 × 0.64 + 1 = 2.92 label
                    // heights.
                    double needed = Math.Max(settings.MinimumDetailMm / f, (label(span).Length * .64 + 1) * labelHeight);
                    // A point is kept only if both the span since the last kept point and the rest
                    // up to total reach that length. Start and total never pass this test, and
                    // total is appended afterwards, so a rejected point merges into the next span.
                    if (span >= needed && total - p >= needed) points.Add(p);
                }
                points.Add(total);
                for (int i = 1; i < points.Count; i++) segment(points[i - 1], points[i], side, 1);
                // The triple layout adds row 2, running from the lowest to the highest box edge on
                // this side.
                if (settings.DimensionLayout == "Triple outer rows")
                {
                    double first = group.Min(b => side < 2 ? b.Left : b.Bottom), last = group.Max(b => side < 2 ? b.Right : b.Top);
                    segment(Math.Clamp(first, start, total), Math.Clamp(last, start, total), side, 2);
                }
            }
            // The overall span goes on row 1 without detail, on row 2 with detail and on row 3 in
            // the triple layout. It is left out when detail is drawn in the single-row layout.
            if (!detailed || settings.DimensionLayout != "Single outer row")
                segment(start, total, side, detailed ? settings.DimensionLayout == "Triple outer rows" ? 3 : 2 : 1);
        }
    }
}
