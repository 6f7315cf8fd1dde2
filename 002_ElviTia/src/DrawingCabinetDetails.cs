/*
 * Builds cabinet size callouts for a wall elevation. Parts picks the boxes worth dimensioning:
 * visible fronts per kitchen bay plus merged appliance boxes, or whole assemblies as a fallback.
 * Annotate places a numbered mark on each box and stacks a matching size line below the drawing;
 * fridges get an "FR" mark and two lines for the surrounding opening and the body. Notes runs
 * Annotate on a scratch sheet and splits the long lines into reference/text pairs, while
 * AddReferences keeps only the short marks on a real sheet.
 */
using System.Text.RegularExpressions;

namespace ElviTia;

public static class DrawingCabinetDetails {
    /// <summary>
    /// Each bounds array holds width extents in b[0..1], height in b[2..3] and depth in b[4..5], as
    /// used for W, H and Body D below.
    /// </summary>
    public static (SceneObject piece, double[] b)[] Parts(Scene scene, WallFace face, double depth, DrawingSettings settings) {
        (SceneObject piece, double[] b)[] all = WorkingDrawings.Parts(scene, face, depth);
        if (settings.Dimensions == "Selected parts + overall")
            return Parts(scene, face, depth, new()).Where(x => settings.SelectedIds.Contains(x.piece.Id)).ToArray();

        var pieces = all.Where(x => x.piece.KitchenBayFront == null).Select(x => x.piece).ToList();
        // Bay parts are grouped by bay key, or by the bay front's id when the key is empty, so
        // each bay is judged as a unit.
        foreach (var g in all.Where(x => x.piece.KitchenBayFront != null).GroupBy(x => x.piece.KitchenBayKey.Length > 0 ? x.piece.KitchenBayKey : x.piece.KitchenBayFront!.Id)) {
            var parts = g.Select(x => x.piece).Where(o => ElevationVisibility.IsExteriorFront(o) && !Regex.IsMatch(o.Label, "(?i)profile|glass")).ToArray();
            // A bay with no plain exterior front left after dropping profile and glass parts is
            // represented by its bay front object.
            pieces.AddRange(parts.Length > 0 ? parts : [g.First().piece.KitchenBayFront!]);
        }
        // Windows, fridges and entrances are not sized as fronts; fridges get their own opening
        // note in Annotate.
        static bool sizeBearing(SceneObject o) => ElevationVisibility.IsExteriorFront(o) && !Regex.IsMatch(o.AssemblyName + " " + o.Label, "(?i)window|refrigerator|fridge|entrance");
        var frontBounds = pieces.DistinctBy(o => o.Id).Where(sizeBearing).Select(o => (piece: o, MarkedStorage.Bounds(o, face))).ToArray();

        // Appliance units are grouped by assembly; the bounds of their parts are merged into one box.
        var applianceBounds = all.Where(x => Regex.IsMatch(x.piece.Label, @"(?i)refrigerator|fridge|microwave|\boven\b|\bhob\b|chimney|\bhood\b|\bsink\b")
            && !Regex.IsMatch(x.piece.Label, @"(?i)handle|pull|plinth|cabinet|carcass|panel|platform")).GroupBy(x => x.piece.AssemblyId.Length > 0 ? x.piece.AssemblyId : x.piece.Id).Select(g => (g.First().piece,
            new[] { g.Min(x => x.b[0]), g.Max(x => x.b[1]), g.Min(x => x.b[2]), g.Max(x => x.b[3]), g.Min(x => x.b[4]), g.Max(x => x.b[5]) })).ToArray();
        // With no qualifying front, each assembly becomes one merged box without handles, runners
        // or hinges, and appliance boxes are not added.
        if (frontBounds.Length == 0) return all.Where(x => x.piece.AssemblyId.Length > 0 && !Regex.IsMatch(x.piece.Label, @"(?i)handle|runner|woven|hinge")).GroupBy(x => x.piece.AssemblyId).Select(g => (g.First().piece,
            new[] { g.Min(x => x.b[0]), g.Max(x => x.b[1]), g.Min(x => x.b[2]), g.Max(x => x.b[3]), g.Min(x => x.b[4]), g.Max(x => x.b[5]) })).ToArray();
        // Fronts come first, so DistinctBy keeps the front entry when an appliance shares its id.
        return frontBounds.Concat(applianceBounds).DistinctBy(x => x.piece.Id).ToArray();
    }

