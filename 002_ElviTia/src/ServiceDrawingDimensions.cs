/*
 * Builds numbered dimension callouts for the electrical or plumbing service points on one wall
 * face and draws them onto a drawing sheet. Points gathers the positions and assigns sequential
 * keys, and Add turns each point into a leader line, a key marker and a two-line label stacked
 * beside the sheet. Add counts the labels already on the sheet, so repeated calls for several
 * faces on one sheet keep extending a single stack. In plan view, an optional plan origin projects
 * each point through the face normal into plan coordinates.
 */
namespace ElviTia;

/// <summary>Annotates service points with their distance from the wall's left edge and their height.</summary>
public static class ServiceDrawingDimensions
{
    /// <summary>
    /// Any other value of the Dimensions setting turns off both Points collection and drawing in
    /// Add.
    /// </summary>
    public static bool Active(DrawingSettings settings) =>
        settings.Dimensions is "Electrical" or "Plumbing";

    /// <summary>Ordered electrical boards or plumbing routes on the current wall.</summary>
    public static Point[] Points(DrawingDocument d, WallFace face)
    {
        // Electrical mode takes boards plus electrical, lighting and data routes; every other mode
        // counts as plumbing.
        var electrical = d.Settings.Dimensions == "Electrical";
        var points = new List<Point>();
        if (electrical)
            points.AddRange(d.Electrical.Where(b => b.FaceId == face.Id).Select(b =>
                new Point("", $"{b.Modules}M {b.Use}", b.X, b.Height)));
        // Only route vertices with exactly two finite coordinates are kept, and duplicates are
        // removed within each route, so a route that revisits a vertex yields one point.
        points.AddRange(d.Routes.Where(r => r.FaceId == face.Id
            && (electrical ? r.Service is "Electrical" or "Lighting" or "Data" : r.Service == "Plumbing"))
            .SelectMany(r => r.Points.Where(p => p.Length == 2 && p.All(double.IsFinite)).DistinctBy(p => (p[0], p[1]))
                .Select(p => new Point("", r.Name, p[0], p[1]))));
        // Keys follow list order, with boards first and then route vertices, so an electrical wall
        // with two boards and one route vertex gives E1, E2, E3.
        return points.Select((p, i) => p with { Key = (electrical ? "E" : "P") + (i + 1) }).ToArray();
    }

    public static void Add(DrawingSheet sheet, DrawingDocument d, WallFace face, string view,
        double factor, double? planX = null, double? planY = null)
    {
        if (!Active(d.Settings)) return;
        if (view == "Section")
        {
            sheet.Texts.Add(new DrawingText(sheet.Width / 2, -sheet.LabelHeight * 3,
                "Service positions: use elevation or plan view", "SERVICE_DIMENSIONS"));
            return;
        }
        var points = Points(d, face);
        // Every spacing and offset scales from the sheet's label height.
        var stack = sheet.LabelHeight;
        // Numbering continues below labels that earlier calls left on this layer. With two
        // existing labels and stack = 10, the first new label sits at Height - 90.
        int already = sheet.Texts.Count(t => t.Layer == "SERVICE_DIMENSIONS" && t.Value.StartsWith("From left"));
        string F(double mm) => WorkingDrawings.Format(mm, sheet.Units, d.Settings.Format, d.Settings.FractionDenominator);
        foreach (var p in points)
        {
            double x = p.X / factor;
            double y = view == "Plan" ? 0 : p.Height / factor;
            if (planX is not null)
            {
                var area = face.Area;
                double source = area.EndMm - p.X;
                double surface = area.SurfaceMm;
                // The wall-relative offset is measured back from the area's end and rotated by the
                // face normal. For normal (0, 1), x becomes (EndMm - p.X - planX) / factor and y
                // becomes (SurfaceMm - planY) / factor.
                x = (source * face.Normal[1] + surface * face.Normal[0] - planX.Value) / factor;
                y = (-source * face.Normal[0] + surface * face.Normal[1] - planY!.Value) / factor;
            }
            // Face ids are prefixed only in plan overlays, where points from several faces share
            // one sheet.
            string key = planX is null ? p.Key : face.Id + "-" + p.Key;
            var dims = $"From left {F(p.X)} | Height {F(p.Height)}";
            var label = $"{key}  {p.Name}";
            const string layer = "SERVICE_DIMENSIONS";
            const double angle = 0;
            double leaderX = sheet.Width + stack * 4;
            double textY = sheet.Height - already * stack * 4.5;
            double end = leaderX + Math.Max(dims.Length, label.Length) * stack * .32;
            sheet.Lines.Add(new DrawingLine(x, y, leaderX - stack, textY, layer));
            sheet.Lines.Add(new DrawingLine(leaderX - stack, textY, leaderX, textY, layer));
            sheet.Texts.Add(new DrawingText(x, y + stack, key, layer, angle));
            sheet.Texts.Add(new DrawingText(end, textY, label, layer, angle));
            sheet.Texts.Add(new DrawingText(end, textY - stack * 1.6, dims, layer, angle));
            already++;
        }
        // The empty-wall notice appears only for single-face drawings, not plan overlays.
        if (points.Length == 0 && planX is null)
            sheet.Texts.Add(new DrawingText(sheet.Width / 2, -stack * 3,
                $"No {d.Settings.Dimensions.ToLowerInvariant()} points on this wall", "SERVICE_DIMENSIONS"));
    }

    public sealed record Point(string Key, string Name, double X, double Height);
}
