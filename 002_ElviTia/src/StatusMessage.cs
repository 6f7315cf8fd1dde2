using System.Windows.Controls;

namespace ElviTia;

/// <summary>Writes progress, a needed user action or a failure to a window's status line.</summary>
public static class StatusMessage
{
    public static void Action(TextBlock status, string text) => status.Text = text;
    /// <summary>Shows the innermost message, so a wrapped failure reads as its cause.</summary>
    public static void Error(TextBlock status, Exception error) => status.Text = error.GetBaseException().Message;
}
