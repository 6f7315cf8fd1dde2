/*
 * Dialog that asks for a new depth for one or more lofts and returns it as a LocalKitchenRequest.
 * It shows the first selected loft's measured depth in the chosen units and offers 12, 18 and 24
 * inch presets. On Apply it runs the whole batch edit once, so any error appears before the dialog
 * closes; the caller reads Request after a true DialogResult.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Media;
namespace ElviTia;

public sealed class LoftDepthWindow : Window
{
    public LocalKitchenRequest? Request { get; private set; }

    public LoftDepthWindow(Scene scene, string id, string units) : this(scene, [id], units) { }

    public LoftDepthWindow(Scene scene, string[] selected, string units)
    {
        // One id per assembly; the first loft's measured depth is shown and prefilled even when
        // several lofts are selected.
        var ids = LoftDepthBatch.Representatives(scene, selected);
        var id = ids[0];
        var g = LoftDepthEdit.Measure(scene, id);
        // Depths are held in millimetres and divided by this factor for display.
        var factor = OutputUnits.For(units).MillimetersPerUnit;
        Title = "Change loft depth"; Width = 440; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new Thickness(20) }; Content = root;
        root.Children.Add(new TextBlock { Text = "Loft depth", FontSize = 22 });
        root.Children.Add(new TextBlock { Text = ids.Length == 1 ? $"Current depth: {g.Depth / factor:0.00} {units}" : $"{ids.Length} loft assemblies selected · apply the same depth to all", Margin = new Thickness(0, 10, 0, 8) });
        root.Children.Add(new TextBlock { Text = "Choose a depth or enter your own. Back edge, width, height and panel thickness stay unchanged; shutters and handles move with the front.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        var presets = new WrapPanel(); root.Children.Add(presets);
        var input = new TextBox { Text = (g.Depth / factor).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), Margin = new Thickness(0, 6, 0, 6) };
        foreach (var inches in new[] { 12, 18, 24 })
        {
            var b = new Button { Content = ProjectUnitText.Length(inches * 25.4, units), Margin = new Thickness(3) };
            // Preset inches become millimetres (18 in = 457.2 mm) and then display units; the
            // invariant culture writes a dot as decimal point.
            b.Click += (_, _) => input.Text = (inches * 25.4 / factor).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            presets.Children.Add(b);
        }
        root.Children.Add(new TextBlock { Text = "New body depth (" + units + ")" }); root.Children.Add(input);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed, Margin = new Thickness(0, 6, 0, 8) }; root.Children.Add(error);
        var apply = new Button { Content = "Apply depth", Padding = new Thickness(12, 8, 12, 8) }; root.Children.Add(apply);
        root.Children.Add(new Button { Content = "Cancel", IsCancel = true });
        apply.Click += (_, _) => {
            try {
                var display = LocalKitchenWindow.ParseDepth(input.Text, units);
                var request = new LocalKitchenRequest { FrontId = id, LoftIds = ids, Design = "Change loft depth", LoftDepthOnly = true, Depth = display * factor };
                // The result is discarded; this call only proves that the edit succeeds, and an
                // exception leaves Request unset and the dialog open.
                LoftDepthBatch.Create(scene, request);
                Request = request;
                DialogResult = true;
            } catch (Exception ex) { error.Text = ProjectUnitText.Convert(ex.Message, units); }
        };
    }
}
