/*
 * One CAD block edit: a handle, an operation (move by default), X, Y and an angle.
 */
namespace ElviTia;

public sealed class CadBlockEdit { public string Handle { get; set; } = ""; public string Operation { get; set; } = "move"; public double X { get; set; } public double Y { get; set; } public double Angle { get; set; } }
