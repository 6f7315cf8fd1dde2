/*
 * Record of a planned program's name, executable, match, vendor and env.
 */
using System.Windows;
using System.Windows.Controls;

namespace ElviTia;

public sealed record PlannedSoftware(
  string Name, string Executable, string Match, string Vendor, string Env);
