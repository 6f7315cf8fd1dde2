/*
 * Makes WPF tooltips open beside the mouse pointer. Install registers one class-wide handler for
 * the Opened event. Each time a tooltip opens, the handler records the pointer position relative
 * to the tooltip's target and supplies three candidate positions around it. WPF then uses the
 * first candidate that fits on screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ElviTia;

public static class TooltipPlacement
{
    private static bool installed;

    public static void Install()
    {
        // The guard keeps repeated calls from registering the handler twice.
        if (installed) return;
        installed = true;
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is not ToolTip tooltip || tooltip.PlacementTarget is not UIElement target) return;
            Point pointer = Mouse.GetPosition(target);
            tooltip.CustomPopupPlacementCallback = (size, _, _) =>
            [
                new CustomPopupPlacement(new Point(pointer.X + 36, pointer.Y - size.Height - 36), PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(new Point(pointer.X + 96, pointer.Y + 96), PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(new Point(pointer.X - size.Width - 48, pointer.Y - size.Height - 36), PopupPrimaryAxis.Horizontal)
            ];
            tooltip.Placement = PlacementMode.Custom;
        }));
    }
}