    public static SizeNote[] Notes(Scene scene, WallFace face, double depth, string units, DrawingSettings settings) {
        double f = OutputUnits.For(units).MillimetersPerUnit;
        WallFaceArea area = face.Area;
        var sheet = new DrawingSheet { Width = area.WidthMm / f, Height = (area.TopMm - area.BottomMm) / f, Units = units };
        Annotate(sheet, scene, face, depth, new() { ShowCabinetNotes = true, Format = settings.Format, FractionDenominator = settings.FractionDenominator }, f);
        // Marks such as "C3" or "FR" are at most five characters, so the length test keeps only
        // the size lines.
        return sheet.Texts.Where(t => t.Layer == "CALLOUTS" && t.Value.Length > 5).Select(t => {
            int split = t.Value.IndexOf(' ');
            // "C2  W 600  H 720" splits at the first space into "C2" and "W 600  H 720"; the
            // opening line "FR - Model opening …" splits the same way into "FR".
            return new SizeNote(t.Value.StartsWith("Fridge") ? "FR" : t.Value[..split],
                t.Value.StartsWith("Fridge") ? t.Value : t.Value[(split + 1)..].Trim());
        }).ToArray();
    }

    // Adds only the cabinet reference marks to the sheet; the longer size notes are removed again.
    public static void AddReferences(DrawingSheet sheet, Scene scene, WallFace face, double depth, DrawingSettings settings, double f) {
        if (settings.Dimensions is "None" or "Overall only") return;
        Annotate(sheet, scene, face, depth, new() { ShowCabinetNotes = true, Format = settings.Format, FractionDenominator = settings.FractionDenominator }, f);
        // Removing the long lines leaves only the marks placed on the parts themselves.
        sheet.Texts.RemoveAll(t => t.Layer == "CALLOUTS" && t.Value.Length > 5);
    }

