/*
 * Holds the fixed preset lists for space layouts and derives per-layout data from them. Defaults
 * builds a layout's starting contents by appending room groups to ModelContents.Defaults, and
 * Group files an item under a checklist heading. HasKitchen and KitchenSelected decide whether
 * kitchen work applies. Every lookup matches exact, case-sensitive strings.
 */
namespace ElviTia;

/// <summary>Space layout presets: their default model contents, the checklist groups and floor finishes.</summary>
public static class SpaceLayouts
{
    public static readonly string[] Options =
        ["From drawing / Custom", "Living room", "Living + Dining", "Living + Dining + Kitchen", "Bedroom", "Kitchen", "1BHK", "2BHK", "3BHK"];
    public static readonly string[] Finishes = ["From drawing", "Tiles", "Wood / laminate", "Vinyl", "Marble / stone"];

    static readonly string[] Living = ["Sofa", "LCD / TV unit", "Centre table", "Console", "Accent chair"];
    static readonly string[] Dining = ["Dining table and chairs", "Crockery unit"];
    static readonly string[] Kitchen = ["Kitchen cabinets"];
    static readonly string[] Bedroom = ["Bed", "Side tables", "Wardrobe"];

    /// <summary>
    /// Each named layout appends its room groups after the shared defaults, in a fixed order. 1BHK,
    /// 2BHK and 3BHK all get the same full list, and the custom entry or any unlisted string gets
    /// only ModelContents.Defaults. Example: "Living + Dining" yields the defaults, then the five
    /// living items, then the two dining items.
    /// </summary>
    public static string[] Defaults(string layout) => layout switch
    {
        "Living room" => [.. ModelContents.Defaults, .. Living],
        "Living + Dining" => [.. ModelContents.Defaults, .. Living, .. Dining],
        "Living + Dining + Kitchen" => [.. ModelContents.Defaults, .. Living, .. Dining, .. Kitchen],
        "Bedroom" => [.. ModelContents.Defaults, .. Bedroom],
        "Kitchen" => [.. ModelContents.Defaults, .. Kitchen],
        "1BHK" or "2BHK" or "3BHK" => [.. ModelContents.Defaults, .. Living, .. Dining, .. Kitchen, .. Bedroom],
        _ => ModelContents.Defaults
    };

    /// <summary>The checklist group a model-contents item is listed under.</summary>
    public static string Group(string item) => item switch
    {
        "Walls" or "Doors" or "Windows" or "Ventilation windows" or "Flooring" or "Ceiling" or "Stairs" or "Partition / Room divider" => "Structure",
        "Kitchen cabinets" or "Breakfast counter" or "Service counter" or "Washing area / tub" => "Kitchen",
        "Bed" or "Side tables" or "Wardrobe" or "Wardrobe loft" or "Study table" or "Dressing table" or "Bench / ottoman" => "Bedroom",
        "Dining table and chairs" or "Crockery unit" => "Dining",
        "Bathroom fixtures" or "Vanity unit" or "Wash basin / area" => "Bathroom",
        "Blinds" or "Curtains" or "Window pelmet" or "AC above pelmet" or "Air conditioner" or "Window seating" => "Windows",
        _ => "Living"
    };

    /// <summary>Layouts that can hold a kitchen; the custom layout may, when its contents say so.</summary>
    public static bool HasKitchen(string layout) => layout is "From drawing / Custom" or "Living + Dining + Kitchen" or "Kitchen" || layout.EndsWith("BHK");

    /// <summary>
    /// Both checks must pass. A Bedroom layout whose contents list Kitchen cabinets still returns
    /// false, and any layout string ending in BHK passes the first check.
    /// </summary>
    public static bool KitchenSelected(string layout, IEnumerable<string> contents) => HasKitchen(layout) && contents.Contains("Kitchen cabinets");
}
