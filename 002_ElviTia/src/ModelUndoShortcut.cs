using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ElviTia;

/// <summary>Centralized keyboard command eligibility for the model inspector.</summary>
public static class ModelUndoShortcut {
  /// <summary>True only for the isolated model-selection Ctrl+Z route.</summary>
  public static bool Matches(Key key, ModifierKeys modifiers, bool repeat, IInputElement? focus)
    => key == Key.Z && modifiers == ModifierKeys.Control && !repeat
       && focus is not TextBoxBase and not PasswordBox
       && focus is not ComboBox { IsEditable: true };

  /// <summary>True only when Ctrl+Y must be routed to the isolated model redo engine.</summary>
  public static bool RedoMatches(KeyEventArgs e)
    => e.Key == Key.Y && Matches(Key.Z, Keyboard.Modifiers, e.IsRepeat, Keyboard.FocusedElement);

  /// <summary>True only for the isolated model-selection Ctrl+Z history route.</summary>
  public static bool Matches(KeyEventArgs e)
    => Matches(e.Key, Keyboard.Modifiers, e.IsRepeat, Keyboard.FocusedElement);
}
