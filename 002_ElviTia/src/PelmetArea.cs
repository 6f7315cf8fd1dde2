using System.Windows;

namespace ElviTia;

/// <summary>
/// Immutable snapshot of the room's usable vertical surface on a given wall.
///
///   Bottom       Z where the pelmet sits
///   Ceiling      Z of the ceiling
///   Surface      Z of the mounting surface
///   Sill         Z of the window sill
///   Left / Right X extents of the wall-face region
///   HostLeft/Right X extents of the host wall segment
/// </summary>
public sealed record PelmetArea(
    double Left,
    double Right,
    double Bottom,
    double Ceiling,
    double Surface,
    double Sill,
    double HostLeft,
    double HostRight);
