/*
 * Holds the saved kitchen choices (the enable flag, layout, selected items, dimensions and cabinet
 * finishes) and turns them into a block of instruction text. Validate checks each choice against
 * the static option lists, then checks the dimensions against each other and against the room's
 * ceiling and window lintel after converting the room to millimetres. Prompt calls Validate first,
 * so invalid settings raise InvalidDataException instead of producing text. It then appends one
 * group of sentences for each selected item. Several computed properties reconcile older saved
 * values, where one handle string held both design and colour, with the newer separate design and
 * colour fields.
 */
using System.Text.Json.Serialization;
namespace ElviTia;
/// <summary>
/// Mutable settings object serialized with System.Text.Json. Properties marked JsonIgnore are
/// recomputed on every read and are not written out.
/// </summary>
public sealed class KitchenConfiguration
{
    /// <summary>
    /// When false, both Validate and Prompt return at once, so no other setting is checked or
    /// emitted.
    /// </summary>
    public bool Enabled { get; set; }
    public string Layout { get; set; } = "From drawing";
    /// <summary>
    /// Once enabled, the array must be nonempty and every entry must appear in Options. The default
    /// list includes "Countertop / dry platform", which on its own adds the dry-platform sentence
    /// in Prompt.
    /// </summary>
    public string[] Items { get; set; } = ["Base cabinets","Upper cabinets","Countertop / dry platform","Sink","Hob","Chimney"];
    /// <summary>
    /// Prompt labels these lengths as millimetres. The defaults are whole inches, for example 838.2
    /// = 33 × 25.4.
    /// </summary>
    public double ServiceHeight { get; set; } = 838.2;
    public double BreakfastHeight { get; set; } = 1066.8;
    public double CounterHeight { get; set; } = 838.2;
    public double CounterDepth { get; set; } = 609.6;
    /// <summary>
    /// When base cabinets are selected, Validate allows values from zero up to, but not including,
    /// CounterDepth.
    /// </summary>
    public double BaseSetback { get; set; } = 50.8;
    /// <summary>
    /// With the defaults this is 609.6 − 50.8 = 558.8, the depth Prompt quotes for settings alone.
    /// </summary>
    [JsonIgnore] public double BaseDepth => CounterDepth - BaseSetback;
    public double UpperDepth { get; set; } = 330.2;
    public double UpperHeight { get; set; } = 685.8;
    /// <summary>
    /// Measured from the counter top to the underside of the uppers. WindowUpperBottom also uses it
    /// as the lowest allowed bottom for uppers above a window.
    /// </summary>
    public double UpperGap { get; set; } = 609.6;
    /// <summary>
    /// The drawer defaults equal 6, 8 and 12 inches and sum to 660.4, which is under the 838.2 −
    /// 120 = 718.2 limit in Validate, so the defaults pass.
    /// </summary>
    public double TopDrawerHeight { get; set; } = 152.4;
    public double MiddleDrawerHeight { get; set; } = 203.2;
    public double BottomDrawerHeight { get; set; } = 304.8;
    /// <summary>
    /// Measured above the counter top, so the ceiling check adds CounterHeight to it.
    /// </summary>
    public double DadoHeight { get; set; } = 609.6;
    public string UpperShutter { get; set; } = "From drawing / solid";
    public string BaseHandle { get; set; } = "From drawing";
    /// <summary>
    /// Null means no separate colour was chosen. EffectiveBaseHandleColour then reads a colour from
    /// the legacy combined handle value.
    /// </summary>
    public string BaseHandleColour { get; set; }
    public string UpperHandleColour { get; set; }
    public string UpperHandle { get; set; } = "Standard handles";
    /// <summary>
    /// Combined values such as "Profile handle · black" are in Handles but not in UpperHandles, so
    /// they read back here as "Standard handles". Their colour reaches only base cabinets, through
    /// LegacyBaseHandle.
    /// </summary>
    [JsonIgnore] public string EffectiveUpperHandle => UpperHandles.Contains(UpperHandle) ? UpperHandle : "Standard handles";
    public string UpperOpening { get; set; } = "Hinged";
    /// <summary>
    /// Inserted verbatim into the Prompt text, ahead of the item-specific sentences.
    /// </summary>
    public string PlacementNotes { get; set; } = "";
    // Concept reference images identify appearance/shape only; this independent
    // choice controls the metal handle colour applied to the corresponding
    // base-cabinet or upper-cabinet assemblies.
    public static readonly string[] HandleColours = ["From drawing","Rose gold","Black","Silver","Gold"];
    public static readonly string[] Shutters = ["From drawing / solid","Clear glass","Frosted glass","Fluted glass"];
    /// <summary>
    /// Holds both the combined design-plus-colour values and the three plain upper designs.
    /// Validate uses it to accept UpperHandle and legacy BaseHandle values.
    /// </summary>
    public static readonly string[] Handles = ["Profile handle · silver","Profile handle · black","Edge handle · gold","Edge handle · black","Standard handles","Profile / edge handles","Handleless / recessed pull"];
    public static readonly string[] UpperHandles = ["Standard handles","Profile / edge handles","Handleless / recessed pull"];
    // Legacy saved scenes used the combined raw value in BaseHandle. The reader
    // accepts that input; the user-visible dropdown now separates design and colour.
    [JsonIgnore] public string EffectiveBaseHandle => HandleDesign(LegacyBaseHandle);
    /// <summary>
    /// An explicit BaseHandleColour always wins. Only when it is null does the colour come from the
    /// suffix of the legacy value, which gives "Gold" in the example above and "From drawing" for a
    /// plain design name.
    /// </summary>
    [JsonIgnore] public string EffectiveBaseHandleColour =>
        BaseHandleColour
        ?? LegacyColour(LegacyBaseHandle);
    [JsonIgnore] public string EffectiveUpperHandleColour =>
        UpperHandleColour ?? "From drawing";
    /// <summary>
    /// Renames the four combined values to colourless design names by exact match. Any other string
    /// is returned as given.
    /// </summary>
    public static string HandleDesign(string value) =>
        value == "Profile handle · silver" ? "Profile handle · design 1"
        : value == "Profile handle · black" ? "Profile handle · design 2"
        : value == "Edge handle · gold" ? "Edge handle · design 1"
        : value == "Edge handle · black" ? "Edge handle · design 2"
        : value;
    /// <summary>
    /// Only the suffix is tested. Any value that does not end in one of the three colour suffixes,
    /// including every plain design name, yields "From drawing".
    /// </summary>
    static string LegacyColour(string value) => value.EndsWith("· silver") ? "Silver" : value.EndsWith("· black") ? "Black" : value.EndsWith("· gold") ? "Gold" : "From drawing";
    /// <summary>
    /// The spread appends the three UpperHandles entries, giving eight base options.
    /// </summary>
    public static readonly string[] BaseHandles = ["From drawing","Profile handle · design 1","Profile handle · design 2","Edge handle · design 1","Edge handle · design 2",.. UpperHandles];
    // Legacy scenes had no separate base-handle control and stored a dual colour
    // in UpperHandle. Read that value only for a base assembly that explicitly
    // selected a drawing-matching handle.
    [JsonIgnore] string LegacyBaseHandle =>
        BaseHandle == "From drawing" && !UpperHandles.Contains(UpperHandle) && Handles.Contains(UpperHandle)
            ? UpperHandle : BaseHandle;
    public static readonly string[] Openings = ["Hinged","Hydraulic lift-up","Bi-fold lift-up"];
    public static readonly string[] Layouts = ["From drawing","Straight","L-shaped","U-shaped","Parallel","Island"];
    /// <summary>
    /// Items entries are compared by exact string throughout Validate and Prompt. Renaming an
    /// option here needs matching changes in their Contains calls, in the "in tall unit" suffix
    /// test and in the "dry platform" substring test.
    /// </summary>
    public static readonly string[] Options = ["Base cabinets","Upper cabinets","Upper cabinets above window","Loft above window","Countertop / dry platform","Sink","Hob","Chimney","Loft to ceiling","Tall unit","Fridge","Dishwasher","Drawer / trolley stack","Corner pull-out trolley","Wicker baskets","Dado tiles","Microwave in tall unit","Built-in oven in tall unit","Pizza oven in tall unit","Wall unit above dry platform","Locker unit above dry platform","Loft above dry-platform unit","Loft above fridge","Breakfast counter","Service counter"];
    /// <summary>
    /// Case-insensitive. The English keywords sit inside the \b group, so they match only as whole
    /// words: "Add glass shutters" matches, but "kitchenette" does not. The non-Latin alternatives
    /// at the end are outside that group and match anywhere in the text.
    /// </summary>
    public static bool IsRequest(string text) =>
        System.Text.RegularExpressions.Regex.IsMatch(text,
            @"(?i)\b(kitchen|locker|dry-platform|trolleys?|wicker|dado|microwave|oven|hydraulics?|glass shutters?|hob|sink|chimney|dishwasher|fridge|refrigerator|countertop|upper cabinets?|base cabinets?|tall unit|dry platform)\b|किचन|रसोई|सिंक|चिमनी|फ्रिज");
    /// <summary>
    /// Returns the bottom elevation for uppers above a window, the higher of lintel and counter top
    /// plus gap. Example: lintel 2100 gives max(2100, 838.2 + 609.6 = 1447.8) = 2100, and lintel
    /// 1200 gives 1447.8.
    /// </summary>
    public double? WindowUpperBottom(RoomSetup room)
    {
        // Window geometry/level is authored in project units while service height
        // settings remain millimetres; compare them in one room conversion.
        var r = ProjectUnits.Convert(room, "Millimeters");
        // The kitchen-specific lintel takes priority over the room's general lintel. With neither
        // present, no window bottom can be derived.
        double? level = r.KitchenLintelLevel ?? r.LintelLevel;
        if (level is null) return null;
        return Math.Max(level.Value, CounterHeight + UpperGap);
    }
    /// <summary>
    /// Throws InvalidDataException with a user-facing message at the first failing rule, and
    /// returns normally when all rules pass. It changes no state, so it can be called repeatedly.
    /// </summary>
    public void Validate(RoomSetup room)
    {
        if (!Enabled) return;
        // Any over an empty array is false, so the separate Length check is what rejects an empty
        // selection.
        if (!Layouts.Contains(Layout) || Items.Any(i=>!Options.Contains(i)) || Items.Length==0) throw new System.IO.InvalidDataException("Choose a kitchen layout and at least one kitchen item.");
        // Accepts either a current design name from BaseHandles or a legacy combined value from
        // Handles.
        if (!BaseHandles.Contains(BaseHandle) && !Handles.Contains(BaseHandle)) throw new System.IO.InvalidDataException("Choose a valid base cabinet handle.");
        // Colours are checked through the Effective properties, so a null colour field passes when
        // its fallback is a listed colour.
        if (!HandleColours.Contains(EffectiveBaseHandleColour) || !HandleColours.Contains(EffectiveUpperHandleColour)) throw new System.IO.InvalidDataException("Choose a valid handle colour.");
        // UpperHandle is checked against Handles rather than UpperHandles, so legacy combined
        // values still load. EffectiveUpperHandle maps them to "Standard handles" when used.
        if (!Shutters.Contains(UpperShutter) || !Handles.Contains(UpperHandle) || !Openings.Contains(UpperOpening)) throw new System.IO.InvalidDataException("Choose valid upper shutter, handle and opening options.");
        // Exactly three options end with "in tall unit" (microwave, built-in oven and pizza oven),
        // and each requires "Tall unit".
        if (Items.Any(i=>i.EndsWith("in tall unit",StringComparison.Ordinal)) && !Items.Contains("Tall unit")) throw new System.IO.InvalidDataException("Select Tall unit for its microwave / oven options.");
        if (Items.Contains("Drawer / trolley stack"))
        {
            if (!Items.Contains("Base cabinets"))
                throw new System.IO.InvalidDataException("Select Base cabinets for a drawer / trolley stack.");
            // double.IsFinite is needed because NaN makes v<=0 false and would otherwise slip
            // through.
            if (new[]{TopDrawerHeight,MiddleDrawerHeight,BottomDrawerHeight}.Any(v=>!double.IsFinite(v)||v<=0))
                throw new System.IO.InvalidDataException("Drawer heights must be positive numbers.");
            // A NaN CounterHeight makes this comparison false and passes here. The dimension loop
            // below rejects it afterwards.
            if (TopDrawerHeight+MiddleDrawerHeight+BottomDrawerHeight > CounterHeight-120)
                throw new System.IO.InvalidDataException("Drawer stack does not fit below the counter with the 120 mm concept allowance for plinth and top. Reduce drawer heights or adjust counter height.");
        }
        // Requiring a setback smaller than CounterDepth keeps BaseDepth above zero.
        if (Items.Contains("Base cabinets") && (!double.IsFinite(BaseSetback) || BaseSetback<0 || BaseSetback>=CounterDepth))
            throw new System.IO.InvalidDataException("Base cabinet setback must be zero or positive and smaller than counter depth.");
        if (Items.Contains("Service counter") && (!double.IsFinite(ServiceHeight) || ServiceHeight<=0 || ServiceHeight>2000))
            throw new System.IO.InvalidDataException("Service counter finished top height must be positive and at most 2000 mm.");
        if (Items.Contains("Breakfast counter") && (!double.IsFinite(BreakfastHeight) || BreakfastHeight<=0 || BreakfastHeight>2000))
            throw new System.IO.InvalidDataException("Breakfast finished top height must be positive and at most 2000 mm.");
        if (Items.Contains("Dado tiles") && (!double.IsFinite(DadoHeight) || DadoHeight<=0 || DadoHeight>3000))
            throw new System.IO.InvalidDataException("Dado height must be positive and no more than 3000 mm.");
        // Runs for every enabled configuration, whatever items are selected. These five values
        // feed the header text in Prompt.
        foreach (var (v,name) in new[]{(CounterHeight,"Counter height"),(CounterDepth,"Counter depth"),(UpperDepth,"Upper depth"),(UpperHeight,"Upper height"),(UpperGap,"Upper gap")})
            if (!double.IsFinite(v) || v<=0 || v>5000) throw new System.IO.InvalidDataException(name+" must be positive and no more than 5000 mm (or equivalent project units).");
        // The same three-item condition is reused in the ceiling checks below. Window uppers get
        // their own depth check further down.
        if (Items.Contains("Upper cabinets") || Items.Contains("Wall unit above dry platform") || Items.Contains("Locker unit above dry platform"))
        {
            if (UpperDepth>CounterDepth) throw new System.IO.InvalidDataException("Upper cabinet depth cannot exceed counter depth in this configuration.");
        }
        // Window upper cabinets use their own elevations and are independent of
        // the general upper-cabinet height field. Compare them after converting
        // the room to millimetres so project units are not treated as millimetres.
        var r = ProjectUnits.Convert(room,"Millimeters");
        double? ceiling = r.WallHeight; double? lintel = r.KitchenLintelLevel ?? r.LintelLevel;
        bool windowUpper = Items.Contains("Upper cabinets above window");
        // Same rule as loftWindow in Prompt: "Loft to ceiling" counts as a window loft only
        // together with window uppers. Keep the two in step.
        bool windowLoft = Items.Contains("Loft above window") || (windowUpper && Items.Contains("Loft to ceiling"));
        if (windowUpper && UpperDepth>CounterDepth)
            throw new System.IO.InvalidDataException("Window upper cabinet depth cannot exceed counter depth.");
        // With a lintel present, WindowUpperBottom returns a value, so the additions below are not
        // null.
        if (ceiling is not null && lintel is not null)
        {
            double? windowBottom=WindowUpperBottom(room); double limit=ceiling.Value;
            // Example: ceiling 3000, window bottom 2100, height 685.8 gives a top of 2785.8, which
            // fits.
            if (windowUpper && windowBottom+UpperHeight>limit) throw new System.IO.InvalidDataException("Upper cabinets above window exceed the ceiling. Reduce their height or select loft only.");
            // The loft starts at the top of the window uppers when they are selected, otherwise at
            // the lintel, and needs strictly positive space. The example above leaves 214.2 for
            // the loft. A loft-only window with its lintel at the ceiling fails.
            if (windowLoft && (windowUpper ? windowBottom+UpperHeight : lintel)>=limit) throw new System.IO.InvalidDataException("No height remains for the loft above this window.");
        }
        // With no wall height known, every ceiling comparison is skipped and only the unit-free
        // rules above apply.
        if (ceiling is not null)
        {
            if (Items.Contains("Service counter") && ServiceHeight>=ceiling) throw new System.IO.InvalidDataException("Service counter must be below the ceiling.");
            if (Items.Contains("Breakfast counter") && BreakfastHeight>=ceiling) throw new System.IO.InvalidDataException("Breakfast counter must be below the ceiling.");
            // Dado is measured from the counter top, so with defaults it reaches 838.2 + 609.6 =
            // 1447.8.
            if (Items.Contains("Dado tiles") && CounterHeight+DadoHeight>ceiling) throw new System.IO.InvalidDataException("Dado tiles extend above the room ceiling.");
            if (CounterHeight>=ceiling) throw new System.IO.InvalidDataException("Kitchen counter must be below the room ceiling.");
            if (Items.Contains("Upper cabinets") || Items.Contains("Wall unit above dry platform") || Items.Contains("Locker unit above dry platform"))
            {
                // The default stack reaches 838.2 + 609.6 + 685.8 = 2133.6, so it fails in any
                // room lower than that.
                if (CounterHeight+UpperGap+UpperHeight>ceiling) throw new System.IO.InvalidDataException("Upper cabinets exceed room height. Reduce their height/gap or correct the room height.");
            }
            if (Items.Contains("Upper cabinets") || Items.Contains("Wall unit above dry platform") || Items.Contains("Locker unit above dry platform"))
            {
                // Uses >= where the check above uses >, so a stack exactly at ceiling height
                // passes that check but fails here for lack of loft space.
                if (Items.Contains("Loft to ceiling") && CounterHeight+UpperGap+UpperHeight>=ceiling)
                    throw new System.IO.InvalidDataException("There is no room above the upper cabinets for a loft.");
            }
        }
    }
    /// <summary>
    /// Returns an empty string when disabled. Otherwise it returns one validated block that starts
    /// and ends with a newline. Validate runs first, so any invalid setting throws before text is
    /// built.
    /// </summary>
    public string Prompt(RoomSetup room)
    {
        if (!Enabled) return "";
        Validate(room);
        // Invariant culture keeps '.' as the decimal separator. The "0.###" format keeps up to
        // three decimals and drops trailing zeros, so 838.2 prints "838.2" and 600 prints "600".
        string Num(double n) => n.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture);
        // cabinets collects optional sentences, each starting with a space, in this fixed order.
        // It is appended directly after PlacementNotes in the final string.
        string cabinets = Items.Contains("Base cabinets") ? $" Base cabinet handle design: {EffectiveBaseHandle}; handle colour: {EffectiveBaseHandleColour}. Apply this handle design and colour only to base cabinets and their drawers; do not apply it to upper cabinets or tall units." : "";
        // Both spellings are tested, so "Countertop / dry platform", the two overhead units and
        // "Loft above dry-platform unit" each add this sentence.
        if (Items.Any(i=>i.Contains("dry platform")||i.Contains("dry-platform"))) cabinets += " Dry-platform overhead selections use the labeled dry-platform footprint, not the hob/sink run. Keep existing platform and its working space intact. Notes specify any particular bay.";
        if (Items.Contains("Loft above fridge")) cabinets += " Fridge loft is a separate overhead storage assembly, aligned to the actual fridge bay and extending to local ceiling only after required appliance clearance. Use an existing fridge if present; this selection does not request a new fridge.";
        if (Items.Contains("Drawer / trolley stack")) cabinets += $" Drawer/trolley front envelope heights top-to-bottom: {Num(TopDrawerHeight)}, {Num(MiddleDrawerHeight)}, {Num(BottomDrawerHeight)} mm. These are heights, not widths; fit drawer boxes/runners within the carcass after gaps and thicknesses.";
        if (Items.Contains("Dado tiles")) cabinets += " Dado tile height above finished counter: "+Num(DadoHeight)+" mm. Clip tile surfaces around windows, openings, cabinets and fixtures; do not cover glass.";
        // Any one of the four upper-type items adds the shutter, handle and opening choices.
        // EffectiveUpperHandle ensures a legacy combined value prints as "Standard handles".
        if (Items.Contains("Upper cabinets")||Items.Contains("Upper cabinets above window")||Items.Contains("Wall unit above dry platform")||Items.Contains("Locker unit above dry platform")) cabinets += $" Upper shutters: {UpperShutter}; upper handle design: {EffectiveUpperHandle}; upper handle colour: {EffectiveUpperHandleColour}; upper opening: {UpperOpening}. Apply only to upper cabinets unless notes identify other units.";
        if (Items.Contains("Breakfast counter")) cabinets += " Breakfast counter finished TOP height from finished floor: "+Num(BreakfastHeight)+" mm, including the tabletop thickness; this is not the kitchen worktop height or slab thickness. Use its drawn position and footprint; do not create a duplicate for the general Breakfast counter selection. Keep passage and door access clear.";
        if (Items.Contains("Service counter")) cabinets += " Service counter finished TOP height from finished floor: "+Num(ServiceHeight)+" mm including top thickness. Service counter is separately selected from Breakfast counter: do not substitute one for the other or duplicate one drawn counter. Follow the labelled service counter footprint, position and curved/rounded end from the drawing; never extrude it as a wall. Preserve circulation and door openings. Width/depth follow drawing dimensions; this height is a fallback when no explicit drawing height is given.";
        // Quotes BaseSetback and BaseDepth. With the defaults these are 50.8 and 558.8.
        if (Items.Contains("Base cabinets")) cabinets += $" Base cabinet FRONT setback from granite front edge: {Num(BaseSetback)} mm. Resolve granite/platform width and depth from explicit drawing dimensions FIRST, including the service counter; use configured counter depth only when absent from the drawing. If the drawing explicitly dimensions the base cabinet separately, that dimension takes priority; otherwise base depth = resolved granite depth minus {Num(BaseSetback)} mm. With settings alone this is {Num(BaseDepth)} mm. Keep the cabinet BACK aligned to the same rear datum/wall; shorten only its front, never centre the smaller cabinet under the slab or move the granite. Base depth includes shutter/drawer front, excludes projecting handles. Zero setback means flush front edges. Apply per local cabinet run orientation, including L/U runs. Do not invent a cabinet under a service/breakfast counter unless requested or drawn. Preserve all openings, appliance fit and circulation; do not shrink hob/sink cutouts. This is a user modeling preference, not a claimed building standard.";
        bool upperWindow=Items.Contains("Upper cabinets above window");
        bool loftWindow=Items.Contains("Loft above window") || (upperWindow && Items.Contains("Loft to ceiling"));
        // "Loft to ceiling" alone does not open this section. It counts only through loftWindow
        // when window uppers are also selected.
        if (upperWindow||Items.Contains("Loft above window"))
        {
            cabinets += $" WINDOW OVERHEAD STORAGE: Upper cabinets above window selected={upperWindow}; loft above window selected={loftWindow}. These explicit selections authorize storage above the selected kitchen windows, without an extra placement-preference question. Preserve the complete glass/opening and window operation. Follow each window's actual head and width; do not apply kitchen storage to other rooms. Upper cabinet bottom=max(window head, counter finished top + configured upper gap); use configured upper height/depth and shutter design. Above-window upper selection is sufficient even if generic Upper cabinets is unchecked. When both are selected, create one upper assembly and a separate loft ABOVE its top, extending to the local ceiling/beam underside. When only Loft above window is selected, start the loft at the window head and extend to ceiling: do NOT insert an upper cabinet below it, even if generic Upper cabinets are requested elsewhere. A 7-foot-high window can therefore have loft-only storage above it. General Loft to ceiling with window upper cabinets adds their loft too; never duplicate either assembly. Follow drawing-specific elevations first. Exclude chimney/duct and other obstruction bays; do not bridge them or cover window glass. If space cannot fit, report the dimensional conflict rather than overlapping geometry. Width comes from the actual window/wall span; never assume a fixed width.";
            // Added only for window uppers with a known lintel. Example: bottom 2100 and height
            // 685.8 print as 2100 and 2785.8.
            if (upperWindow) if (WindowUpperBottom(room) is { } wb) cabinets+=$" Saved-level window upper bottom: {Num(wb)} mm; upper top: {Num(wb+UpperHeight)} mm. Reconcile with any explicit window elevations in the drawing.";
        }
        // Assembles layout, comma-joined Items, the five core dimensions, the notes and then the
        // item sentences. The dimension values printed here are the ones that passed the range
        // checks in Validate.
        return "\nKITCHEN CONFIGURATION (initial requested scope; on revisions apply only to currently requested kitchen work): Layout: "+Layout+". Kitchen selection overrides the initial general checklist for these items only. Requested items: "+string.Join(", ",Items)+". Unchecked items are not requested unless the customer's written instruction explicitly adds them. Settings are fallback concept dimensions for new work; explicit user dimensions, measured plan and retained existing geometry take priority. Counter finished top height "+Num(CounterHeight)+" mm; overall counter depth "+Num(CounterDepth)+" mm; upper cabinet depth "+Num(UpperDepth)+" mm, height "+Num(UpperHeight)+" mm, bottom gap above counter "+Num(UpperGap)+" mm. Handle reference photos show shape only, not the selected colour. Handle colour is independent of cabinet/shutter colour; never recolour cabinets to match handles. For handleless/recessed pulls, do not add a separate handle merely to apply a colour. Location/appliance notes from customer: "+PlacementNotes+cabinets+"\n";
    } // end Prompt
    /// <summary>
    /// Fixed text that reads no property. Its 700 mm hob gap is a literal, not a setting.
    /// </summary>
    public const string ChimneyPlacementRules="DEFAULT HOB / CHIMNEY PLACEMENT: When Chimney is selected/requested and the hob position is known, ALWAYS include a separate editable chimney assembly centred over that hob, even when a window is behind it. A window behind the hob is NOT a placement ambiguity: do not ask whether to move the hob, remove the chimney, or keep the window. Preserve the drawn hob position and the unchanged window/opening; place the chimney on the room side in front of the window, allowing visual occlusion. Do not raise it above the window head merely to avoid covering the window. Use supplied manufacturer dimensions when available; otherwise use the local ready-model concept gap of 700 mm above hob glass, and note that installation clearances are unverified. Keep solid geometry non-intersecting and other fixtures unchanged. The customer can delete the chimney assembly later in the 3D editor. Do not omit a selected chimney merely because a window is present. This default does not select Chimney when it is unchecked and does not override an explicit request to remove it. Ask only for genuinely missing hob location, multiple unresolved hobs, or an actual dimensional conflict other than window visibility.";
    /// <summary>
    /// Paragraphs are joined with \r\n as one compile-time constant. The numeric defaults written
    /// inside it are literal text, so they do not change when the property defaults above change.
    /// </summary>
    public const string Rules="LOCATION-SPECIFIC KITCHEN STORAGE: 'Wall unit above dry platform' requests overhead storage only along the identified dry-platform span, using configured upper depth/height/gap as fallbacks and respecting windows. 'Locker unit above dry platform' requests an enclosed cabinet with separate shutter, shelves and a visible lock fitting, not a certified safe. It may occupy a bay within the selected dry-platform wall unit: never stack duplicate cabinets in the same volume. If both are selected, make the identified/default disclosed bay lockable while preserving remaining storage. General upper-cabinet and location-specific selections refer to the same physical units where their footprints coincide; do not duplicate them. Use configured glass/handle/opening choices where mechanically compatible, otherwise disclose/clarify the conflict rather than inventing incompatible lock/lift hardware.\r\n"+
