/*
 * Settings for adding a window or other opening to a wall, with defaults for size and id.
 */
namespace ElviTia;
public sealed class AddOpeningRequest
{
    public string WallId { get; set; } = "";
    public string Kind { get; set; } = "Window";
    public double Width { get; set; } = 1200;
    public double Sill { get; set; } = 900;
    public double Lintel { get; set; } = 2133.6;
    public bool FillExistingGap { get; set; }
    public double Along { get; set; }
    /// <summary>
    /// The default id is "opening_" followed by the first ten hex digits of a new GUID.
    /// </summary>
    public string Id { get; set; } = "opening_" + Guid.NewGuid().ToString("N")[..10];
}
