/*
 * Holds the face, its placement, size and depth, layout counts, design name and notes for one
 * marked storage unit.
 */
namespace ElviTia;

public sealed class MarkedStorageRequest
{
    public string FaceId { get; set; } = ""; public double Left { get; set; } public double Bottom { get; set; } public double Width { get; set; } public double Height { get; set; } public double Depth { get; set; } = 350;
    public int Columns { get; set; } = 2; public int Shelves { get; set; } = 3; public string Design { get; set; } = "Upper cabinet"; public string Notes { get; set; } = "";
}
