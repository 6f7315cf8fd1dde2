using System.Windows;

namespace ElviTia;

public static class DialogLayout
{
    /// <summary>
    /// Shows the dialog modally, capped to the work area (32 px and 48 px margins, floors of 240 and
    /// 200) so tall or wide dialogs keep their buttons on screen. Returns ShowDialog's result.
    /// </summary>
    public static bool? Show(Window dialog)
    {
        Rect area = SystemParameters.WorkArea;
        dialog.MaxWidth = Math.Min(dialog.MaxWidth, Math.Max(240, area.Width - 32));
        dialog.MaxHeight = Math.Min(dialog.MaxHeight, Math.Max(200, area.Height - 48));
        return dialog.ShowDialog();
    }
}
