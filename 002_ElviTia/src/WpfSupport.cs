/*
 * Holds WPF building blocks for chat and choice panels. SelectableChatText shows message text in a
 * borderless read-only text box with copy and select-all actions. SelectionTiles makes rounded
 * toggle tiles whose brushes and check mark follow their checked state, and draws an option
 * thumbnail from a packaged image or from vector shapes picked by keywords in the option text.
 * PictureChoice arranges those tiles in two columns with thumbnails, keeps exactly the clicked
 * tile checked, and reports the new choice through its Changed event.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElviTia;

/// <summary>Makes generated chat text selectable and copyable without making it editable.</summary>
public static class SelectableChatText
{
    /// <summary>Creates a read-only, wrapping text box styled as plain message text.</summary>
    public static TextBox Create(
        string text,
        Brush? foreground = null,
        double fontSize = 12,
        FontWeight? weight = null,
        Thickness? margin = null)
    {
        // With Style cleared and the border, padding and background removed, the box reads as
        // plain text while still allowing selection.
        var box = new TextBox
        {
            Text = CustomerCopy.Clean(UiText.Clean(text)),
            IsReadOnly = true,
            IsUndoEnabled = false,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            Style = null,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(0),
            Margin = margin ?? new Thickness(0),
            Foreground = foreground ?? new SolidColorBrush(Color.FromRgb(32, 58, 60)),
            FontSize = fontSize,
            FontWeight = weight ?? FontWeights.Normal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            FocusVisualStyle = null,
            Cursor = Cursors.IBeam,
            SelectionBrush = new SolidColorBrush(Color.FromRgb(100, 175, 215)),
            SelectionOpacity = .65,
            ToolTip = "Select text and press Ctrl+C, or right-click to copy the message."
        };

        // Menu commands are bound to this box, so copy and select-all act on it even while focus
        // is elsewhere.
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem
        {
            Header = "Copy selected text",
            Command = ApplicationCommands.Copy,
            CommandTarget = box,
            InputGestureText = "Ctrl+C"
        });
        var copyAll = new MenuItem { Header = "Copy message" };
        copyAll.Click += (_, _) =>
        {
            // Copies the whole text regardless of selection and skips empty text. When the
            // clipboard is held by another process the failure shows in the tooltip instead of
            // crashing.
            try { if (box.Text.Length > 0) Clipboard.SetText(box.Text); }
            catch (ExternalException) { box.ToolTip = "Clipboard is busy. Try Copy again."; }
        };
        menu.Items.Add(copyAll);
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem
        {
            Header = "Select all",
            Command = ApplicationCommands.SelectAll,
            CommandTarget = box,
            InputGestureText = "Ctrl+A"
        });
        box.ContextMenu = menu;
        return box;
    }
}

/// <summary>Reusable native WPF selection control for wide, text-result choices.</summary>
public static class SelectionTiles
{
    /// <summary>Creates one clear result tile. The chosen tile is also shown as a check, not by colour alone.</summary>
    public static ToggleButton Create(string label, bool selected = false)
    {
        // The label kept in Tag is what PictureChoice compares when it syncs its tiles.
        var button = new ToggleButton
        {
            Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 11 },
            Tag = label,
            IsChecked = selected,
            MinHeight = 30,
            Padding = new Thickness(5, 3, 5, 3),
            Margin = new Thickness(2),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        // Recomputes the brushes from IsChecked. The check-mark prefix is added only while Content
        // is still the original TextBlock, so tiles whose content is replaced change colour only.
        void Refresh()
        {
            button.Background = new SolidColorBrush(button.IsChecked == true ? Color.FromRgb(232, 242, 236) : Colors.White);
            button.Foreground = new SolidColorBrush(Color.FromRgb(32, 70, 60));
            if (button.Content is TextBlock text) text.Text = (button.IsChecked == true ? "✓  " : "") + label;
            button.BorderBrush = new SolidColorBrush(button.IsChecked == true ? Color.FromRgb(32, 91, 77) : Color.FromRgb(179, 201, 190));
            button.FontWeight = FontWeights.Normal;
        }
        // The replacement template is a rounded Border bound to the button's Background,
        // BorderBrush and Padding, so the brushes set by Refresh are what appear. Nothing from the
        // default toggle chrome is kept.
        var template = new FrameworkElementFactory(typeof(Border));
        template.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        template.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        template.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        template.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        template.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        var children = new FrameworkElementFactory(typeof(ContentPresenter));
        children.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        children.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        template.AppendChild(children);
        button.Template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = template };
        button.Checked += (_, _) => Refresh();
        button.Unchecked += (_, _) => Refresh();
        // The first call styles a tile created already selected before any Checked event fires.
        Refresh();
        // Screen readers get the plain label, without the check-mark prefix.
        AutomationProperties.SetName(button, label);
        return button;
    }

    public static Image Thumbnail(string option)
    {
        // Two switches joined by ?? let both naming schemes resolve to the same four handle
        // images. Any other option falls through to the drawn thumbnail.
        var image = option switch
        {
            "Profile handle · design 1" => "profile-silver.png",
            "Profile handle · design 2" => "profile-black.png",
            "Edge handle · design 1" => "edge-gold.png",
            "Edge handle · design 2" => "edge-black.png",
            _ => null
        } ?? option switch
        {
            "Profile handle · silver" => "profile-silver.png",
            "Profile handle · black" => "profile-black.png",
            "Edge handle · gold" => "edge-gold.png",
            "Edge handle · black" => "edge-black.png",
            _ => null
        };
        if (image is not null)
        {
            var generated = new BitmapImage();
            generated.BeginInit();
            // The image is loaded as a resource from another assembly through a pack URI.
            generated.UriSource = new System.Uri($"pack://application:,,,/Console3D;component/BuiltInLibrary/Handles/{image}");
            // OnLoad reads the whole image during EndInit, and Freeze makes the bitmap immutable
            // and shareable across threads.
            generated.CacheOption = BitmapCacheOption.OnLoad;
            generated.EndInit();
            generated.Freeze();
            return new Image
            {
                Source = generated,
                Height = 82,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 0, 5),
                ToolTip = option
            };
        }
        // The vector fallback draws on a 120×80 canvas with a panel rectangle at (20, 12), 80 wide
        // and 57 tall.
        var group = new DrawingGroup();
        using (var drawing = group.Open())
        {
            var ink = new Pen(new SolidColorBrush(Color.FromRgb(47, 72, 63)), 2);
            void Line(double x, double y, double x2, double y2) => drawing.DrawLine(ink, new Point(x, y), new Point(x2, y2));
            void Poly(Point[] points, Brush fill)
            {
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    // The figure is opened as filled and closed, so each polygon's last point
                    // joins back to the first.
                    context.BeginFigure(points[0], true, true);
                    context.PolyLineTo(points.Skip(1).ToArray(), true, false);
                }
                drawing.DrawGeometry(fill, ink, geometry);
            }
            var panelBrush = new SolidColorBrush(Color.FromRgb(224, 211, 187));
            var glassBrush = new SolidColorBrush(Color.FromRgb(173, 211, 213));
            drawing.DrawRectangle(new SolidColorBrush(Color.FromRgb(245, 244, 236)), null, new Rect(0, 0, 120, 80));
            drawing.DrawRectangle(panelBrush, ink, new Rect(20, 12, 80, 57));
            // Branches are tested in order and the first keyword found wins, so an option
            // containing both "Hinged" and "glass" gets the hinged drawing.
            if (option.Contains("Hinged")) { Line(60, 12, 60, 69); Poly([new(20, 12), new(47, 23), new(47, 77), new(20, 69)], panelBrush); Line(41, 40, 41, 53); }
            else if (option.Contains("Bi-fold")) { Line(20, 42, 100, 42); Poly([new(20, 12), new(100, 12), new(108, 30), new(28, 30)], panelBrush); Poly([new(28, 30), new(108, 30), new(100, 48), new(20, 48)], panelBrush); Line(23, 58, 35, 33); Line(97, 58, 91, 33); }
            else if (option.Contains("Hydraulic")) { Poly([new(20, 12), new(100, 12), new(109, 36), new(29, 36)], panelBrush); Line(24, 60, 34, 34); Line(96, 60, 94, 34); }
            else if (option.Contains("glass"))
            {
                drawing.DrawRectangle(glassBrush, ink, new Rect(27, 19, 66, 43));
                // Fluted glass gets vertical lines at x = 32, 38, … 92, which is 11 lines.
                if (option.Contains("Fluted")) for (int x = 32; x < 93; x += 6) Line(x, 20, x, 61);
                else if (option.Contains("Frosted")) drawing.DrawRectangle(new SolidColorBrush(Color.FromArgb(150, 235, 240, 238)), null, new Rect(28, 20, 64, 41));
                else { Line(34, 52, 55, 29); Line(63, 52, 83, 30); }
            }
            else if (option.Contains("Profile")) { Line(23, 16, 97, 16); Line(23, 20, 97, 20); }
            else if (option.Contains("Handleless")) { Line(20, 22, 100, 22); drawing.DrawRectangle(System.Windows.Media.Brushes.DarkSlateGray, null, new Rect(25, 19, 70, 4)); }
            else { Line(60, 12, 60, 69); if (option.Contains("Standard")) { Line(52, 35, 52, 52); Line(68, 35, 68, 52); } }
        }
        group.Freeze();
        return new Image { Source = new DrawingImage(group), Height = 65, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 0, 5) };
    }
}

/// <summary>Compact one-of-several visual choice with text labels.</summary>
public sealed class PictureChoice : StackPanel
{
    private readonly List<ToggleButton> cards = [];
    private bool changing;
    public string Selected { get; private set; }
    public event Action<string>? Changed;

    public PictureChoice(string label, string[] options, string selected, Func<string, Image>? thumbnail = null)
    {
        // A preselected value missing from the options falls back to the first option, so an empty
        // options array fails at options[0].
        Selected = options.Contains(selected) ? selected : options[0];
        Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(3, 12, 0, 5) });
        var grid = new UniformGrid { Columns = 2 };
        Children.Add(grid);
        foreach (var option in options)
        {
            // The tile's own TextBlock is replaced by the thumbnail stack below, so the selected
            // tile is marked only by its colours.
            var card = SelectionTiles.Create(option, option == Selected);
            var stack = new StackPanel();
            stack.Children.Add((thumbnail ?? SelectionTiles.Thumbnail)(option));
            stack.Children.Add(new TextBlock { Text = option, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 11 });
            card.Content = stack;
            cards.Add(card);
            grid.Children.Add(card);
            // A click has already toggled the clicked tile by the time this runs. The loop then
            // forces only that tile on, so clicking the selected tile leaves it selected and
            // Changed still fires.
            card.Click += (_, _) =>
            {
                // The flag stops a click from starting a nested update while the tiles are being
                // re-synced.
                if (changing) return;
                changing = true;
                Selected = option;
                foreach (var item in cards) item.IsChecked = (string)item.Tag == option;
                changing = false;
                // Subscribers are notified after the flag is cleared, so a handler can change the
                // selection again.
                Changed?.Invoke(option);
            };
        }
    }
}
