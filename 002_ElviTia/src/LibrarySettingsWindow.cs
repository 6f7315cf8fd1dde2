/*
 * Builds a settings dialog in code that loads LibrarySettings once and lays out one labelled row
 * per folder, each with a text box and a Browse button that fills the box from a folder picker.
 * Edits stay in the boxes until Save. Save copies every trimmed box through its setter, stores the
 * AutoSelect check and then saves. Success closes the dialog with DialogResult true; a failure
 * shows its message and leaves the dialog open.
 */
using System.Windows;
using System.Windows.Controls;

namespace ElviTia;

/// <summary>
/// Model library settings: the model, texture and category folders LibrarySettings keeps, and
/// whether the AI may choose library models automatically.
/// </summary>
public sealed class LibrarySettingsWindow : Window
{
    public LibrarySettingsWindow()
    {
        Title = "Model library settings"; Width = 560; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var settings = LibrarySettings.Load();
        var root = new StackPanel { Margin = new Thickness(20) };
        // Pairs each row's box with the setter that writes it back; Save walks this list, so every
        // row added through Folder is saved.
        var folders = new List<(TextBox Box, Action<string> Set)>();
        void Folder(string label, string value, Action<string> set)
        {
            var box = new TextBox { Text = value };
            var browse = new Button { Content = "Browse…", Margin = new Thickness(6, 0, 0, 0) };
            // A cancelled picker leaves the box text unchanged.
            browse.Click += (_, _) => { var picker = new Microsoft.Win32.OpenFolderDialog { Title = label }; if (picker.ShowDialog(this) == true) box.Text = picker.FolderName; };
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 8) };
            // Browse must be added before the box and docked right, because the DockPanel's last
            // child fills the remaining space.
            DockPanel.SetDock(browse, Dock.Right); row.Children.Add(browse); row.Children.Add(box);
            root.Children.Add(new TextBlock { Text = label }); root.Children.Add(row);
            folders.Add((box, set));
        }
        Folder("SketchUp models", settings.SketchUpModels, v => settings.SketchUpModels = v);
        Folder("3ds Max models", settings.MaxModels, v => settings.MaxModels = v);
        Folder("Blender models", settings.BlenderModels, v => settings.BlenderModels = v);
        Folder("Textures", settings.Textures, v => settings.Textures = v);
        // A category with no saved folder shows an empty box; Save still sets its entry, to an
        // empty string if the box is left blank.
        foreach (var category in LibrarySettings.Categories)
            Folder(category + " models", settings.CategoryFolders.GetValueOrDefault(category, ""), v => settings.CategoryFolders[category] = v);
        var auto = new CheckBox { Content = "Let the AI choose library models automatically", IsChecked = settings.AutoSelect, Margin = new Thickness(0, 4, 0, 0) };
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var save = new Button { Content = "Save", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        save.Click += (_, _) =>
        {
            foreach (var (box, set) in folders) set(box.Text.Trim());
            settings.AutoSelect = auto.IsChecked == true;
            // Setting DialogResult closes a window opened with ShowDialog; if Save throws, the
            // window stays open with the error shown.
            try { settings.Save(); DialogResult = true; }
            catch (Exception ex) { message.Text = ex.Message; }
        };
        root.Children.Add(auto); root.Children.Add(save); root.Children.Add(message);
        Content = root;
    }
}
