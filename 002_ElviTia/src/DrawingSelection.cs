/*
 * Checks the structured reply that picks one floor and room group from an attached PDF or image
 * drawing, and converts sizes between millimetres and display text. Automatic decides whether the
 * drawing path applies. Schema adds the candidate and scale fields that the Rules text describes.
 * Validate checks the reply against the project's requested layout and the user's latest choice,
 * and throws InvalidDataException for anything unsettled. DrawingSizeText formats millimetres in
 * the project's units and parses typed sizes, including fractions, back to positive millimetres.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ElviTia;
public static class DrawingSelection
{
    /// <summary>
    /// Instruction text for the drawing reply. It describes the drawingCandidates and drawingScale
    /// fields that Schema makes required, and Validate enforces its selection and scale rules in
    /// code, so a rule changed here should be matched there.
    /// </summary>
    public const string Rules = "FLOOR-AWARE COMPLETE-LAYOUT MATCHING overrides generic room matching: read the WHOLE attached drawing with all current checklist items, kitchen configuration, user instructions and saved heights in this SAME request. Do not ask the user to repeat selections. Identify each floor independently. drawingCandidates lists ALL plausible candidates with floor (exact title or 'Unlabelled floor'), label (actual room labels joined for a combined group), and roomTypes from bedroom/living/dining/kitchen. A combined candidate must contain ALL requested types on the SAME floor/in the same dwelling; never combine Ground living with First kitchen. Include partial candidates in this inventory, but sourceRoomMatches must contain ONLY complete matching candidates as 'floor — label'. selectedSourceRooms must contain exactly ONE such candidate. For Bedroom each candidate is one actual bedroom, never all bedrooms on a floor. Preserve original names/numbers. If Ground has Living+Dining+Kitchen and First has only Living, the combined request has ONE candidate: Ground; do not ask merely because First also has a living room. If only Living is requested, both floors match and need a choice. One complete match: proceed directly. Multiple complete matches: use an explicit latest user choice; otherwise ask which candidate with Option A: Build only <floor — label>. etc. Never choose the first/largest room automatically. No complete match: explain what is missing, do not add absent rooms. A clear explicit floor restriction must be honored; do not silently choose another floor. Keep unselected floors/rooms out of geometry, including beds from unrelated bedrooms. A clarification response has empty geometry; never build before scope is settled.\r\nAUTOMATIC DIMENSION READING: Read legible written dimensions from the SELECTED floor/candidate before asking for scale. drawingScale.scope must equal that selected candidate. Report status drawing (legible printed dimension), provided (explicit user measurement), missing or conflicting; reference is the exact feature and printed text or user's dimension; lengthMm is that reference length converted to millimeters, or zero if unresolved. Cross-check other written dimensions and set check to a short account of agreement or unavailable cross-checks. Printed feet/inch marks override generic sheet unit notes. Project units are display/output units, not evidence of source scale. Use separate local scale for each floor/view; never scale the whole sheet from one floor or assume perspective photos are scaled plans. The reference must belong to the chosen geometry, not an electrical height note, paper size or neighbouring floor. Respect supplied wall/lintel/window heights. Do not invent missing scale. If essential dimensions are missing, unreadable or conflicting, ask ONE concise physical question; only offer measured alternatives actually found in the source (never fabricated dimension buttons). If scale is clear, generate immediately in this same response. Geometry always uses canonical millimeters. Missing decorative detail can use disclosed concept defaults, not a blocking question.";
    /// <summary>
    /// True only when no run exists yet, DrawingRoomScope accepts the project, the modeler is not
    /// the 2D layout choice, and the input has a .pdf extension in any letter case or RevisionFiles
    /// counts it as an image.
    /// </summary>
    public static bool Automatic(Project p) => p.CurrentRun.Length == 0 && DrawingRoomScope.Applies(p)
        && p.Modeler != "AutoCAD 2D Layout"
        && (Path.GetExtension(p.Input).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || RevisionFiles.IsImage(p.Input));
    /// <summary>
    /// Changes the given schema in place and expects its properties and required members to exist.
    /// Both new fields are added to required with additionalProperties false, so each reply object
    /// carries exactly the listed keys.
    /// </summary>
    public static void Schema(JsonNode schema)
    {
        var props = schema["properties"]!.AsObject();
        props["drawingCandidates"] = JsonNode.Parse("""{"type":"array","items":{"type":"object","properties":{"floor":{"type":"string"},"label":{"type":"string"},"roomTypes":{"type":"array","items":{"type":"string","enum":["bedroom","living","dining","kitchen"]}}},"required":["floor","label","roomTypes"],"additionalProperties":false}}""")!;
        props["drawingScale"] = JsonNode.Parse("""{"type":"object","properties":{"scope":{"type":"string"},"status":{"type":"string","enum":["drawing","provided","missing","conflicting"]},"reference":{"type":"string"},"lengthMm":{"type":"number"},"check":{"type":"string"}},"required":["scope","status","reference","lengthMm","check"],"additionalProperties":false}""")!;
        schema["required"]!.AsArray().Add("drawingCandidates"); schema["required"]!.AsArray().Add("drawingScale");
    }
    /// <summary>
    /// Lowercases, turns each run of characters that are not letters or digits into one space, and
    /// trims. So 'Ground — Living/Dining' and 'ground living dining' compare equal; every floor and
    /// label comparison below goes through it.
    /// </summary>
    static string Normalize(string s) => Regex.Replace(s.ToLowerInvariant(), @"[^\p{L}\p{N}]+", " ").Trim();

    /// <summary>
    /// A reply without clarification must select exactly one candidate holding every requested room
    /// type on one floor; with several such candidates, only the user's latest "Build only" choice
    /// settles it. The scale must be read from that candidate with a positive reference length.
    /// </summary>
    public static void Validate(Project p, string json, string userContext)
    {
        var root = JsonNode.Parse(json) ?? throw new InvalidDataException("No drawing selection returned.");
        // A non-blank clarification ends validation early, so a question reply is not checked for
        // candidates or scale.
        if (!string.IsNullOrWhiteSpace(root["clarification"]?.GetValue<string>())) return;
        // An unrecognised layout gives an empty list, and All over an empty list is true, so then
        // every candidate with a roomTypes array counts as complete.
        string[] wanted = p.SpaceLayout switch
        {
            "Bedroom" => ["bedroom"], "Living room" => ["living"], "Living + Dining" => ["living", "dining"],
            "Living + Dining + Kitchen" => ["living", "dining", "kitchen"], "Kitchen" => ["kitchen"], _ => []
        };
        // Keeps candidates whose roomTypes include every wanted type, renders each as 'floor —
        // label' and removes exact duplicates; a candidate without a roomTypes array is skipped.
        string[] complete = (root["drawingCandidates"] as JsonArray ?? [])
            .Where(c => c?["roomTypes"] is JsonArray types && wanted.All(w => types.Any(t => t?.GetValue<string>() == w)))
            .Select(c => c!["floor"]!.GetValue<string>() + " — " + c["label"]!.GetValue<string>()).Distinct().ToArray();
        // A missing selectedSourceRooms array becomes empty and null entries become empty strings,
        // and both fail the single-selection test below.
        string[] selected = root["selectedSourceRooms"] is JsonArray a ? a.Select(n => n?.GetValue<string>() ?? "").ToArray() : [];
        if (complete.Length == 0)
            throw new InvalidDataException("Please clarify: No floor in the drawing holds all the requested rooms. Which floor and rooms should be modeled?");
        string? choice = DrawingRoomScope.LastChoice(userContext);
        // Fails unless exactly one selection matches a complete candidate; when several are
        // complete, the selection must also equal the user's latest choice. For example, complete
        // 'Ground — Living' and 'First — Living' with selection 'Ground — Living' and no choice in
        // userContext throws and lists both as options.
        if (selected.Length != 1 || !complete.Any(c => Normalize(c) == Normalize(selected[0]))
            || complete.Length > 1 && (choice is null || Normalize(choice) != Normalize(selected[0])))
            throw new InvalidDataException("Please clarify: Which floor and area should I model?\n" + DrawingRoomScope.Options(complete));
        var scale = root["drawingScale"];
        double length = scale?["lengthMm"]?.GetValue<double>() ?? 0;
        // The scale scope must name the same candidate as the selection, compared after Normalize.
        if (Normalize(scale?["scope"]?.GetValue<string>() ?? "") != Normalize(selected[0]))
            throw new InvalidDataException("The drawing scale was not read from the selected floor and area. No model was created.");
        // Only a printed or user-supplied reference counts. A missing or conflicting status, or a
        // lengthMm that is absent (read as zero), non-finite or not positive, asks for one
        // measurement.
        if (scale!["status"]?.GetValue<string>() is not ("drawing" or "provided") || !double.IsFinite(length) || length <= 0)
            throw new InvalidDataException("Please clarify: What is one measured length in the selected area (for example a wall length in millimetres)?");
    }
}

public static class DrawingSizeText
{
    /// <summary>
    /// Feet and inch units go to the working-drawing formatter with the given fraction denominator.
    /// Other units divide by the unit's millimetres per unit and keep up to two decimals, so
    /// 1234.567 mm at 10 mm per unit gives 123.46.
    /// </summary>
    public static string Format(double mm, string units, int denominator = 16) => units is "Inches" or "Feet"
        ? WorkingDrawings.Format(mm, units, "Feet / inches", denominator)
        : (mm / OutputUnits.For(units).MillimetersPerUnit).ToString("0.##",
            System.Globalization.CultureInfo.InvariantCulture);
    public static double Parse(string text, string units)
    {
        // Rewrites fractions as decimals before parsing, so '2 1/2' becomes 2.5 and '3/4' becomes
        // 0.75. The look-arounds leave a fraction alone when a digit, dot or slash touches it, as
        // in '1.5/2'.
        var normalized = System.Text.RegularExpressions.Regex.Replace(text,
            "(?<![\\d./])(?:(?<whole>\\d+)\\s+)?(?<num>\\d+)\\s*/\\s*(?<den>\\d+)(?![\\d./])",
            m =>
            {
                double den = double.Parse(m.Groups["den"].Value, System.Globalization.CultureInfo.InvariantCulture);
                if (den == 0) throw new IOException("Fraction denominator cannot be zero.");
                double num = double.Parse(m.Groups["num"].Value, System.Globalization.CultureInfo.InvariantCulture);
                double whole = m.Groups["whole"].Success
                    ? double.Parse(m.Groups["whole"].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
                return (whole + num / den).ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
            });
        double? value = RoomSetup.ParseHeight(normalized, units, "Size");
        if (value is null) throw new IOException("Enter a size, for example 2′ 2″.");
        // ParseHeight returns a value in display units, so it is scaled to millimetres here and
        // must then be finite and positive.
        double mm = value.Value * OutputUnits.For(units).MillimetersPerUnit;
        if (!double.IsFinite(mm) || mm <= 0) throw new IOException("Enter a positive size.");
        return mm;
    }
}
