/*
 * Passes a mouse-wheel notch from an inner ScrollViewer that is already at its top or bottom limit
 * to the nearest enclosing ScrollViewer that can still move in that direction, by raising a new
 * wheel event on that ancestor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ElviTia;

/// <summary>Transfers unscrolled mouse-wheel input from a code viewer to its parent pane.</summary>
public static class NestedScroll {
  /// <summary>
  /// A positive delta means wheel up; the 0.01 tolerance treats offsets within a hair of either end
  /// as being at the limit.
  /// </summary>
  public static bool CanScroll(ScrollViewer viewer, int delta) => delta > 0
    ? viewer.VerticalOffset > 0.01
    : delta < 0 && viewer.VerticalOffset < viewer.ScrollableHeight - 0.01;

  public static void HandOff(object sender, System.Windows.Input.MouseWheelEventArgs e) {
    if (e.Handled || e.Delta == 0 || sender is not ScrollViewer viewer || CanScroll(viewer, e.Delta))
      return;
    for (var parent = VisualTreeHelper.GetParent(viewer); parent is not null; parent = VisualTreeHelper.GetParent(parent)) {
      if (parent is not ScrollViewer ancestor || !CanScroll(ancestor, e.Delta))
        continue;
      e.Handled = true;
      ancestor.RaiseEvent(new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) {
        RoutedEvent = UIElement.MouseWheelEvent, Source = ancestor
      });
      return;
    }
  }
}
