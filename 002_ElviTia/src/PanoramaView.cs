namespace ElviTia;

/// <summary>
/// A saved 360° camera: the room it belongs to, X/Y in millimetres from the room centre along the
/// room's own axes, and yaw/pitch in degrees (yaw from world +X, pitch positive looking down).
/// </summary>
public sealed class PanoramaView
{
    public string RoomId { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Yaw { get; set; }
    public double Pitch { get; set; }

    /// <summary>
    /// Rejects a blank or overlong room id, offsets that are not finite or beyond ±100,000 mm (half
    /// the largest room), yaw beyond ±360 degrees and pitch beyond the window's ±89 degrees.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(RoomId) || RoomId.Length > 64
         || new[] { X, Y, Yaw, Pitch }.Any(v => !double.IsFinite(v))
         || Math.Abs(X) > 100_000 || Math.Abs(Y) > 100_000 || Math.Abs(Yaw) > 360 || Math.Abs(Pitch) > 89)
            throw new InvalidDataException("Invalid 360 camera position or direction.");
    }
}
