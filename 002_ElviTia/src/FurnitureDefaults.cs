/*
 * Supplies fixed furniture guidance in plain text plus two helpers that decide when room geometry
 * matters and which of it to use. Rules is a constant block of instructions. NeedsRoomBounds tests
 * an instruction for kitchen requests or furniture words in English or Devanagari. RoomBounds then
 * picks walls, ceilings and beams near given anchor objects. No state is kept; each member works
 * only from its arguments.
 */
namespace ElviTia;

using System.Text.RegularExpressions;

/// <summary>Stable dimensional defaults stated to users and the model.</summary>
public static class FurnitureDefaults
{
    /// <summary>
    /// A raw string literal whose closing quotes sit in the first column, so no indentation is
    /// stripped and each line of text starts flush left. It ranks the latest explicit instructions
    /// over drawing or existing geometry, and both over defaults, which fill only unspecified sizes
    /// of new or redesigned furniture. Sizes are given in inches with millimetre equivalents at
    /// 25.4 mm per inch, so 18 inches appears as 457.2 mm and 7 feet as 2133.6 mm; editing one
    /// figure without its pair leaves them disagreeing. Sections cover short requests,
    /// completeness, side tables, left and right, beds, wardrobes, lofts and clarification.
    /// </summary>
    public const string Rules = """
FURNITURE DEFAULTS: Use these for omitted routine dimensions; do not ask width/depth/height already resolved by defaults or supplied geometry.
SHORT CUSTOMER REQUESTS: A short list such as 'Create bed, wardrobe, lamp, side table; should look ready' is a complete modeling request, not a request to write a prompt. Combine it with the supplied project units, room heights, extracted drawing, reference bindings, current scene and unresolved clarification answers. Use this same modeling response, without a separate prompt-generation request. Use readable furniture footprints and labels from the attached plan for placement, dimensions and orientation. The latest requested furniture additions supersede an earlier shell-only initial brief for those additions; they do not authorize rebuilding the shell. Preserve existing walls, doors, windows, flooring, ceiling and unrelated objects. Never duplicate an existing requested item unless another copy is explicitly requested. If no plan placement is shown, choose a conservative layout inside a uniquely identifiable destination room with usable circulation and door/window access, and disclose the assumed layout. If the destination room is ambiguous or space is insufficient, ask one combined practical question. Do not invent measured dimensions or claim an assumed position came from the drawing.
READY / COMPLETE means complete editable assemblies for explicitly requested items, with coherent materials and sensible construction, not extra unrequested furniture, books, decorations or scene lights. A bed includes its base, mattress and headboard; a wardrobe includes carcass, base, shutters/handles and basic shelves/hanging provision; a lamp includes fixture geometry, stand/base or suitable mounting and shade. For an unspecified new wardrobe style use hinged shutters and a 7-foot (2133.6 mm) main cabinet only when it fits below the actual ceiling; add a ceiling-height loft only when requested. Explicit design presets, references and customer choices override these style defaults. A book library means shelving/storage, not importing software assets. Use a restrained finish matching the existing room when no finish is requested. Keep the visible completion message short and disclose layout/dimension assumptions.
Priority: latest explicit user dimensions/instructions first, measured drawing/existing relevant geometry next, defaults only for unspecified dimensions of requested new/redesigned furniture. Never resize existing or unrelated furniture to enforce defaults. Preserve dimensions for move-only requests.
SIDE / BEDSIDE TABLE: infer requested side from selected object/wall, current instruction and unresolved conversation. Between bed and wall, measure clear gap from the complete bed outer edge to room-side wall surface in bed-local axes, accounting for rotation; use available width, not center-to-center distance/wall thickness. An 18 inch gap allows at most 18 inches (457.2 mm) width. Never overlap or move bed/wall to make space. If no bounded width is supplied and placement is clear, use 18 inches (457.2 mm). Default depth 16 inches (406.4 mm), reducing to 15 inches (381 mm) or 12 inches (304.8 mm) if actual circulation/space requires. Default total height 20 inches (508 mm), or 18 inches (457.2 mm) to align with an existing lower bed. Respect explicit narrower sizes, preserve the bed and door/window access.
SIDE TABLE CONSTRUCTION: Unless the user/reference explicitly requests a different style, a bedside/side table is a closed cabinet with exactly TWO stacked working drawer assemblies, a top, side/back panels and a solid bottom/plinth base. Model separate drawer fronts with reveal gaps and handles or recessed pulls, and drawer boxes. It is NOT a plain top on four exposed legs. Group carcass, plinth, top and both drawers under one side-table assemblyId/name. Keep total dimensions within the specified envelope. Preserve existing side tables unless asked to redesign; when asked to correct the side table, rebuild only that table, not the bed.
LEFT / RIGHT: For bedside placement, default to the viewer standing at the foot of the bed facing the headboard. Right means that viewer's right, not the right of a person lying in bed, not screen-right from an arbitrary camera, and not always world +X. Explicit user viewpoint overrides this convention. Use supplied bedSideDirections vectors when available; they are calculated from the actual headboard and bed geometry. New table center must be on the requested side of bed, with no bed overlap and enough wall clearance. Never silently place on the opposite side because it fits better; explain the fit conflict instead. If vectors are unavailable infer headboard/foot direction from supplied geometry and plan; never invent orientation solely from an axis-aligned bounding box. For other furniture interpret left/right facing its front. Briefly state the chosen side in the result.
BED: finished height from local floor to TOP OF MATTRESS defaults to 20 inches (508 mm), including base plus mattress, not a 20 inch base with mattress added on top. Width/length follow supplied plan/existing bed; for unspecified new double bed use 60 x 78 inches (1524 x 1981.2 mm), or 36 x 78 inches (914.4 x 1981.2 mm) when explicitly single, only if it fits. Mattress-top default does not restrict headboard height.
WARDROBE: overall depth defaults to 24 inches (609.6 mm); use 21 inches (533.4 mm) when room clearance requires. Honor explicit depth; keep existing depth when only adding loft. Width/position follow available wall span, plan, selected unit and openings; do not ask again for a known wall/side.
LOFT ABOVE WARDROBE: start at existing wardrobe top and extend to actual local ceiling underside with matching width/depth/alignment unless overridden. Height = ceiling underside minus wardrobe top, not an arbitrary one-foot box. Account for local floor elevation, false/sloping ceiling and beams; never intersect them or add a loft with no usable height. Use supplied ceiling/room geometry or project room heights; never invent an unknown ceiling measurement. Preserve lower wardrobe/shutters; loft shutters are openable when requested even if lower wardrobe shutters slide.
PLACEMENT AND CLARIFICATION: use scene/plan, selected target, read-only anchors and unresolved conversation first. Previous assistant questions do not require repeating those questions. Missing default furniture dimensions alone are NOT blocking. New furniture may be placed next to read-only anchors without changing them. Ask one concise combined question only for unresolved location/which object, unavailable essential room/ceiling measurement, or physical fit conflict; do not ask dimensions then placement in separate rounds. Otherwise keep clarification empty, apply requested change and briefly state assumed dimensions in assumptions. Defaults never authorize extra objects or unrelated edits. In AutoCAD 2D, retain footprint-only Z size=1; height defaults are for 3D only.
""";
    /// <summary>
    /// True for any kitchen request per KitchenConfiguration.IsRequest, or when a furniture word
    /// appears as a whole word, case-insensitively. \s* lets "sidetable" and "bookcase" match,
    /// while "bedroom" fails because no word boundary follows "bed". A bare "table" matches only
    /// within "side table" or "study table". The Devanagari alternatives sit outside the \b group,
    /// so they match anywhere in the text.
    /// </summary>
    public static bool NeedsRoomBounds(string instruction)
        => KitchenConfiguration.IsRequest(instruction) || Regex.IsMatch(instruction,
            "(?i)\\b(beds?|bedside|side\\s*tables?|wardrobes?|loft|lamps?|seating|sofas?|chairs?|book\\s*(?:library|shelf|shelves|case)|study\\s*table|console|lcd|tv|furniture)\\b|बेड|साइड टेबल|वार्डरोब|अलमारी|लॉफ्ट|लोफ्ट|सोफा|कुर्सी|फर्नीचर");
    /// <summary>
    /// Lazy filter over scene.Objects: an object qualifies if WallFaceSections.BoundaryWall accepts
    /// it, its Category is "ceiling", or its Label names a ceiling or beam as a whole word. It must
    /// also be near at least one anchor by WallRequest.Near, so an empty anchor list yields
    /// nothing. The query reruns on each enumeration and reflects the scene as it is at that time.
    /// </summary>
    public static IEnumerable<SceneObject> RoomBounds(Scene scene, IReadOnlyList<SceneObject> anchors)
        => scene.Objects.Where(o => (WallFaceSections.BoundaryWall(o) || o.Category == "ceiling"
            || Regex.IsMatch(o.Label, "(?i)\\b(ceiling|beam)\\b|सीलिंग"))
            && anchors.Any(a => WallRequest.Near(o, a)));
}
