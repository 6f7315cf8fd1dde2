/*
 * A dialog that collects options for a kitchen addition and builds a LocalKitchenRequest from
 * them. A sink side partition hands the whole window to SinkPartitionDialog. Any other kind shows
 * fields prefilled from the selected scene object. Add applies the request with
 * KitchenAdditions.Create and closes only if that call succeeds; otherwise the exception text is
 * shown and the window stays open.
 */
namespace ElviTia;

public sealed class KitchenAdditionWindow : System.Windows.Window
{
    /// <summary>
    /// Set only on success, through the Add handler or the partition callback, so callers should
    /// read it only after a true DialogResult.
    /// </summary>
    public LocalKitchenRequest Request { get; private set; } = null!;

    public KitchenAdditionWindow(Scene scene, string id, string kind, string units)
    {
        // This branch returns before any field below is built, so the partition dialog supplies
        // all content and sets the result through its callback.
        if (kind == "Sink side partition")
        {
            SinkPartitionDialog.Build(this, scene, id, units,
                r => { Request = r; DialogResult = true; });
            return;
        }

        SceneObject[] hosts = KitchenAdditions.Hosts(scene, id, kind);
        bool cover = kind == "Chimney cover";
        double factor = OutputUnits.For(units).MillimetersPerUnit;
        Title = kind + "model";
        Width = 460;
        SizeToContent = System.Windows.SizeToContent.Height;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        var root = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
        Content = root;
        root.Children.Add(new System.Windows.Controls.TextBlock { Text = kind + "Design options", FontSize = 22 });
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = cover
                ? "Select the vertical duct. Side panels and front shutters conceal it; the hood, top and bottom remain open. Check appliance installation/service clearances before fabrication."
                : "Adds a shuttered loft above the selected window. Existing window and cabinets remain unchanged; ceiling or cabinet overlaps are blocked.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 8, 0, 12)
        });
        var facing = new System.Windows.Controls.ComboBox
        {
            ItemsSource = new[] { "+Y side", "−X side", "−Y side", "+X side" },
            SelectedIndex = 0
        };
        // A cover uses facing 0 for its bounds and later takes its facing from the combo. A loft
        // takes the facing of the window wall, read from the scene.
        double automaticFacing = cover ? 0 : KitchenAdditions.WindowFacing(scene, id);
        if (cover)
        {
            root.Children.Add(new System.Windows.Controls.TextBlock { Text = "Cabinet front faces" });
            root.Children.Add(facing);
        }
        else
            root.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Automatic alignment · follows the window wall, shutters face into the room",
                TextWrapping = System.Windows.TextWrapping.Wrap
            });

        // Width is the bounds span with a floor of 200: bounds of 300 and 1100 give 800, and a
        // 120-wide span gives 200.
        double[] bounds = KitchenAdditions.Bounds(hosts, automaticFacing);
        // For a cover these fields are disabled with hidden labels, and their boxes are also
        // collapsed below, so only the gap stays editable.
        System.Windows.Controls.TextBox width = AddDimensionField("Loft width", System.Math.Max(200, bounds[1] - bounds[0]), !cover);
        System.Windows.Controls.TextBox height = AddDimensionField("Loft height", 450, !cover);
        System.Windows.Controls.TextBox depth = AddDimensionField("Loft depth", 350, !cover);
        System.Windows.Controls.TextBox gap = AddDimensionField(
            cover ? "Duct surround gap (visual fit)" : "Gap above window", 50);
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Number of shutters",
            Margin = new System.Windows.Thickness(0, 8, 0, 3)
        });
        // Index 1 makes two shutters the default.
        var doors = new System.Windows.Controls.ComboBox
        {
            ItemsSource = new[] { 1, 2, 3, 4, 5, 6 },
            SelectedIndex = 1
        };
        root.Children.Add(doors);
        if (cover)
        {
            width.Visibility = height.Visibility = depth.Visibility = System.Windows.Visibility.Collapsed;
            root.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Cover size follows the duct and surround gap.", Margin = new System.Windows.Thickness(0, 5, 0, 0)
            });
        }
        var error = new System.Windows.Controls.TextBlock
        {
            Foreground = System.Windows.Media.Brushes.DarkRed,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 10, 0, 8)
        };
        root.Children.Add(error);
        var add = new System.Windows.Controls.Button { Content = "Add", Padding = new System.Windows.Thickness(12, 8, 12, 8) };
        root.Children.Add(add);
        root.Children.Add(new System.Windows.Controls.Button { Content = "Cancel", IsCancel = true });
        add.Click += (_, _) =>
        {
            try
            {
                var request = new LocalKitchenRequest
                {
                    Addition = kind, Design = kind, FrontId = id,
                    AutoWindowFacing = !cover, Facing = cover ? facing.SelectedIndex * 90 : automaticFacing,
                    Width = cover ? 200 : ReadMillimeters(width), Height = cover ? 450 : ReadMillimeters(height), Depth = cover ? 350 : ReadMillimeters(depth),
                    Gap = ReadMillimeters(gap), Count = (int)doors.SelectedItem!
                };
                // Create runs before Request and DialogResult are set, so a throw leaves both
                // untouched and the window open.
                KitchenAdditions.Create(scene, request);
                Request = request;  DialogResult = true;
            }
            catch (System.Exception exception) { error.Text = ProjectUnitText.Convert(exception.Message, units); }
        };
        // Fields show millimetre defaults in the user's units and are added in call order, which
        // sets their order on screen.
        System.Windows.Controls.TextBox AddDimensionField(string label, double mm, bool enabled = true)
        {
            root.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = label + " (" + DimensionDisplay.UnitLabel(units) + ")",
                Visibility = enabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed,
                Margin = new System.Windows.Thickness(0, 8, 0, 3)
            });
            var box = new System.Windows.Controls.TextBox { Text = DimensionDisplay.FromMillimeters(mm, units), IsEnabled = enabled };
            root.Children.Add(box);
            return box;
        }
        double ReadMillimeters(System.Windows.Controls.TextBox box)
        {
            // Text that cannot be parsed becomes an exception that the Add handler catches and
            // shows. A parsed value is scaled by the factor from OutputUnits.
            double? value = RoomSetup.ParseHeight(box.Text, units, "Kitchen dimension");
            if (value == null) throw new System.IO.IOException("Enter a dimension.");
            return value.Value * factor;
        }
    }
}
