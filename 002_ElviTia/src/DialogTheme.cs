using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace ElviTia;

/// <summary>The app's light green dialog look: surface, text and button colours.</summary>
public static class DialogTheme
{
    static readonly Brush Surface = Frozen(247, 250, 248), Text = Frozen(32, 58, 60), Muted = Frozen(83, 103, 95), Line = Frozen(203, 220, 210), Hover = Frozen(227, 238, 232);
    static bool installed;

    static SolidColorBrush Frozen(byte r, byte g, byte b) { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }

    /// <summary>
    /// Themes every owned window (a dialog) when it loads. A dialog without an owner calls Apply
    /// itself. Repeat calls are harmless.
    /// </summary>
    public static void Install()
    {
        if (installed) return;
        installed = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is Window { Owner: not null } window) Apply(window);
        }));
    }

    /// <summary>
    /// Values the window sets itself are kept, so a transparent or white dialog stays so. Buttons
    /// without their own style get the themed one.
    /// </summary>
    public static void Apply(Window window)
    {
        if (window.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue) window.Background = Surface;
        if (window.ReadLocalValue(Control.ForegroundProperty) == DependencyProperty.UnsetValue) window.Foreground = Text;
        if (window.ReadLocalValue(Control.FontFamilyProperty) == DependencyProperty.UnsetValue) window.FontFamily = new FontFamily("Segoe UI");
        if (window.Resources.Contains(typeof(Button))) return;
        var button = new Style(typeof(Button));
        button.Setters.Add(new Setter(Control.BackgroundProperty, Hover));
        button.Setters.Add(new Setter(Control.BorderBrushProperty, Line));
        button.Setters.Add(new Setter(Control.ForegroundProperty, Text));
        button.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 6, 12, 6)));
        window.Resources[typeof(Button)] = button;
    }

    /// <summary>A borderless round "×" button that only shows a background under the mouse.</summary>
    public static void StyleClose(Button close)
    {
        close.Template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\"><Border x:Name=\"b\" Background=\"Transparent\" CornerRadius=\"14\"><ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></Border><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"b\" Property=\"Background\" Value=\"#E3EEE8\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        close.Foreground = Muted;
        close.FontSize = 18;
        close.Cursor = Cursors.Hand;
    }
}
