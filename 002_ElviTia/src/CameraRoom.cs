/*
 * Holds one room's camera-placement box (centre, footprint, height, rotation in degrees and eye
 * height). Validate throws InvalidDataException before any geometry is derived from these values.
 */
using System.IO;
using System.Linq;

namespace ElviTia;

/// <summary>Auxiliary camera-placement geometry.</summary>
public sealed class CameraRoom
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double[] Center { get; set; } = [];
    public double Width { get; set; }
    public double Depth { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    public double EyeHeight { get; set; }

    public void Validate()
    {
        // Each size must lie in (0, 200000] and eye height must be strictly below Height. A room
        // 250 high with eye height 250 fails, and so does a Center with only two values.
        if (string.IsNullOrWhiteSpace(Id) || Id.Length > 64
         || string.IsNullOrWhiteSpace(Name) || Name.Length > 100
         || Center == null || Center.Length != 3
         || Center.Any(v => !double.IsFinite(v) || Math.Abs(v) > 1_000_000)
         || new[] { Width, Depth, Height, EyeHeight }.Any(v => !double.IsFinite(v) || v <= 0 || v > 200_000)
         || !double.IsFinite(Rotation) || Math.Abs(Rotation) > 360 || EyeHeight >= Height)
            throw new InvalidDataException("Invalid camera room bounds or eye height.");
    }
}
