/*
 * Carries pelmet sizes, with depth defaulting to 101.6 and curtains included by default.
 */
using System.Windows.Controls;

namespace ElviTia;

public sealed class PelmetDimensions
{
    public double Width { get; set; }
    public double Height { get; set; }
    public double Depth { get; set; } = 101.6;
    public bool Curtains { get; set; } = true;
}