    public static void Annotate(DrawingSheet s, Scene scene, WallFace face, double depth, DrawingSettings settings, double factor) {
        if (settings.Dimensions is "None" or "Overall only") return;
        var area = face.Area;
        // Sorting by top edge, then right edge, numbers higher and further-right boxes first.
        var b = Parts(scene, face, depth, settings).OrderByDescending(x => x.b[3]).ThenByDescending(x => x.b[1]).ToArray();
        string F(double mm) {
            // Decimal output is rounded to 0.1 mm before formatting.
            double display = settings.Format == "Decimal" ? Math.Round(mm, 1) : mm;
            return WorkingDrawings.Format(display, s.Units, settings.Format, settings.FractionDenominator);
        }
        (SceneObject piece, double[] b)[] deep = WorkingDrawings.Parts(scene, face, depth);
        double h = s.LabelHeight;
        double belowSheet = -s.Texts.Where(t => t.Y < 0).Select(t => t.Y).DefaultIfEmpty(0).Min();
        // Notes start below any text already under the sheet: with label height 10 and lowest
        // existing text at -80, the first line goes at -100; with none, at -70.
        double y = -Math.Max(h * 5, belowSheet) - h * 2; int callout = 0;
        var selectedCabinets = settings.ShowCabinetNotes ? b : [];
        foreach (var part in selectedCabinets) {
            var piece = part.piece; double[] v = part.b;
            // Boxes under 80 mm in either direction get no mark, and fridges are handled after
            // this loop.
            if (v[1] - v[0] < 80 || v[3] - v[2] < 80 || Regex.IsMatch(piece.AssemblyName + " " + piece.Label, "(?i)refrigerator|fridge")) continue;
            string reference = $"C{++callout}";
            // Horizontal position is measured back from the face's end, so the elevation is
            // mirrored relative to model x.
            double x = (area.EndMm - (v[0] + v[1]) / 2) / factor, cy = ((v[2] + v[3]) / 2 - area.BottomMm) / factor;
            s.Texts.Add(new(x, cy, reference, "CALLOUTS"));
            var parentParts = deep.Where(d => d.piece.AssemblyId.Length > 0 && d.piece.AssemblyId == piece.AssemblyId && !ElevationVisibility.IsExteriorFront(d.piece) && !Regex.IsMatch(d.piece.Label, "(?i)handle|pull|grip")).ToArray();
            // Body depth spans the non-front, non-handle parts of the same assembly and is left
            // out when there are none.
            string note = reference + "  W " + F(v[1] - v[0]) + "  H " + F(v[3] - v[2]) + (parentParts.Length == 0 ? "" : "  Body D " + F(parentParts.Max(d => d.b[5]) - parentParts.Min(d => d.b[4])));
            s.Texts.Add(new(s.Width / 2, y, note, "CALLOUTS"));
            y -= h * 1.6;
        }
        // Selected-parts mode skips the fridge opening notes.
        if (settings.Dimensions == "Selected parts + overall") return;
        foreach (var g in deep.Where(x => Regex.IsMatch(x.piece.AssemblyName + " " + x.piece.Label, "(?i)fridge|refrigerator")).GroupBy(x => x.piece.AssemblyId)) {
            double l = g.Min(x => x.b[0]), r = g.Max(x => x.b[1]), z = g.Min(x => x.b[2]), top = g.Max(x => x.b[3]);
            var others = deep.Where(x => x.piece.AssemblyId != g.Key && !Regex.IsMatch(x.piece.Label, "(?i)handle|pull|grip")).ToArray();
            // The opening runs from the nearest neighbour edges within 2 mm tolerance, falling
            // back to the wall face limits; a fridge at 1000–1600 between a cabinet ending at 998
            // and one starting at 1605 gives W 607.
            double ow1 = others.Where(x => x.b[1] <= l + 2 && x.b[3] > z + 100 && x.b[2] < top).Select(x => x.b[1]).DefaultIfEmpty(area.StartMm).Max(),
                ow2 = others.Where(x => x.b[0] >= r - 2 && x.b[3] > z + 100 && x.b[2] < top).Select(x => x.b[0]).DefaultIfEmpty(area.EndMm).Min(),
                oh1 = others.Where(x => x.b[2] >= top - 2 && x.b[1] > l && x.b[0] < r).Select(x => x.b[2]).DefaultIfEmpty(area.TopMm).Min(),
                oh2 = others.Where(x => x.b[3] <= z + 2 && x.b[1] > l && x.b[0] < r).Select(x => x.b[3]).DefaultIfEmpty(area.BottomMm).Max();
            s.Texts.Add(new((area.EndMm - (l + r) / 2) / factor, ((z + top) / 2 - area.BottomMm) / factor, "FR", "CALLOUTS"));
            s.Texts.Add(new(s.Width / 2, y, "FR - Model opening W " + F(ow2 - ow1) + "  H " + F(oh1 - oh2), "CALLOUTS"));
            y -= h * 1.6; s.Texts.Add(new(s.Width / 2, y, "Fridge body W " + F(r - l) + "  H " + F(top - z) + " (verify installation clearances)", "CALLOUTS")); y -= h * 1.6;
        }
    }

    /// <summary>
    /// Pairs a reference mark with its dimension text, as produced by Notes.
    /// </summary>
    public sealed record SizeNote(string Reference, string Dimensions);
}
