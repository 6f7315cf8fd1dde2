/*
 * Keeps a project's list of reference images linked to named furniture groups, and shows it as a
 * WPF panel of rows, each with a thumbnail, an enable checkbox and Remove and Replace buttons. The
 * list is read through SavedDesignReferences. Each edit goes through Save, which merges in entries
 * written by other panels before writing the JSON file, and then through Refresh, which
 * re-resolves groups against the current run's scene and rebuilds the rows. Images reloads the
 * list from disk and returns the enabled, unremoved entries as RenderImage values. Entries are
 * matched by the pair GroupKey and Path rather than by instance, because the list can be replaced
 * under rows that still hold older objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElviTia;

/// <summary>
/// One linked image. Path is relative to the project and Ids lists the scene objects it applies to.
/// Removed marks a soft delete, and such entries stay in the saved list with Enabled false.
/// </summary>
public sealed class ObjectRenderReference {
    public bool Removed { get; set; }
    public string WallFaceId { get; set; } = "";
    public string GroupKey { get; set; } = "";
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public string[] Ids { get; set; } = [];
    public bool Enabled { get; set; } = true;
}

public sealed class ObjectReferencePanel : StackPanel {
    readonly Project project;
    readonly List<ObjectRenderReference> refs;
    /// <summary>
    /// Holds the GroupKey|Path keys of each entry this panel last loaded or saved. Save uses them
    /// to tell an entry this panel dropped or re-pathed from one another panel added since.
    /// </summary>
    readonly HashSet<string> knownReferenceKeys = [];
    readonly StackPanel rows = new();
    const string FileName = "Renders/ChatGPT/object-references.json";
    /// <summary>
    /// Scene cached by ResolveGroups, together with the stamp string it was read at.
    /// </summary>
    Scene groupScene;
    string groupStamp = "";

    public event Action Changed;

    public ObjectReferencePanel(Project p, bool showHeading = true) {
        project = p;
        refs = SavedDesignReferences.Load(p);
        foreach (var reference in refs) knownReferenceKeys.Add(reference.GroupKey + "|" + reference.Path);
        if (showHeading)
            Children.Add(new TextBlock {
                Text = "Linked references", TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,12,0,4)
            });
        var b = new Button {
            Content = "+ Link reference",
            Padding = new Thickness(8)
        };
        Children.Add(b);
        Children.Add(rows);
        // Failures from Add, such as a model without groups or an oversized image, are shown in a
        // message box instead of escaping the click handler.
        b.Click += (_, _) => {
            try { Add(); }
            catch (Exception ex) {
                ThemedMessageBox.Show(Window.GetWindow(this), ex.Message,
                    "Object references", MessageBoxButton.OK, MessageBoxImage.None);
            }
        };
        Refresh();
    }

    void ResolveGroups() {
        string current = project.Resolve(project.CurrentRun + "/scene.json");
        if (!File.Exists(current)) return;
        // The stamp joins the scene path with its WorkingModel stamp, so a new run or a changed
        // scene file both force a re-read. If no scene file exists, the entries are left
        // unresolved.
        string stamp = current + WorkingModel.Stamp(current);
        if (stamp != groupStamp) { groupScene = PreviewCameras.ReadScene(project, project.CurrentRun); groupStamp = stamp; }
        if (groupScene == null) return;
        // Comparing the JSON before and after Resolve writes the file only when resolving changed
        // an entry, so a plain refresh does not rewrite it.
        string before = Json.Encode(refs);
        ReferenceGroups.Resolve(groupScene, refs);
        if (Json.Encode(refs) != before)
            Json.Save(project.Resolve(FileName), refs);
    }

    void Save() {
        // Keep references saved deliberately in any other chat tab, even
        // after this open (idle) tab has loaded an older set.
        foreach (var other in SavedDesignReferences.Load(project))
            if (!knownReferenceKeys.Contains(other.GroupKey + "|" + other.Path) &&
                !refs.Any(r => r.GroupKey == other.GroupKey && r.Path == other.Path))
                refs.Add(other);
        Json.Save(project.Resolve(FileName), refs);
        // Known keys are rebuilt from the list just written, so the next Save compares against
        // what this panel last saved.
        knownReferenceKeys.Clear(); foreach (var saved in refs) knownReferenceKeys.Add(saved.GroupKey + "|" + saved.Path);
        Changed?.Invoke();
    }

    void Add() {
        var groups = ReferenceGroups.Build(PreviewCameras.ReadScene(project, project.CurrentRun));
        if (groups.Count == 0) throw new IOException("No named furniture groups are available in this model.");
        var dialog = new Window { Owner = Window.GetWindow(this), Title = "Choose the object for this final reference", Width = 720, Height = 220, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(18) };
        dialog.Content = panel;
        panel.Children.Add(new TextBlock { Text = "Choose a room and furniture type. All its parts share this reference only in that room.", TextWrapping = TextWrapping.Wrap });
        var choice = new ComboBox { ItemsSource = groups, DisplayMemberPath = nameof(ObjectGroup.Name), SelectedIndex = 0, Margin = new Thickness(0,14,0,14) };
        panel.Children.Add(choice);
        var next = new Button { Content = "Choose reference image…", Padding = new Thickness(10) };
        panel.Children.Add(next);
        // The dialog closes with true only while a group is selected. Any other way of closing it
        // makes Add return without changes.
        next.Click += (_, _) => { dialog.DialogResult = choice.SelectedItem is ObjectGroup; };
        if (DialogLayout.Show(dialog) != true || choice.SelectedItem is not ObjectGroup group) return;
        var picker = new Microsoft.Win32.OpenFileDialog { Filter = "Reference image|*.png;*.jpg;*.jpeg;*.webp" };
        if (picker.ShowDialog(Window.GetWindow(this)) != true) return;
        // The limit is 20 * 1024 * 1024 = 20,971,520 bytes, and an empty file is rejected too.
        if (new FileInfo(picker.FileName).Length is < 1 or > 20 * 1024 * 1024)
            throw new IOException("Choose an image up to 20 MB.");
        // Each copy gets its own folder named by a 32-hex-digit GUID, so two images with the same
        // file name never overwrite each other.
        string relative = "References/FinalObjects/" + Guid.NewGuid().ToString("N") + "/" +
            Path.GetFileName(picker.FileName);
        Directory.CreateDirectory(Path.GetDirectoryName(project.Resolve(relative)));
        File.Copy(picker.FileName, project.Resolve(relative));
        refs.Add(new ObjectRenderReference { Path = relative, Name = group.Name, Ids = group.ObjectIds, GroupKey = group.Tag });
        Save(); Refresh();
    }

    /// <summary>
    /// Rows keep the instance they were built with, but Images replaces the list with freshly
    /// loaded objects. Looking up by GroupKey and Path finds the live entry, and null means the
    /// entry is no longer in the list.
    /// </summary>
    ObjectRenderReference Current(ObjectRenderReference item) =>
        refs.FirstOrDefault(r => r.GroupKey == item.GroupKey && r.Path == item.Path);

    void RemoveReference(ObjectRenderReference item) {
        var current = Current(item); if (current == null) return;
        // Removal is soft: the entry stays in refs and in the file, which keeps Save's merge from
        // re-adding it from disk, and Refresh stops showing it.
        current.Removed = true; current.Enabled = false;
        Save(); Refresh();
    }

    void ChooseReplacement(ObjectRenderReference item) {
        try {
            var picker = new Microsoft.Win32.OpenFileDialog {
                Title = "Choose a new reference for " + item.Name,
                Filter = "Reference image|*.png;*.jpg;*.jpeg;*.webp",
                CheckFileExists = true
            };
            if (picker.ShowDialog(Window.GetWindow(this)) != true) return;
            ReplaceReference(item, picker.FileName);
        } catch (Exception ex) {
            ThemedMessageBox.Show(Window.GetWindow(this), ex.Message, "Replace reference",
                MessageBoxButton.OK, MessageBoxImage.None);
        }
    }

    void ReplaceReference(ObjectRenderReference item, string source) {
        var r = Current(item);
        // A soft-removed entry cannot be revived by replacing it; it has to be linked anew.
        if (r == null || r.Removed) throw new IOException("This reference was removed. Link a new reference to the object.");
        if (!ChatGptRender.IsImage(source) || !File.Exists(source) || new FileInfo(source).Length is < 1 or > 20*1024*1024)
            throw new IOException("Choose a PNG, JPG or WebP image up to 20 MB.");
        string relative = "References/FinalObjects/" + Guid.NewGuid().ToString("N") + "/" + Path.GetFileName(source);
        Directory.CreateDirectory(Path.GetDirectoryName(project.Resolve(relative)));
        File.Copy(source, project.Resolve(relative));
        // Only Path changes, so Name, GroupKey and Ids stay tied to the same objects. The entry is
        // re-enabled even if it was unchecked, and this method leaves the previous copy on disk.
        r.Path = relative; r.Enabled = true; Save(); Refresh();
    }

    void SetReferenceEnabled(ObjectRenderReference item, bool enabled) {
        var current = Current(item);
        if (current == null || current.Removed) return;
        current.Enabled = enabled;
        // The rows are not rebuilt here, since the clicked checkbox already shows the new state.
        Save();
    }

    void Refresh() {
        // Groups are resolved before the rows are built, so names and ids shown match the current
        // scene.
        ResolveGroups();
        rows.Children.Clear();
        foreach (var r in refs.Where(r => !r.Removed)) {
            var row = new Grid {
                Margin = new Thickness(0,4,0,4),
                MinHeight = 72
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var thumbnail = new Border { Width = 68, Height = 68, CornerRadius = new CornerRadius(5), Background = new SolidColorBrush(Color.FromRgb(242,244,240)), VerticalAlignment = VerticalAlignment.Top, ToolTip = r.Name };
            row.Children.Add(thumbnail);
            try {
                var image = new BitmapImage();
                image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
                // OnLoad reads the whole file during EndInit, so the image file is not kept open.
                // Decoding at 136 pixels is twice the 68-unit box, and Freeze makes the bitmap
                // immutable. A missing or unreadable file lands in the catch and shows No preview.
                image.DecodePixelWidth = 136; image.UriSource = new Uri(project.Resolve(r.Path)); image.EndInit(); image.Freeze();
                thumbnail.Child = new Image { Source = image, Stretch = Stretch.Uniform };
            } catch { thumbnail.Child = new TextBlock { Text = "No preview", FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }; }
            var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(copy, 1); row.Children.Add(copy);
            string label = r.Name;
            // A trailing bracketed suffix is dropped from the visible label but kept in the
            // tooltip. "Sofa [Kitchen]" shows as "Sofa", while "Sofa [Kitchen" stays whole because
            // it does not end with "]".
            int suffix = label.LastIndexOf(" [", StringComparison.Ordinal);
            if (suffix >= 0 && label.EndsWith("]", StringComparison.Ordinal)) label = label[..suffix];
            var checkBox = new CheckBox { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, MaxHeight = 34, TextTrimming = TextTrimming.CharacterEllipsis }, IsChecked = r.Enabled, ToolTip = r.Name + "\n" + string.Join(", ", r.Ids), HorizontalContentAlignment = HorizontalAlignment.Stretch };
            copy.Children.Add(checkBox);
            var actions = new WrapPanel { Margin = new Thickness(0,5,0,0) };
            var remove = new Button { Content = "Remove", Padding = new Thickness(8,4,8,4), Margin = new Thickness(0,0,5,0) };
            var replace = new Button { Content = "Replace", Padding = new Thickness(8,4,8,4), ToolTip = "Replace this image; keep the same linked objects" };
            actions.Children.Add(remove); actions.Children.Add(replace);
            copy.Children.Add(actions);
            remove.Click += (_, _) => RemoveReference(r);
            replace.Click += (_, _) => ChooseReplacement(r);
            // The handlers are attached after IsChecked is set in the initializer, so building a
            // row does not trigger a save.
            checkBox.Checked += (_, _) => SetReferenceEnabled(r, true);
            checkBox.Unchecked += (_, _) => SetReferenceEnabled(r, false);
            rows.Children.Add(row);
        }
    }

    public List<RenderImage> Images() {
        var saved = SavedDesignReferences.Load(project);
        // Reloads from disk and replaces this panel's list, so references changed in other panels
        // are used. The rows on screen are not rebuilt and keep their old instances.
        refs.Clear(); refs.AddRange(saved);
        knownReferenceKeys.Clear(); foreach (var saved_ref in refs) knownReferenceKeys.Add(saved_ref.GroupKey + "|" + saved_ref.Path);
        ResolveGroups();
        return refs.Where(r => r.Enabled && !r.Removed)
            .Select(r => new RenderImage(project.Resolve(r.Path), "Object reference",
                Path.GetFileName(r.Path), r.Name, r.Ids, r.WallFaceId)).ToList();
    }
}
