/*
 * Builds a dialog where the user picks a room, room type, one of ten ceiling designs, fan and
 * light counts, a ceiling drop and an optional dining tabletop for a pendant. Local functions
 * share the window's controls and the captured `selected` design index. Changing the room resets
 * defaults, changing the type rebuilds the gallery, and editing the drop rechecks contacts. On
 * Apply, the request is built, passed to LocalCeilingLibrary.Create, and stored in Request before
 * the dialog closes with a true result.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElviTia;

public sealed class CeilingDesignWindow : Window
{
    public LocalKitchenRequest? Request { get; private set; }

    public CeilingDesignWindow(Scene scene, string units)
    {
        // Fails before any UI is built, because the room combo and BuildRequest both need at least
        // one room.
        if (scene.Rooms.Count == 0)
        {
            throw new IOException("This model has no saved room boundaries. Room dimensions are required for ceiling design.");
        }

        Title = "Ceiling design";
        Width = 760;
        Height = 780;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new Thickness(20) };
        var scroll = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;
        root.Children.Add(new TextBlock { Text = "Ceiling designs", FontSize = 24 });
        root.Children.Add(new TextBlock
        {
            Text = "Existing ceiling slab stays. New panels avoid detected tall objects; applying again replaces only this library's design for the selected room.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8)
        });
        var room = AddLabeledCombo("Room", scene.Rooms.Cast<object>().ToArray());
        room.DisplayMemberPath = "Name";
        var type = AddLabeledCombo("Room type", LocalCeilingLibrary.RoomTypes.Cast<object>().ToArray());
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 6) };
        root.Children.Add(info);
        var gallery = new WrapPanel();
        root.Children.Add(gallery);
        var selected = 0;
        var fans = AddLabeledCombo("Fans", new object[] { 0, 1, 2 }); fans.SelectedIndex = 1;
        var lights = AddLabeledCombo("Lights (automatic starting count follows room area)", Enumerable.Range(0, 17).Cast<object>().ToArray());
        var factor = OutputUnits.For(units).MillimetersPerUnit;
        root.Children.Add(new TextBlock { Text = "Ceiling drop (" + DimensionDisplay.UnitLabel(units) + ")", Margin = new Thickness(0, 8, 0, 4) });
        var drop = new TextBox { Text = DimensionDisplay.FromMillimeters(120, units) };
        root.Children.Add(drop);
        // A tabletop must mention dining (or "dinning") in its label or assembly name, and its
        // label must also match a table-top pattern.
        var tables = scene.Objects.Where(o => System.Text.RegularExpressions.Regex.IsMatch(o.Label + " " + o.AssemblyName, "dining|dinning", System.Text.RegularExpressions.RegexOptions.IgnoreCase) && System.Text.RegularExpressions.Regex.IsMatch(o.Label, "table.*top|tabletop|dining table", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToArray();
        var table = AddLabeledCombo("Pendant above dining tabletop (optional)", new object[] { "None" }.Concat(tables.Cast<object>()).ToArray());
        // The items are replaced with display strings, so index 0 is "None" and index k refers to
        // tables[k - 1], which BuildRequest relies on.
        table.DisplayMemberPath = "DisplayLabel"; table.DisplayMemberPath = ""; table.ItemsSource = new[] { "None" }.Concat(tables.Select(o => o.DisplayLabel)).ToArray(); table.SelectedIndex = 0;
        var error = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 8) };
        root.Children.Add(error);
        var buttons = new WrapPanel();
        root.Children.Add(buttons);
        var apply = new Button { Content = "Apply ceiling", Padding = new Thickness(14, 8, 14, 8) };
        buttons.Children.Add(apply);
        buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true });
        ComboBox AddLabeledCombo(string label, object[] values)
        {
            root.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 7, 0, 4) });
            var selector = new ComboBox { ItemsSource = values, SelectedIndex = 0 };
            root.Children.Add(selector);
            return selector;
        }
        // Any cast or parse failure here throws to the caller; both UpdateContacts and the Apply
        // handler catch it.
        CeilingRequest BuildRequest() => new()
        {
            RoomId = ((CameraRoom)room.SelectedItem).Id,
            RoomType = (string)type.SelectedItem,
            Design = selected,
            Fans = (int)fans.SelectedItem,
            Lights = (int)lights.SelectedItem,
            Drop = (RoomSetup.ParseHeight(drop.Text, units, "Ceiling drop") ?? throw new InvalidDataException("Enter ceiling drop.")) * factor,
            TableId = table.SelectedIndex > 0 ? tables[table.SelectedIndex - 1].Id : ""
        };
        void UpdateContacts()
        {
            try
            {
                var r = BuildRequest();
                var contacts = LocalCeilingLibrary.Contacts(scene, r);
                // Each contact is named by its assembly name, or by its label when the assembly
                // name is empty, with repeated names removed.
                info.Text = "Ceiling / drop-zone contacts: " + (contacts.Length == 0 ? "none" : string.Join(", ", contacts.Select(o => o.AssemblyName.Length == 0 ? o.Label : o.AssemblyName).Distinct())) + ". A " + ProjectUnitText.Length(50, units) + " plan gap is left around them.";
            }
            catch
            {
                info.Text = "Enter a valid ceiling drop to check contacts.";
            }
        }
        void RebuildGallery()
        {
            // Resetting to design 0 matches the thick border given to the first button below.
            selected = 0;
            gallery.Children.Clear();
            var typeIndex = type.SelectedIndex;
            for (var i = 0; i < 10; i++)
            {
                // The loop variable is copied so each click handler keeps its own design index
                // instead of sharing the for-loop variable.
                var index = i;
                var panel = new StackPanel();
                panel.Children.Add(Thumbnail(index));
                // Expects LocalCeilingLibrary.Names to hold at least ten names for every room type
                // index.
                panel.Children.Add(new TextBlock { Text = LocalCeilingLibrary.Names[typeIndex][i], TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
                var button = new Button { Content = panel, Width = 130, Height = 140, Margin = new Thickness(3), BorderThickness = new Thickness(i == 0 ? 3 : 1) };
                gallery.Children.Add(button);
                button.Click += (_, _) => { selected = index; foreach (Button b in gallery.Children) b.BorderThickness = new Thickness(1); button.BorderThickness = new Thickness(3); };
            }
        }
        void ApplyRoomDefaults()
        {
            var selectedRoom = (CameraRoom)room.SelectedItem;
            // Width times depth divided by 6,000,000, rounded up and clamped to 4–12; for example,
            // 5000 × 6000 gives 5 lights, and 3000 × 4000 gives 2, which is raised to 4.
            lights.SelectedIndex = Math.Clamp((int)Math.Ceiling(selectedRoom.Width * selectedRoom.Depth / 6_000_000), 4, 12);
            // A room name containing "kitchen" selects type 0, then "bed" selects 1, and anything
            // else selects 2; when the index changes, this fires the type handler and rebuilds the
            // gallery.
            type.SelectedIndex = selectedRoom.Name.Contains("kitchen", StringComparison.OrdinalIgnoreCase) ? 0 : selectedRoom.Name.Contains("bed", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
            UpdateContacts();
        }
        room.SelectionChanged += (_, _) => ApplyRoomDefaults();
        type.SelectionChanged += (_, _) => RebuildGallery();
        drop.TextChanged += (_, _) => UpdateContacts();
        // Handlers are attached first, so the type change made inside ApplyRoomDefaults also
        // rebuilds the gallery.
        RebuildGallery(); ApplyRoomDefaults();
        apply.Click += (_, __) =>
        {
            try
            {
                // Only the text after the first dot is checked; for example, "12.345" has three
                // decimals and is rejected.
                if (drop.Text.Contains('.') && drop.Text.Split('.')[1].Length > 2)
                {
                    throw new IOException("Use at most two decimal places.");
                }

                var details = BuildRequest();
                LocalCeilingLibrary.Create(scene, details);
                // Request is set only after Create returns, so a failed apply leaves it null and
                // keeps the window open with the message shown.
                Request = new LocalKitchenRequest { Ceiling = details, Design = details.RoomType + " / " + LocalCeilingLibrary.Names[type.SelectedIndex][selected] };
                DialogResult = true;
            }
            catch (Exception exception) { error.Text = ProjectUnitText.Convert(exception.Message, units); }
        };
    }

    /// <summary>
    /// Draws a 105 × 82 preview of design `index` from filled boxes; indexes outside 0–9 give an
    /// empty canvas.
    /// </summary>
    public static Canvas Thumbnail(int index)
    {
        var canvas = new Canvas { Width = 105, Height = 82, Background = Brushes.Beige };
        void Box(double x, double y, double w, double h)
        {
            var rect = new System.Windows.Shapes.Rectangle { Width = w, Height = h, Fill = Brushes.WhiteSmoke, Stroke = Brushes.DarkSlateGray, StrokeThickness = 1 };
            Canvas.SetLeft(rect, x); Canvas.SetTop(rect, y); canvas.Children.Add(rect);
        }
        // Draws four 6-unit-thick bars inset by `inset`; for example, Ring(4) puts the top bar at
        // (4,4) with width 97 and the right bar at x = 95.
        void Ring(double inset)
        {
            Box(inset, inset, 105 - 2 * inset, 6); Box(inset, 76 - inset, 105 - 2 * inset, 6);
            Box(inset, inset, 6, 82 - 2 * inset); Box(99 - inset, inset, 6, 82 - 2 * inset);
        }
        switch (index)
        {
            case 0: Box(4, 4, 97, 74); break;
            case 1: Ring(4); break;
            case 2: Ring(3); Ring(17); break;
            case 3: for (var i = 0; i < 3; i++) Box(22 + i * 26, 4, 7, 74); break;
            case 4: Box(4, 36, 97, 9); Box(48, 4, 9, 74); break;
            case 5: Box(22, 18, 61, 46); break;
            case 6: Box(15, 16, 30, 50); Box(60, 16, 30, 50); break;
            case 7: Ring(4); Ring(25); break;
            case 8: Ring(4); Box(35, 4, 5, 74); Box(65, 4, 5, 74); Box(4, 38, 97, 5); break;
            case 9: Ring(4); Box(22, 25, 61, 32); break;
        }
        return canvas;
    }
}
