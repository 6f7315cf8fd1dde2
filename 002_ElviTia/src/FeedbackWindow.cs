/*
 * Collects up to 8000 characters of feedback. On save, it writes the text with the installed
 * version and the signed-in email, or "not signed in", to a text file in the local feedback
 * folder. It then opens Explorer with that file selected and closes the dialog.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ElviTia;

/// <summary>
/// Collects a feedback note with the app version and account, and saves it under
/// %LOCALAPPDATA%\ElviTia\Feedback for sending to support.
/// </summary>
public sealed class FeedbackWindow : Window
{
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElviTia", "Feedback");

    public FeedbackWindow()
    {
        Title = "Send feedback"; Width = 520; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock { Text = "What worked, what did not, and what should change?", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        var text = new TextBox { Height = 160, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 8000 };
        root.Children.Add(text);
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var save = new Button { Content = "Save feedback", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        save.Click += (_, _) =>
        {
            // Empty or whitespace-only text shows a prompt and writes nothing.
            if (string.IsNullOrWhiteSpace(text.Text)) { message.Text = "Write your feedback first."; return; }
            Directory.CreateDirectory(Folder);
            // The file name is the local time to the second, in yyyyMMdd-HHmmss form.
            var file = Path.Combine(Folder, DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            File.WriteAllText(file, $"ElviTia v{SoftwareUpdates.Installed.ToString(3)}\nAccount: {CustomerAccount.Email ?? "not signed in"}\n\n{text.Text.Trim()}\n");
            // The /select argument opens the folder with the new file highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe") { Arguments = $"/select,\"{file}\"", UseShellExecute = true });
            // Closes the dialog only after both the write and the Explorer launch have run.
            DialogResult = true;
        };
        root.Children.Add(save); root.Children.Add(message);
        Content = root;
    }
}
