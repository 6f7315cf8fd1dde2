/*
 * Lets a numeric text box be scrubbed by pressing on it and dragging vertically. The press
 * captures the mouse, movement past the system drag threshold starts changing the value, and
 * release or Escape ends the gesture. A press without movement only selects the text, and
 * double-clicks or non-numeric text fall back to ordinary TextBox editing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElviTia;

/// <summary>Numeric TextBox that scrubs its value when dragged vertically.</summary>
public class NumericDragBox : TextBox {
  public double Step { get; init; } = 1;
  public double Minimum { get; init; } = -1e9;
  private bool pending, dragging;
  private Point origin;
  private Point previous;
  /// <summary>
  /// Unrounded running value; the displayed text is rounded to two decimals, so keeping this value
  /// separately stops rounding from accumulating across moves.
  /// </summary>
  private double value;
  private string originalText = "";
  private Cursor? originalCursor;

  protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) {
    if (e.ClickCount > 1 || !double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !double.IsFinite(value)) {
      base.OnPreviewMouseLeftButtonDown(e);
      return;
    }
    Focus();
    origin = previous = e.GetPosition(this);
    originalText = Text;
    originalCursor = Cursor;
    pending = CaptureMouse();
    dragging = false;
    e.Handled = pending;
    if (!pending)
      base.OnPreviewMouseLeftButtonDown(e);
  }

  protected override void OnPreviewMouseMove(MouseEventArgs e) {
    if (!pending) {
      base.OnPreviewMouseMove(e);
      return;
    }
    if (e.LeftButton != MouseButtonState.Pressed) {
      Finish();
      return;
    }
    DragTo(e.GetPosition(this), Keyboard.Modifiers);
    e.Handled = true;
  }

  private void DragTo(Point point, ModifierKeys modifiers) {
    if (!dragging) {
      if (Math.Abs(point.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance)
        return;
      dragging = true;
      Cursor = Cursors.SizeNS;
    }
    var multiplier = modifiers.HasFlag(ModifierKeys.Shift) ? .1 : modifiers.HasFlag(ModifierKeys.Control) ? 10 : 1;
    // Screen Y grows downward, so dragging up increases the value; e.g. with Step 1 and Shift
    // held, moving 5 px up adds 0.5. Ctrl multiplies by 10, and Shift wins when both keys are
    // held.
    value = Math.Clamp(value + (previous.Y - point.Y) * Step * multiplier, Minimum, 1e9);
    previous = point;
    Text = value.ToString("0.##", CultureInfo.InvariantCulture);
    SelectAll();
  }

  protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e) {
    if (!pending) {
      base.OnPreviewMouseLeftButtonUp(e);
      return;
    }
    Finish();
    SelectAll();
    e.Handled = true;
  }

  protected override void OnPreviewKeyDown(KeyEventArgs e) {
    if (pending && e.Key == Key.Escape) {
      Text = originalText;
      Finish();
      e.Handled = true;
      return;
    }
    base.OnPreviewKeyDown(e);
  }

  /// <summary>
  /// Also runs when Finish releases capture, and resets the state when capture is lost for any
  /// other reason.
  /// </summary>
  protected override void OnLostMouseCapture(MouseEventArgs e) {
    pending = dragging = false;
    Cursor = originalCursor;
    base.OnLostMouseCapture(e);
  }

  private void Finish() {
    pending = dragging = false;
    Cursor = originalCursor;
    if (IsMouseCaptured)
      ReleaseMouseCapture();
  }
}
