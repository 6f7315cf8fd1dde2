/*
 * Pairs a dimension target's identifier with the label shown for it.
 */
using System.Windows;
using ElviTia.Commercial;

namespace ElviTia;

public sealed record DrawingDimensionTarget(string Id, string DisplayLabel);
