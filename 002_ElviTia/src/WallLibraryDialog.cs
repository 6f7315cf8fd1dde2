/*
 * A modal picker. Add creates the suggested wall item in the scene and then closes with a true
 * result. The custom button also closes with true but leaves Request unset, so callers must check
 * Custom first. The face list starts on the entry whose Id equals faceId, or on the first entry
 * when none does, and SelectedFaceId follows later changes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ElviTia;

/// <summary>
/// Chooses a built-in wall item (or paneling) and the wall face for it; the item is placed at the
/// first free spot BuiltInWallLibrary suggests. "Describe a custom item" hands over to the modeling
/// AI instead.
/// </summary>
public sealed class WallLibraryDialog : Window
{
    public bool Custom { get; private set; }
    public WallLibraryRequest Request { get; private set; } = null!;
    public string SelectedFaceId { get; private set; }

    public WallLibraryDialog(Window owner, Scene scene, List<WallFace> faces, string faceId, bool paneling)
    {
        Owner = owner; SelectedFaceId = faceId;
        Title = paneling ? "Add paneling" : "Add wall items";
        Width = 480; Height = 520; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new DockPanel { Margin = new Thickness(16) };
        Content = panel;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);
        top.Children.Add(new TextBlock { Text = "Wall side / room" });
        var face = new ComboBox { ItemsSource = faces.Select(f => f.Id + " — " + f.Name).ToArray(), SelectedIndex = Math.Max(0, faces.FindIndex(f => f.Id == faceId)), Margin = new Thickness(0, 4, 0, 10) };
        face.SelectionChanged += (_, _) => SelectedFaceId = faces[face.SelectedIndex].Id;
        top.Children.Add(face);
        var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(bottom);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.Firebrick };
        DockPanel.SetDock(error, Dock.Bottom);
        panel.Children.Add(error);
        // Added last, the list fills whatever space the dock panel leaves. Paneling mode shows
        // only Louvers and Mural items; the other mode shows everything else.
        var items = new ListBox { ItemsSource = BuiltInWallLibrary.Items().Where(i => (i.Category is "Louvers" or "Mural") == paneling).ToList() };
        panel.Children.Add(items);
        var custom = new Button { Content = "Describe a custom item…", Margin = new Thickness(5) };
        custom.Click += (_, _) => { Custom = true; DialogResult = true; };
        var add = new Button { Content = "Add to modeling queue", IsDefault = true, Margin = new Thickness(5) };
        add.Click += (_, _) =>
        {
            try
            {
                // Any failure here, such as no selection or an exception from Suggest or Create,
                // is shown in the red text and keeps the dialog open.
                var item = items.SelectedItem as WallLibraryItem ?? throw new IOException("Choose an item.");
                Request = BuiltInWallLibrary.Suggest(scene, faces[face.SelectedIndex], item);
                // Create changes the scene before DialogResult is set, so the item is already in
                // the scene when the dialog returns.
                BuiltInWallLibrary.Create(scene, Request);
                DialogResult = true;
            }
            catch (Exception ex) { error.Text = ex.Message; }
        };
        bottom.Children.Add(custom); bottom.Children.Add(add);
    }
}
