#nullable enable

using System.Text.Json;

namespace ElviTia;

/// <summary>
/// An opening (door or window) within a wall face area, with its horizontal extent and
/// its vertical extent.
/// </summary>
public sealed record FaceOpening(
    double StartMm,
    double EndMm,
    double BottomMm,
    double TopMm);

/// <summary>
/// One uninterrupted run of a wall face, expressed in host-edge coordinates
/// (<see cref="HostStartMm"/> to <see cref="HostEndMm"/>).
/// <see cref="StartMm"/>/<see cref="EndMm"/> delimit the run, <see cref="BottomMm"/>/<see cref="TopMm"/>
/// its height, and <see cref="Openings"/> records the openings that interrupt it.
/// </summary>
public sealed record WallFaceArea(
    double StartMm,
    double EndMm,
    double SurfaceMm,
    double BottomMm,
    double TopMm,
    double ThicknessMm,
    double HostStartMm,
    double HostEndMm,
    string[] BoundaryObjectIds,
    FaceOpening[] Openings)
{
    /// <summary>
    /// Openings are not subtracted, and the result is negative if EndMm is below StartMm. For
    /// example, 1200 to 3400 gives 2200.
    /// </summary>
    public double WidthMm => EndMm - StartMm;
    /// <summary>
    /// A run counts as cut short only when it stops more than 1 mm inside either host end, so
    /// sub-millimetre offsets are ignored. With a host of 0 to 5000, a run from 0.5 to 5000 is not
    /// constrained, but one from 2 to 5000 is.
    /// </summary>
    public bool Constrained => StartMm > HostStartMm + 1 || EndMm < HostEndMm - 1;

    /// <summary>
    /// Centre of this face area in plan, at height <paramref name="z"/>.
    /// <paramref name="normal"/> points from the centre-line towards the face's surface.
    /// </summary>
    public double[] SurfaceCenter(double[] normal, double z) => new[]
    {
        normal[1] * (StartMm + EndMm) / 2 + normal[0] * SurfaceMm,
        -normal[0] * (StartMm + EndMm) / 2 + normal[1] * SurfaceMm,
        z
    };
}
