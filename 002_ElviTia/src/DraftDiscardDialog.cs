/*
 * Builds a borderless, rounded modal window that asks whether 2D draft changes not yet applied to
 * 3D may be thrown away. Confirm sets the owner, shows the window modally and returns true only
 * when "Discard changes" is clicked. The close button, "Keep editing" and Escape all set the
 * result to false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ElviTia;

/// <summary>Asks whether unapplied 2D draft changes may be discarded.</summary>
public sealed class DraftDiscardDialog : Window
{
    /// <summary>
    /// All content is built in code, and setting DialogResult in any handler closes the modal
    /// window with that result.
    /// </summary>
    public DraftDiscardDialog()
    {
        Title = "Unsaved 2D draft";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // WPF requires WindowStyle.None whenever AllowsTransparency is true, and the transparent
        // background lets the rounded Border assigned to Content form the visible window shape.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        Foreground = new SolidColorBrush(Color.FromRgb(32, 58, 60));
        var panel = new StackPanel { Margin = new Thickness(22) };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var close = new Button
        {
            Content = "×",
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            Margin = new Thickness(10, 0, 0, 0),
            ToolTip = "Keep editing",
            IsCancel = true
        };
        DialogTheme.StyleClose(close);
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        // Closing through the header button counts as keeping the draft, not discarding it.
        close.Click += (_, _) => DialogResult = false;
        // Text copies Title once at construction, so later changes to Title do not update this
        // heading.
        var title = new TextBlock
        {
            Text = Title,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(title);
        header.MouseLeftButtonDown += (_, e) =>
        {
            // Dragging starts only when the press originates on the title text itself, so presses
            // on the close button still reach the button.
            if (ReferenceEquals(e.OriginalSource, title)) DragMove();
        };
        panel.Children.Add(header);
        panel.Children.Add(new TextBlock
        {
            Text = "Discard your pending changes?",
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 8)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "These 2D changes have not been applied to 3D. Keep editing to review or apply them before closing.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(83, 103, 95)),
            LineHeight = 21
        });
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };
        var discard = new Button { Content = "Discard changes", Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(14, 10, 14, 10) };
        // This is the only path that produces true.
        discard.Click += (_, _) => DialogResult = true;
        var keep = new Button
        {
            Content = "Keep editing",
            IsDefault = true,
            Margin = new Thickness(0),
            Padding = new Thickness(14, 10, 14, 10),
            Background = new SolidColorBrush(Color.FromRgb(37, 91, 79)),
            Foreground = Brushes.White
        };
        keep.Click += (_, _) => DialogResult = false;
        actions.Children.Add(discard);
        actions.Children.Add(keep);
        panel.Children.Add(actions);
        Content = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromRgb(247, 250, 248)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 220, 210)),
            BorderThickness = new Thickness(1),
            Child = panel
        };
        // Initial focus goes to the non-destructive choice, so an immediate Enter or Space keeps
        // the draft.
        Loaded += (_, _) => keep.Focus();
        PreviewKeyDown += (_, e) =>
        {
            // The preview event catches Escape at window level before any child control sees it,
            // and marking it handled stops further routing.
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            DialogResult = false;
        };
    }

    /// <summary>
    /// ShowDialog returns a nullable bool, so a null result counts as false just as an explicit
    /// false does.
    /// </summary>
    public static bool Confirm(Window owner) => new DraftDiscardDialog { Owner = owner }.ShowDialog() == true;
}
