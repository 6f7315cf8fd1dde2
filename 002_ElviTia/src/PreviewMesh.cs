using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ElviTia;

/// <summary>
/// A preview mesh normalised around the source's bounding-box centre and scaled by its largest side:
/// a source point is SourceCenter + point * SourceExtent. Geometry has no index buffer, so triangle
/// n is positions 3n..3n+2. Colors holds one part per base colour, empty when the source has none;
/// Edges is null when no outline was built.
/// </summary>
public sealed record PreviewMesh(MeshGeometry3D Geometry, IReadOnlyList<(MeshGeometry3D Geometry, Color Colour)> Colors,
    MeshGeometry3D? Edges, int Triangles, Point3D SourceCenter, double SourceExtent)
{
    /// <summary>Object ids that Shift-click leaves out of a selection while no group is open.</summary>
    public IReadOnlySet<string> LoftFallbackIds { get; init; } = new HashSet<string>();
}
