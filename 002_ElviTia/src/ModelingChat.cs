/*
 * Keeps a per-project JSON log of modeling chat messages and turns each new user message into the
 * instruction text used for modeling. Send appends an entry, or reuses a resumable one, and fills
 * its effective text and attachments from a scoped clarification match or from the pending
 * question chain. Finish later stores the outcome and links the entry to the newest history run. A
 * pending clarification chain is the newest run of entries with status "Needs attention", a detail
 * containing "Please clarify:", no completed run, and the project's current history count.
 * RequestContext, ContinueRequest, ReplyAttachments and IsClarificationReply all walk backwards
 * over that same chain. Each read loads the whole file, and each change saves the whole list back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElviTia;

/// <summary>
/// Stateless helpers; all persistent state lives in the project's chat log file and the Project
/// object passed in.
/// </summary>
public static class ModelingChat
{
    /// <summary>
    /// Compile-time constant built from concatenated paragraphs. Sections are separated by "\n" in
    /// some places and "\r\n" in others, so any code that splits this text must accept both.
    /// </summary>
    public const string ClarificationRules =
        "Never ask the user to export scene JSON, object IDs, scripts or internal geometry data. The application supplies drawing/scene data; use that data or available inspection tools. Selected target IDs, objectGroups names and supplied positions are authoritative: do not ask the user to select again or provide an ID/position already supplied. Resolve a uniquely named object such as bed, wardrobe, door, LCD/TV unit, console or side/bedside table from the provided groups. For multiple candidates ask one room/location question in everyday language, never an internal ID. For additions beside a selected object, treat that object as the placement anchor and preserve it when requested. Ask only for blocking measurements or a location that cannot be resolved from supplied context and furniture defaults, in everyday language. Preserve explicitly stated units: 6 inches means 152.4 mm, not 6 feet. Earlier unanswered requirements remain in force; the latest explicit correction overrides only the conflicting detail.\n" +
        "FURNITURE DEFAULTS: Use these for omitted routine dimensions; do not ask width/depth/height already resolved by defaults or supplied geometry.\r\n" +
        "SHORT CUSTOMER REQUESTS: A short list such as 'Create bed, wardrobe, lamp, side table; should look ready' is a complete modeling request, not a request to write a prompt. Combine it with the supplied project units, room heights, extracted drawing, reference bindings, current scene and unresolved clarification answers. Use this same modeling response, without a separate prompt-generation request. Use readable furniture footprints and labels from the attached plan for placement, dimensions and orientation. The latest requested furniture additions supersede an earlier shell-only initial brief for those additions; they do not authorize rebuilding the shell. Preserve existing walls, doors, windows, flooring, ceiling and unrelated objects. Never duplicate an existing requested item unless another copy is explicitly requested. If no plan placement is shown, choose a conservative layout inside a uniquely identifiable destination room with usable circulation and door/window access, and disclose the assumed layout. If the destination room is ambiguous or space is insufficient, ask one combined practical question. Do not invent measured dimensions or claim an assumed position came from the drawing.\r\n" +
        "READY / COMPLETE means complete editable assemblies for explicitly requested items, with coherent materials and sensible construction, not extra unrequested furniture, books, decorations or scene lights. A bed includes its base, mattress and headboard; a wardrobe includes carcass, base, shutters/handles and basic shelves/hanging provision; a lamp includes fixture geometry, stand/base or suitable mounting and shade. For an unspecified new wardrobe style use hinged shutters and a 7-foot (2133.6 mm) main cabinet only when it fits below the actual ceiling; add a ceiling-height loft only when requested. Explicit design presets, references and customer choices override these style defaults. A book library means shelving/storage, not importing software assets. Use a restrained finish matching the existing room when no finish is requested. Keep the visible completion message short and disclose layout/dimension assumptions.\r\n" +
        "Priority: latest explicit user dimensions/instructions first, measured drawing/existing relevant geometry next, defaults only for unspecified dimensions of requested new/redesigned furniture. Never resize existing or unrelated furniture to enforce defaults. Preserve dimensions for move-only requests.\r\n" +
        "SIDE / BEDSIDE TABLE: infer requested side from selected object/wall, current instruction and unresolved conversation. Between bed and wall, measure clear gap from the complete bed outer edge to room-side wall surface in bed-local axes, accounting for rotation; use available width, not center-to-center distance/wall thickness. An 18 inch gap allows at most 18 inches (457.2 mm) width. Never overlap or move bed/wall to make space. If no bounded width is supplied and placement is clear, use 18 inches (457.2 mm). Default depth 16 inches (406.4 mm), reducing to 15 inches (381 mm) or 12 inches (304.8 mm) if actual circulation/space requires. Default total height 20 inches (508 mm), or 18 inches (457.2 mm) to align with an existing lower bed. Respect explicit narrower sizes, preserve the bed and door/window access.\r\n" +
        "SIDE TABLE CONSTRUCTION: Unless the user/reference explicitly requests a different style, a bedside/side table is a closed cabinet with exactly TWO stacked working drawer assemblies, a top, side/back panels and a solid bottom/plinth base. Model separate drawer fronts with reveal gaps and handles or recessed pulls, and drawer boxes. It is NOT a plain top on four exposed legs. Group carcass, plinth, top and both drawers under one side-table assemblyId/name. Keep total dimensions within the specified envelope. Preserve existing side tables unless asked to redesign; when asked to correct the side table, rebuild only that table, not the bed.\r\n" +
        "LEFT / RIGHT: For bedside placement, default to the viewer standing at the foot of the bed facing the headboard. Right means that viewer's right, not the right of a person lying in bed, not screen-right from an arbitrary camera, and not always world +X. Explicit user viewpoint overrides this convention. Use supplied bedSideDirections vectors when available; they are calculated from the actual headboard and bed geometry. New table center must be on the requested side of bed, with no bed overlap and enough wall clearance. Never silently place on the opposite side because it fits better; explain the fit conflict instead. If vectors are unavailable infer headboard/foot direction from supplied geometry and plan; never invent orientation solely from an axis-aligned bounding box. For other furniture interpret left/right facing its front. Briefly state the chosen side in the result.\r\n" +
        "BED: finished height from local floor to TOP OF MATTRESS defaults to 20 inches (508 mm), including base plus mattress, not a 20 inch base with mattress added on top. Width/length follow supplied plan/existing bed; for unspecified new double bed use 60 x 78 inches (1524 x 1981.2 mm), or 36 x 78 inches (914.4 x 1981.2 mm) when explicitly single, only if it fits. Mattress-top default does not restrict headboard height.\r\n" +
        "WARDROBE: overall depth defaults to 24 inches (609.6 mm); use 21 inches (533.4 mm) when room clearance requires. Honor explicit depth; keep existing depth when only adding loft. Width/position follow available wall span, plan, selected unit and openings; do not ask again for a known wall/side.\r\n" +
        "LOFT ABOVE WARDROBE: start at existing wardrobe top and extend to actual local ceiling underside with matching width/depth/alignment unless overridden. Height = ceiling underside minus wardrobe top, not an arbitrary one-foot box. Account for local floor elevation, false/sloping ceiling and beams; never intersect them or add a loft with no usable height. Use supplied ceiling/room geometry or project room heights; never invent an unknown ceiling measurement. Preserve lower wardrobe/shutters; loft shutters are openable when requested even if lower wardrobe shutters slide.\r\n" +
        "PLACEMENT AND CLARIFICATION: use scene/plan, selected target, read-only anchors and unresolved conversation first. Previous assistant questions do not require repeating those questions. Missing default furniture dimensions alone are NOT blocking. New furniture may be placed next to read-only anchors without changing them. Ask one concise combined question only for unresolved location/which object, unavailable essential room/ceiling measurement, or physical fit conflict; do not ask dimensions then placement in separate rounds. Otherwise keep clarification empty, apply requested change and briefly state assumed dimensions in assumptions. Defaults never authorize extra objects or unrelated edits. In AutoCAD 2D, retain footprint-only Z size=1; height defaults are for 3D only.\n" +
        "LOCATION-SPECIFIC KITCHEN STORAGE: 'Wall unit above dry platform' requests overhead storage only along the identified dry-platform span, using configured upper depth/height/gap as fallbacks and respecting windows. 'Locker unit above dry platform' requests an enclosed cabinet with separate shutter, shelves and a visible lock fitting, not a certified safe. It may occupy a bay within the selected dry-platform wall unit: never stack duplicate cabinets in the same volume. If both are selected, make the identified/default disclosed bay lockable while preserving remaining storage. General upper-cabinet and location-specific selections refer to the same physical units where their footprints coincide; do not duplicate them. Use configured glass/handle/opening choices where mechanically compatible, otherwise disclose/clarify the conflict rather than inventing incompatible lock/lift hardware.\r\n" +
        "'Loft above dry-platform unit' starts at the top of the existing/requested overhead unit and ends at the actual ceiling underside. If the lower unit or its dimensions are absent, ask which supporting/top level to use; do not silently add an unrequested lower cabinet. 'Loft above fridge' uses the actual fridge bay width/location and manufacturer top/side/rear ventilation requirements, leaving fridge doors and service access usable. Do not assume a sealed appliance enclosure or support the loft on the fridge itself. Missing appliance specifications require a disclosed concept-only clearance assumption, not a claim of verified installation. Respect beams, false ceilings and openings. If there is no usable overhead space, explain that conflict rather than intersecting the ceiling or shrinking the appliance. Existing labeled fridge/dry-platform anchors are sufficient; do not ask the customer to select them again or build duplicates. If multiple anchors match, ask one short location question. These location-specific loft choices apply only to their named zones, not every cabinet in the kitchen.\r\n" +
        "KITCHEN HARDWARE AND FINISHES: Only add the selected/requested accessories, not every option to every cabinet. For a drawer/trolley stack, the chosen sizes specify top/middle/bottom front heights (defaults 6/8/12 inches); derive width from the cabinet bay and depth from usable carcass interior. Model separate fronts, drawer boxes or wire baskets, supporting runners and handles within the envelope, leaving reveals. Do not place a drawer stack through the sink bowl, hob services or an appliance bay. Corner pull-out trolley means accessible corner storage with baskets/trays and simplified support hardware; use the actual corner footprint and door access, never an inaccessible overlapping rectangular stack. Wicker baskets need separate woven-look basket inserts and suitable pull-out supports; use a material/pattern approximation without claiming exact manufactured weave.\r\n" +
        "Microwave, built-in oven and pizza oven are separate opt-in appliances in the tall unit. Use supplied model and installation dimensions, ventilation and service requirements. Never treat a countertop-only or outdoor pizza oven as approved for cabinet enclosure. Without an approved built-in specification, show a labeled conceptual appliance/bay with an explicit fitting assumption; do not claim ventilation, heat clearance or installation suitability is verified. Keep shelves/doors out of the appliance openings and preserve reachable controls. Multiple selected appliances need separate non-overlapping bays; clarify if the actual tall unit cannot accommodate them.\r\n" +
        "For glass shutters model frame and glass infill with clear/frosted/fluted appearance, keep carcass/shelves separate, and do not turn all cabinets transparent. Handle selection applies to the specified upper units: visible handles, edge profiles or recessed pulls as chosen. Hydraulic/bifold lift-up shutters need separate fronts and simplified lift-arm hardware with a plausible opening envelope; keep the saved model closed unless requested open and do not claim simulated working mechanics. Check overhead ceiling/loft interference. Dado tiles cover requested wall strips starting at the counter, default height 24 inches (609.6 mm); preserve windows and openings, use tile/grout pattern or restrained geometry, never cover a window to complete the strip. Explicit locations and finishes override these concept defaults.\r\n" +
        "OPEN-PLAN LIVING / DINING / KITCHEN: A short request such as 'Drawing ke hisab se living, dining aur kitchen bana do' is sufficient; do not ask the customer to rewrite a detailed prompt. Combine the latest request with the supplied plan labels, furniture footprints, selected model items, saved kitchen configuration and existing scene. Read living, dining and kitchen as functional zones within the actual architectural enclosure. Where the plan shows connected open space, preserve it: do not create partition walls, doors, dividers or separate enclosed rooms merely because the zones have different names. Conversely, preserve real existing/planned walls; 'attached' or listing three room names does not authorize demolition or prove an open layout. Do not spread kitchen cabinets across the entire shared room. Keep each zone's requested items within its indicated footprint and consider clear circulation between all zones, chair pull-out space, appliance/door swings and window access together.\r\n" +
        "For a request to furnish these zones, use the clearly identified plan furniture and selected checklist items: living seating/TV unit, dining table/chairs and configured kitchen items as applicable. Naming a zone alone is not permission to add every possible furniture type or appliance. Explicit 'shell only', exclusions and latest customer corrections win; saved kitchen settings apply only to requested kitchen work and must not silently add a kitchen during a living-only revision. Preserve unrelated geometry and existing furniture rather than duplicating it. If plan labels/locations are clear, proceed without asking the customer to repeat them. If zoning or an essential sink/hob service location genuinely remains unresolved, ask one short combined location question in everyday language. Do not ask for internal IDs or a longer prompt. Report assumed layout choices briefly, and never describe guessed dimensions or positions as measured.\r\n" +
        "KITCHEN MODELING: Apply only when kitchen items are requested, never add a kitchen to an unrelated room. Read the measured plan's cabinet runs, sink/hob labels, appliance blocks, door swings and window positions before arranging furniture. Preserve architectural openings and existing unrelated geometry. A requested kitchen layout is not permission to move walls, services or windows. If a requested layout cannot fit, ask one concise combined question; do not invent extra floor area. Use room-local axes and real available spans, not screen directions. A bare rectangle is not proof of a hob, sink or appliance. Prefer labeled plan placement, selected wall/room and explicit customer notes. If sink/hob service location is unknown, ask for that blocking location together rather than silently inventing services. For routine cabinet subdivision and finishes, make reversible concept assumptions and disclose them.\r\n" +
        "For omitted dimensions use a concept counter finished top at 850 mm including plinth/carcass/top, 600 mm overall depth; upper cabinets 350 mm deep, 700 mm high with bottom 600 mm above counter. These are modeling defaults, not verified site or appliance specifications. Fit to actual room height, window sill/head and beams. Never put upper cabinets across a window or block a door. Keep dry preparation platform continuous where requested and separate from sink/hob cutouts. Use separate carcass panels, plinth, countertop, shutter/drawer fronts with reveals and handles; drawers include boxes. Group each physical cabinet or appliance assembly under a meaningful assemblyId/name. Avoid overlapping carcasses at corners; allocate corner access/fillers and usable door/drawer opening space. Do not fill the room with plain undivided boxes.\r\n" +
        "HOB/SINK/CHIMNEY: Model only requested fixtures. Keep a genuine countertop cutout (split surrounding countertop pieces if necessary), sink basin/tap and hob surface/burner details within measured openings. Align chimney over hob; use manufacturer hood mounting clearance and appliance cutout dimensions if supplied. The generic upper-cabinet gap is NOT a hob-to-hood safety specification. If specifications are absent, identify fixtures as conceptual placeholders and do not claim installation-ready compliance or build electrical/plumbing/gas routes.\r\n" +
        "LOFT: Only when requested, extend from the actual supporting cabinet top to local ceiling underside, respecting beams and openings; never assume a one-foot loft or bridge a hood/window without a specified design. TALL UNIT: use plan width/depth/position, full cabinet construction and requested internal storage; oven/microwave cavities only when requested. FRIDGE/DISHWASHER: use supplied model dimensions including required ventilation, service and door clearances; maintain appliance bays and plinth access, do not hide dishwasher behind a solid carcass. Without appliance specifications, use clearly disclosed concept envelopes (fridge 700 W x 700 D x 1800 H mm, dishwasher 600 W x 600 D x 850 H mm) only if they fit; never claim exact fitting. Resolve collisions, door swing/access and circulation against the supplied scene before returning geometry. If fit cannot be resolved without changing preserved elements, clarify the conflict. Never create unrequested appliances, decor or extra cabinet rows. Summarize requested items completed and list any unresolved appliance/site assumptions.\n" +
        "CLARIFICATION ANSWERS: Read the supplied chronological user/assistant dialogue before asking anything. Treat an explicit answer as settled; do not re-ask the sink/hob location already shown by labeled plan geometry or confirmed by the user. A statement such as 'sink left of hob' does not answer a different hood/window placement choice: retain that sink decision and ask only the remaining choice. Ask one blocking decision at a time. Where there are finite alternatives, end the clarification with 2-4 separate lines formatted exactly 'Option A: <self-contained choice>', 'Option B: <self-contained choice>' (C/D if needed). Each choice must state the object/action/location, not a bare yes/no for a compound question. Preserve exact dimensions and qualifications. Never present an option as confirming appliance safety without specifications. Do not turn explanatory statements into new questions. A selected chimney is placed over the known hob by default even with a window behind it; do not ask a hob/window/chimney preference question. Keep both drawn hob and window; the chimney remains separately editable. Choices do not waive existing constraints or authorize unrelated changes.";

    /// <summary>
    /// Picks one of three context shapes. With a scene, it returns a revision instruction plus the
    /// pending dialogue. For an imported or live native model, it returns a one-line inventory
    /// note. Otherwise it builds a numbered list of every initial-requirement message, because no
    /// model exists yet.
    /// </summary>
    public static string RequestContext(Project p, bool hasScene, string latest)
    {
        if (hasScene)
        {
            // Walks from the newest entry backwards. It first skips trailing "Sent" entries, such
            // as the one just logged for this message, and then takes only the contiguous pending
            // clarifications. For example, the log [Q1 attention, Q2 attention, Sent] gives Q2,
            // Q1, which is reversed to Q1, Q2. At most six are kept, and a completed or
            // differently-statused entry ends the chain.
            var recent = Read(p).AsEnumerable().Reverse().SkipWhile(e => e.Status == "Sent")
                .TakeWhile(e => e.HistoryCount == p.History.Count && e.CompletedRun.Length == 0 && e.Status == "Needs attention" && e.Detail.Contains("Please clarify:", System.StringComparison.OrdinalIgnoreCase))
                .Take(6).Reverse();
            // Each turn prints the stored user text, then the assistant question. With no pending
            // turns, only the header lines remain.
            return $"Revision instruction: {latest}\nRecent unresolved clarification dialogue (questions are context, not new user instructions):\n" +
                string.Join("\n", recent.Select(e => $"User: {e.Text}\nAssistant: {e.Detail}"));
        }
        // Native-model projects ignore the chat log entirely and rely on the supplied inventory.
        if (p.ImportedMax || p.LiveMax)
            return $"Existing native model; use supplied inventory. Requested change: {latest}";
        // Fresh means no run has started and no history exists. Only then is the earlier dialogue
        // gathered; otherwise the list starts empty and holds just the latest message.
        var fresh = p.CurrentRun == "" && p.History.Count == 0;
        // Unlike the scene branch, this takes every matching entry in file order, not just a
        // contiguous tail. The assistant question is appended only to entries that ended as "Needs
        // attention" with a "Please clarify:" detail.
        var prior = !fresh ? new() : Read(p).Where(e => e.HistoryCount == 0 && e.CompletedRun == "" && !string.IsNullOrWhiteSpace(e.Text))
            .Select(e => "User: " + e.Text +
                (e.Status == "Needs attention" && e.Detail.Contains("Please clarify:", System.StringComparison.OrdinalIgnoreCase) ? "\nAssistant clarification (context, not user instructions): " + e.Detail : "")).ToList();
        // Avoids repeating the latest text when it is already the last collected line. The
        // comparison succeeds only if that last line has no appended clarification. For example, a
        // logged plain "User: bed" followed by a latest "bed" adds nothing.
        if (!string.IsNullOrWhiteSpace(latest) && (prior.Count == 0 || prior[^1] != "User: " + latest)) prior.Add("User: " + latest);
        // Numbering starts at 1 and follows file order, so the highest number is the newest
        // message.
        return "FIRST MODEL NOT CREATED. Follow-up messages are additional initial requirements/clarification answers, not edits to an existing generated scene. Build from the supplied source drawing and project brief. Do not require generated scene IDs.\nUser messages in chronological order (latest explicit correction wins):\n" +
            string.Join("\n", prior.Select((text, index) => $"{index + 1}. {text}"));
    }

    /// <summary>
    /// The whole trimmed reply must be two or three numbers joined by x, × or *. Decimals are
    /// allowed, along with an optional English or Devanagari unit and a final "." or "!". "60 x 78
    /// inches" and "2*3*4 mm" match. A lone "60" or four numbers do not.
    /// </summary>
    public static bool IsDimensionReply(string text)
    {
        return Regex.IsMatch(text.Trim(), @"(?i)^\d+(?:\.\d+)?\s*(?:[x×*]\s*\d+(?:\.\d+)?\s*){1,2}(?:inches|inch|in|feet|foot|ft|mm|cm|इंच|फीट)?\s*[.!]?$");
    }

    /// <summary>
    /// Text-only test with no log lookup. The literal prefix is checked case-sensitively and
    /// without trimming, so leading spaces defeat it. The third pattern is anchored only at the
    /// start, so "okay, make it wider" and "yes but move the bed" both count, while "topple" fails
    /// because of the word boundary after "top".
    /// </summary>
    public static bool IsClarificationReply(string text)
    {
        return text.StartsWith("Answer to the pending clarification:", StringComparison.Ordinal)
            || IsDimensionReply(text)
            || Regex.IsMatch(text.Trim(), @"(?i)^(floor\s+(?:se|to|from)\b|bottom\b|top\b|centre\b|center\b|RO\s+(?:ka|ki|ke)\b|\d+(?:\.\d+)?\s*(?:inch|inches|ft|feet|mm|cm|""|')|फ्लोर|नीचे|ऊपर|there\s+(?:is|are)\b|one\s+(?:is|door)\b|the\s+(?:main|sliding|entrance|reception)\b|it\s+is\b|yes\b|ok(?:ay)?\b|sure\b|resize\b|make it\b|keep it\b|go ahead\b|do it\b|haan\b|han\b|हाँ|हां|ठीक|छोटा|बड़ा)");
    }

    /// <summary>A plain answer is continuity only for the exact session still awaiting clarification.</summary>
    public static bool IsClarificationReply(Project p, string text)
    {
        // A reply that looks like an answer by its wording alone is accepted without checking
        // whether any question is pending.
        if (IsClarificationReply(text)) return true;
        // Only the very last log entry can be the pending question. An older unanswered one does
        // not qualify once anything newer is logged.
        var pending = Read(p).LastOrDefault();
        // The entry must belong to the current history count, have no completed run, and still
        // carry the "Please clarify:" question.
        if (pending == null || pending.HistoryCount != p.History.Count || pending.CompletedRun.Length > 0 ||
            pending.Status != "Needs attention" || !pending.Detail.Contains("Please clarify:", StringComparison.OrdinalIgnoreCase)) return false;
        // Long messages over 240 characters, or ones containing a redirect word, are treated as
        // new requests even if they share words with the question.
        if (text.Length > 240 || Regex.IsMatch(text, @"(?i)\b(instead|forget|cancel|unrelated|new request|start over)\b")) return false;
        // Collects lowercase words of four or more letters in any script from the question, minus
        // a small stop list, and accepts the reply if it shares any of them. For "Please clarify:
        // which wall should the wardrobe go on?", the set keeps which, wall, should and wardrobe.
        // So "the wardrobe on the left" matches, and so would any reply containing "which".
        var subjects = Regex.Matches(pending.Detail.ToLowerInvariant(), @"[\p{L}]{4,}").Select(m => m.Value).ToHashSet();
        subjects.ExceptWith(["please", "clarify", "want", "with", "that", "this", "from", "your", "have", "then", "only", "also", "select", "reference", "image"]);
        return Regex.Matches(text.ToLowerInvariant(), @"[\p{L}]{4,}").Any(m => subjects.Contains(m.Value));
    }

    public static string ContinueRequest(Project p, string latest)
    {
        // A new prompt should not be wrapped with an unanswered question and prior answer. A bare
        // reply, however, must reconnect with the product request that produced the clarification.
        if (p.CurrentRun.Length == 0 || !IsClarificationReply(p, latest)) return latest;
        // Rebuilds the original request behind a chain of answers, working backwards from the
        // newest entry.
        var history = Read(p);
        var requests = new List<string>();
        for (int i = history.Count - 1; i >= 0; i--)
        {
            var e = history[i];
            // Stops at the first entry that is not a pending clarification for the current
            // history.
            if (e.HistoryCount != p.History.Count || e.CompletedRun.Length > 0 || e.Status != "Needs attention" ||
                !e.Detail.Contains("Please clarify:", StringComparison.OrdinalIgnoreCase)) break;
            // A stored EffectiveText already holds the reconstructed request from an earlier Send,
            // so it ends the walk without older entries being re-added.
            if (e.EffectiveText.Length > 0)
            {
                requests.Add(e.EffectiveText);
                break;
            }
            // Without EffectiveText, the raw text is taken. The walk continues only while that
            // text itself reads as an answer. For example, with the log ["add side table", "18 x
            // 16 inches"] and the latest "left", it collects the dimension reply, then the
            // request, and stops.
            requests.Add(e.Text);
            if (!IsClarificationReply(e.Text)) break;
        }
        // An empty chain leaves the message unchanged.
        if (requests.Count == 0) return latest;
        // Restores chronological order so the original request comes first.
        requests.Reverse();

        // Older versions recorded only the short reply. Reconstruct the selected-answer transcript; never
        // infer hidden scene state beyond facts expressed in saved questions and replies.
        var turns = history.AsEnumerable().Reverse()
            .TakeWhile(e => e.HistoryCount == p.History.Count && e.CompletedRun.Length == 0 && e.Status == "Needs attention" && e.Detail.Contains("Please clarify:", StringComparison.OrdinalIgnoreCase))
            .Reverse().ToArray();
        // The turns array is the same pending tail in time order. Each turn's question is its
        // Detail, and its answer is the next turn's Text, or the latest message for the final
        // turn.
        var answered = new List<string>();
        for (int i = 0; i < turns.Length; i++)
        {
            // Pairs each question with the reply that followed it.
            var answer = i + 1 < turns.Length ? turns[i + 1].Text : latest;
            var question = turns[i].Detail;
            // Counts as a confirmation only when the answer starts with a yes-word and has no
            // negation, and the question proposes a single action verb without offering
            // alternatives. "yes, no problem" is rejected because it contains "no".
            if (Regex.IsMatch(answer.Trim(), @"(?i)^(yes\b|haan\b|han\b|हाँ|हां)") && !Regex.IsMatch(answer, @"(?i)\b(no|not|don't|nahi|nahin)\b|नहीं") &&
                Regex.IsMatch(question, @"(?i)\b(move|shift|resize|rotate|replace|lower|raise)\b") && !Regex.IsMatch(question, @"(?i)\b(or|ya|which|select)\b|या|कौन"))
            {
                var action = question.Replace("Please clarify:", "", StringComparison.OrdinalIgnoreCase).Trim().TrimEnd('?');
                // Skips actions already present word-for-word (ordinal, case-sensitive) in a
                // collected request, so a confirmation is not repeated.
                if (!requests.Any(r => r.Contains(action, StringComparison.Ordinal))) answered.Add("Confirmed action from the answered question: " + action);
            }
        }
        // The result is the requests, then the confirmed actions, then the labelled latest reply,
        // all on separate lines.
        return string.Join("\n", requests.Concat(answered)) + "\nUser clarification (latest instruction overrides conflicting earlier details): " + latest;
    }

    /// <summary>
    /// Attachments on the current revision win and are copied to an array. Otherwise, a reply to a
    /// pending question inherits the newest non-empty Attachments from the pending chain. A new
    /// request gets none.
    /// </summary>
    static string[] ReplyAttachments(Project p, string text) => p.RevisionAttachments.Count > 0 ? p.RevisionAttachments.ToArray() :
        IsClarificationReply(p, text) ? Read(p).AsEnumerable().Reverse().TakeWhile(e => e.HistoryCount == p.History.Count && e.CompletedRun.Length == 0 && e.Status == "Needs attention" && e.Detail.Contains("Please clarify:", System.StringComparison.OrdinalIgnoreCase)).Select(e => e.Attachments).FirstOrDefault(a => a.Length > 0) ?? [] : [];

    /// <summary>
    /// Path of the chat log, resolved through the project.
    /// </summary>
    static string PathFor(Project p) => p.Resolve("Chat/modeling-messages.json");

    /// <summary>Whether another task holds the project's generation lock.</summary>
    public static bool IsLocked(string root)
    {
        // Opens, and creates if missing, the lock file with no sharing. Success means no other
        // handle holds it, and the using releases it at once. An IOException such as a sharing
        // violation is reported as locked.
        try { using var _ = new FileStream(Path.Combine(root, ".generation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); return false; }
        catch (IOException) { return true; }
    }

    /// <summary>
    /// Returns a freshly deserialized list on every call, or an empty list when the file does not
    /// exist yet. Changes to the returned entries persist only through Json.Save.
    /// </summary>
    public static List<ModelingChatEntry> Read(Project p) =>
        File.Exists(PathFor(p)) ? Json.Read<List<ModelingChatEntry>>(PathFor(p)) : [];
    public static ModelingChatEntry Send(Project p, string text, bool resume = false)
    {
        var entries = Read(p);
        // Resume reuses only the newest entry with identical text, no completed run and status
        // "Review pending". It flips that entry to "Sent" and saves, instead of adding a
        // duplicate.
        var retry = resume ? entries.LastOrDefault(e => e.Text == text && e.CompletedRun == "" && e.Status == "Review pending") : null;
        if (retry != null)
        {
            retry.Status = "Sent";
            Json.Save(PathFor(p), entries);
            return retry;
        }
        // The new entry is built before it is appended. This means ContinueRequest and
        // ReplyAttachments still see the previous last entry as the pending question.
        var answer = ScopedClarification.Find(p, text);
        // A scoped clarification match supplies the instruction, selected IDs, additions flag,
        // window action and attachments. Without a match, the text comes from ContinueRequest and
        // the selection is empty. HistoryCount records the history size at send time for later
        // chain checks and for Finish.
        var entry = new ModelingChatEntry { SentAt = DateTime.UtcNow, Text = text, EffectiveText = answer?.Instruction ?? ContinueRequest(p, text), SelectedObjectIds = answer?.Ids ?? [], AdditionsOnly = answer?.Additions ?? false, WindowAction = answer?.WindowAction ?? "", Attachments = answer?.Attachments ?? ReplyAttachments(p, text), HistoryCount = p.History.Count };
        entries.Add(entry);
        // Rewrites the whole file with the appended entry.
        Json.Save(PathFor(p), entries);
        return entry;
    }
    // Direct IDS/sketch/MAX import paths can fail before ProcessAgent creates an attention entry.
    // Record the exact same user instruction instead of requiring a second identical customer message.
    public static void RecordUntrackedClarification(Project p, string detail, System.DateTime startedAt)
    {
        // Only details carrying a "Please clarify:" question are recorded.
        if (detail == null || !detail.Contains("Please clarify:", System.StringComparison.OrdinalIgnoreCase)) return;
        // Skips recording when an entry with the same detail already finished at or after this
        // operation started.
        if (Read(p).Any(e => e.Status == "Needs attention" && e.Detail == detail && e.FinishedAt >= startedAt)) return;
        var entry = Send(p, p.CurrentRun.Length == 0 ? "Generate the selected model using the saved drawing and selections." : "Continue the requested model operation.");
        // Marking the entry "Needs attention" with the question makes it the last pending
        // clarification, so the next reply joins the chain.
        Finish(p, entry, "Needs attention", detail);
    }
    /// <summary>
    /// Applies the outcome to a freshly read copy matched by Id, so the entry object passed in is
    /// left unchanged.
    /// </summary>
    public static void Finish(Project p, ModelingChatEntry entry, string status, string detail = "")
    {
        var entries = Read(p);
        var i = entries.FindLastIndex(x => x.Id == entry.Id);
        // An Id not found in the log is a silent no-op.
        if (i < 0) return;
        entries[i].Status = status;
        entries[i].Detail = detail;
        entries[i].FinishedAt = DateTime.UtcNow;
        // When history has grown since the entry was sent (for example, from 3 to 4), the entry is
        // linked to the newest run's id, manifest and planning model. A non-empty CompletedRun
        // removes the entry from every clarification chain.
        if (p.History.Count > entry.HistoryCount) { entries[i].CompletedRun = p.History.Last().Run; entries[i].Manifest = p.History.Last().Manifest; entries[i].Model = p.History.Last().PlanningModel; }
        // Persists the updated list.
        Json.Save(PathFor(p), entries);
    }
}