"'Loft above dry-platform unit' starts at the top of the existing/requested overhead unit and ends at the actual ceiling underside. If the lower unit or its dimensions are absent, ask which supporting/top level to use; do not silently add an unrequested lower cabinet. 'Loft above fridge' uses the actual fridge bay width/location and manufacturer top/side/rear ventilation requirements, leaving fridge doors and service access usable. Do not assume a sealed appliance enclosure or support the loft on the fridge itself. Missing appliance specifications require a disclosed concept-only clearance assumption, not a claim of verified installation. Respect beams, false ceilings and openings. If there is no usable overhead space, explain that conflict rather than intersecting the ceiling or shrinking the appliance. Existing labeled fridge/dry-platform anchors are sufficient; do not ask the customer to select them again or build duplicates. If multiple anchors match, ask one short location question. These location-specific loft choices apply only to their named zones, not every cabinet in the kitchen.\r\n"+
"KITCHEN HARDWARE AND FINISHES: Only add the selected/requested accessories, not every option to every cabinet. For a drawer/trolley stack, the chosen sizes specify top/middle/bottom front heights (defaults 6/8/12 inches); derive width from the cabinet bay and depth from usable carcass interior. Model separate fronts, drawer boxes or wire baskets, supporting runners and handles within the envelope, leaving reveals. Do not place a drawer stack through the sink bowl, hob services or an appliance bay. Corner pull-out trolley means accessible corner storage with baskets/trays and simplified support hardware; use the actual corner footprint and door access, never an inaccessible overlapping rectangular stack. Wicker baskets need separate woven-look basket inserts and suitable pull-out supports; use a material/pattern approximation without claiming exact manufactured weave.\r\n"+
"Microwave, built-in oven and pizza oven are separate opt-in appliances in the tall unit. Use supplied model and installation dimensions, ventilation and service requirements. Never treat a countertop-only or outdoor pizza oven as approved for cabinet enclosure. Without an approved built-in specification, show a labeled conceptual appliance/bay with an explicit fitting assumption; do not claim ventilation, heat clearance or installation suitability is verified. Keep shelves/doors out of the appliance openings and preserve reachable controls. Multiple selected appliances need separate non-overlapping bays; clarify if the actual tall unit cannot accommodate them.\r\n"+
"For glass shutters model frame and glass infill with clear/frosted/fluted appearance, keep carcass/shelves separate, and do not turn all cabinets transparent. Handle selection applies to the specified upper units: visible handles, edge profiles or recessed pulls as chosen. Hydraulic/bifold lift-up shutters need separate fronts and simplified lift-arm hardware with a plausible opening envelope; keep the saved model closed unless requested open and do not claim simulated working mechanics. Check overhead ceiling/loft interference. Dado tiles cover requested wall strips starting at the counter, default height 24 inches (609.6 mm); preserve windows and openings, use tile/grout pattern or restrained geometry, never cover a window to complete the strip. Explicit locations and finishes override these concept defaults.\r\n"+
"OPEN-PLAN LIVING / DINING / KITCHEN: A short request such as 'Drawing ke hisab se living, dining aur kitchen bana do' is sufficient; do not ask the customer to rewrite a detailed prompt. Combine the latest request with the supplied plan labels, furniture footprints, selected model items, saved kitchen configuration and existing scene. Read living, dining and kitchen as functional zones within the actual architectural enclosure. Where the plan shows connected open space, preserve it: do not create partition walls, doors, dividers or separate enclosed rooms merely because the zones have different names. Conversely, preserve real existing/planned walls; 'attached' or listing three room names does not authorize demolition or prove an open layout. Do not spread kitchen cabinets across the entire shared room. Keep each zone's requested items within its indicated footprint and consider clear circulation between all zones, chair pull-out space, appliance/door swings and window access together.\r\n"+
"For a request to furnish these zones, use the clearly identified plan furniture and selected checklist items: living seating/TV unit, dining table/chairs and configured kitchen items as applicable. Naming a zone alone is not permission to add every possible furniture type or appliance. Explicit 'shell only', exclusions and latest customer corrections win; saved kitchen settings apply only to requested kitchen work and must not silently add a kitchen during a living-only revision. Preserve unrelated geometry and existing furniture rather than duplicating it. If plan labels/locations are clear, proceed without asking the customer to repeat them. If zoning or an essential sink/hob service location genuinely remains unresolved, ask one short combined location question in everyday language. Do not ask for internal IDs or a longer prompt. Report assumed layout choices briefly, and never describe guessed dimensions or positions as measured.\r\n"+
"KITCHEN MODELING: Apply only when kitchen items are requested, never add a kitchen to an unrelated room. Read the measured plan's cabinet runs, sink/hob labels, appliance blocks, door swings and window positions before arranging furniture. Preserve architectural openings and existing unrelated geometry. A requested kitchen layout is not permission to move walls, services or windows. If a requested layout cannot fit, ask one concise combined question; do not invent extra floor area. Use room-local axes and real available spans, not screen directions. A bare rectangle is not proof of a hob, sink or appliance. Prefer labeled plan placement, selected wall/room and explicit customer notes. If sink/hob service location is unknown, ask for that blocking location together rather than silently inventing services. For routine cabinet subdivision and finishes, make reversible concept assumptions and disclose them.\r\n"+
"For omitted dimensions use a concept counter finished top at 850 mm including plinth/carcass/top, 600 mm overall depth; upper cabinets 350 mm deep, 700 mm high with bottom 600 mm above counter. These are modeling defaults, not verified site or appliance specifications. Fit to actual room height, window sill/head and beams. Never put upper cabinets across a window or block a door. Keep dry preparation platform continuous where requested and separate from sink/hob cutouts. Use separate carcass panels, plinth, countertop, shutter/drawer fronts with reveals and handles; drawers include boxes. Group each physical cabinet or appliance assembly under a meaningful assemblyId/name. Avoid overlapping carcasses at corners; allocate corner access/fillers and usable door/drawer opening space. Do not fill the room with plain undivided boxes.\r\n"+
"HOB/SINK/CHIMNEY: Model only requested fixtures. Keep a genuine countertop cutout (split surrounding countertop pieces if necessary), sink basin/tap and hob surface/burner details within measured openings. Align chimney over hob; use manufacturer hood mounting clearance and appliance cutout dimensions if supplied. The generic upper-cabinet gap is NOT a hob-to-hood safety specification. If specifications are absent, identify fixtures as conceptual placeholders and do not claim installation-ready compliance or build electrical/plumbing/gas routes.\r\n"+
"LOFT: Only when requested, extend from the actual supporting cabinet top to local ceiling underside, respecting beams and openings; never assume a one-foot loft or bridge a hood/window without a specified design. TALL UNIT: use plan width/depth/position, full cabinet construction and requested internal storage; oven/microwave cavities only when requested. FRIDGE/DISHWASHER: use supplied model dimensions including required ventilation, service and door clearances; maintain appliance bays and plinth access, do not hide dishwasher behind a solid carcass. Without appliance specifications, use clearly disclosed concept envelopes (fridge 700 W x 700 D x 1800 H mm, dishwasher 600 W x 600 D x 850 H mm) only if they fit; never claim exact fitting. Resolve collisions, door swing/access and circulation against the supplied scene before returning geometry. If fit cannot be resolved without changing preserved elements, clarify the conflict. Never create unrequested appliances, decor or extra cabinet rows. Summarize requested items completed and list any unresolved appliance/site assumptions.";
}
