/*
 * Carries two settable double values, Left and Right.
 */
using System.Text.Json;

namespace ElviTia;

public sealed class PelmetWidthChange
{
    public double Left { get; set; }
    public double Right { get; set; }
}
