/*
 * Supplies the default room names for a layout and turns per-room floor finishes into prompt text
 * for the design brief.
 */
using System.Text;

namespace ElviTia;

/// <summary>Optional room-name to floor-finish refinements for the create flow.</summary>
public static partial class RoomFloors
{
    /// <summary>Default captured rooms. Other room names remain data-driven.</summary>
    public static string[] Rooms(string layout)
    {
        // Only the first character is read as the bedroom count, so "3BHK" gives Living, Dining,
        // Kitchen and Bedroom 1 to Bedroom 3. Unknown layouts give no rooms.
        if (layout.EndsWith("BHK") && int.TryParse(layout[..1], out int bedrooms))
            return new[] { "Living", "Dining", "Kitchen" }.Concat(
                Enumerable.Range(1, bedrooms).Select(n => "Bedroom " + n)).ToArray();
        return layout switch
        {
            "Living room" => new[] { "Living" }, "Living + Dining" => new[] { "Living", "Dining" },
            "Living + Dining + Kitchen" => new[] { "Living", "Dining", "Kitchen" },
            "Bedroom" => new[] { "Bedroom" }, "Kitchen" => new[] { "Kitchen" }, _ => Array.Empty<string>()
        };
    }

    public static string Prompt(Dictionary<string, string> floors, IEnumerable<string> items)
    {
        // Nothing is added unless Flooring is among the model contents and at least one room has a
        // finish.
        if (!items.Contains("Flooring") || floors.Count == 0) return "";
        var b = new StringBuilder("\nROOM-SPECIFIC FLOOR FINISHES (override the general floor finish only in the named room/zone):\n");
        foreach (var pair in floors)
        {
            // A single bad entry throws for the whole prompt rather than being skipped. A bad
            // entry is a name that is empty, over 80 characters or contains a control character,
            // or a finish outside SpaceLayouts.Finishes.
            if (pair.Key.Length is < 1 or > 80 || pair.Key.Any(char.IsControl) || !SpaceLayouts.Finishes.Contains(pair.Value))
                throw new InvalidDataException("Choose a valid room name and floor finish.");
            b.AppendLine(pair.Key + ": " + pair.Value + ".");
        }
        b.Append("Match these names to the uploaded drawing's actual rooms/zones. If a name is ambiguous (for example Bedroom 1 vs Bedroom 2), ask which room; never guess or create rooms, walls or partitions. Other rooms retain the general floor finish or drawing. From drawing means retain the drawing/existing finish for that room. On revisions, change flooring only in rooms explicitly requested; preserve unrelated floors and geometry.");
        return b.ToString();
    }
}
