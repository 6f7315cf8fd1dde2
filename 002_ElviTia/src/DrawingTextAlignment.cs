namespace ElviTia;
// Presentation policy only: aligned dimension text never changes geometry or measurement.
public static class DrawingTextAlignment
{
    public static readonly string[] Options = { "Horizontal", "Aligned with dimension line" };
    public static void Apply(DrawingSheet sheet, DrawingSettings settings)
    {
        // Only the Horizontal option rewrites text; the aligned option leaves angles as they are.
        if (settings.TextAlignment != "Horizontal") return;
        for (int i = 0; i < sheet.Texts.Count; i++)
        {
            var t = sheet.Texts[i];
            if (t.Layer != "DIMENSIONS" || Math.Abs(t.Angle) < .001) continue;
            // PDF text is anchored by its left edge. Estimate its rendered width so
            // left/right dimensions sit outside the extension lines instead of crossing them.
            double outward = Math.Max(0, sheet.LabelHeight * (t.Value.Length * .32 - .8));
            // Text left of the sheet centre moves left; all other text moves right.
            double away = t.X < sheet.Width / 2 ? -1 : 1;
            sheet.Texts[i] = t with { Angle = 0, X = t.X + away * outward };
        }
    }
}
