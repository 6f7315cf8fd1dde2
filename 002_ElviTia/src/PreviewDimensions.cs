/*
 * Serializable data for measurement lines pinned between two 3D points, with a default offset of
 * 32 and document-level settings.
 */
using System.Windows.Media.Media3D;

namespace ElviTia;

public sealed class PinnedDimension
{
    public Point3D A { get; set; }
    public Point3D B { get; set; }
    public double Offset { get; set; } = 32;
}

public sealed class PreviewDimensionDocument
{
    public bool AutoKeep { get; set; }
    public string MeshStamp { get; set; } = "";
    public List<PinnedDimension> Dimensions { get; set; } = new();
}
