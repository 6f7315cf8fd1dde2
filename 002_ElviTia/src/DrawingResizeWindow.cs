/*
 * Builds a modal dialog that resizes one scene object and returns the result as a kitchen request.
 * Current sizes come from DrawingModelResize.Size in millimetres and are shown in the chosen
 * units. Preview and Apply both turn the fields into a request and run LocalKitchenLibrary.Create
 * on the scene. Preview counts the parts that would change. Apply keeps the request and closes the
 * dialog only if Create does not throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ElviTia;

/// <summary>Bottom-left anchored drawing resize with optional linked-member scope and connected-neighbour width transactions.</summary>
public sealed class DrawingResizeWindow : Window
{
    public LocalKitchenRequest? Request { get; private set; }

    public DrawingResizeWindow(Scene scene, string id, string units)
    {
        Title = "Console 3D · Edit linked dimensions";
        Width = 470; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(22) }; Content = panel;
        // Single throws unless exactly one scene object has this id, so an unknown id fails the
        // dialog before it is shown.
        panel.Children.Add(new TextBlock { Text = scene.Objects.Single(o => o.Id == id).DisplayLabel, FontSize = 20, TextWrapping = TextWrapping.Wrap });
        void AddLabeledField(string title, UIElement c) { panel.Children.Add(new TextBlock { Text = title, Margin = new Thickness(0, 8, 0, 3) }); panel.Children.Add(c); }
        var scopeBox = new ComboBox { ItemsSource = new[] { "Shutter only", "Cabinet" }, SelectedIndex = 0 };
        var edgeBox = new ComboBox { ItemsSource = new[] { "Left", "Right", "Centre" }, SelectedIndex = 0 };
        var neighbours = new CheckBox { Content = "Adjust neighbouring cabinet widths", ToolTip = "For connected cabinet runs, change width while preserving total run width. Height/depth require a separate cabinet." };
        var widthBox = new TextBox(); var heightBox = new TextBox(); var depthBox = new TextBox();
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 8) };
        AddLabeledField("Resize", scopeBox); AddLabeledField("Fixed horizontal edge (viewed from front)", edgeBox); AddLabeledField("Neighbours", neighbours); AddLabeledField("Width · " + units, widthBox); AddLabeledField("Height · " + units, heightBox); AddLabeledField("Depth / thickness · " + units, depthBox);
        panel.Children.Add(message);
        // The model works in millimetres, so displayed values are divided by this factor and typed
        // values are multiplied by it; with 10 mm per unit, a 600 mm width shows as 60.
        var factor = OutputUnits.For(units).MillimetersPerUnit;
        void RefreshValues()
        {
            try
            {
                // Neighbour adjustment only applies to the "Cabinet" scope (index 1), so switching
                // to "Shutter only" also clears the tick before sizes are re-read.
                neighbours.IsEnabled = scopeBox.SelectedIndex == 1;
                if (scopeBox.SelectedIndex == 0) neighbours.IsChecked = false;
                var s = DrawingModelResize.Size(scene, id, (string)scopeBox.SelectedItem, neighbours.IsChecked == true);
                // The size array is ordered width, depth, height, which is why index 2 fills the
                // height box and index 1 fills the depth box.
                DimensionNumberBox.Set(widthBox, s[0] / factor); DimensionNumberBox.Set(heightBox, s[2] / factor); DimensionNumberBox.Set(depthBox, s[1] / factor);
                // With neighbours ticked, only width stays editable, matching the tooltip; depth
                // is editable only for a cabinet without neighbour adjustment.
                heightBox.IsEnabled = !(neighbours.IsChecked == true); depthBox.IsEnabled = scopeBox.SelectedIndex == 1 && neighbours.IsChecked != true;
                message.Text = "Height stays anchored at the bottom. Cabinet depth stays anchored at the front. Preview validates collisions before Apply.";
            }
            catch (Exception ex) { message.Text = ex.Message; }
        }
        double ReadDimension(TextBox box)
        {
            var value = DimensionNumberBox.Read(box);
            // Written as a negated comparison so that NaN, zero and negative input are all
            // rejected.
            if (!(value > 0)) throw new IOException("Enter positive numeric dimensions.");
            return value * factor;
        }
        LocalKitchenRequest BuildRequest() => new()
        {
            FrontId = id,
            Design = "2D dimension resize",
            Resize = true,
            DrawingResize = new DrawingResizeRequest
            {
                FrontId = id, Scope = (string)scopeBox.SelectedItem, FixedEdge = (string)edgeBox.SelectedItem, AdjustNeighbours = neighbours.IsChecked == true,
                Width = ReadDimension(widthBox), Height = ReadDimension(heightBox), Depth = ReadDimension(depthBox)
            }
        };
        // The edge choice does not change the reported size, so only scope and neighbour changes
        // re-read values; the trailing call fills the fields once at construction.
        scopeBox.SelectionChanged += (_, _) => RefreshValues(); neighbours.Checked += (_, _) => RefreshValues(); neighbours.Unchecked += (_, _) => RefreshValues(); RefreshValues();
        var buttons = new WrapPanel(); panel.Children.Add(buttons);
        var preview = new Button { Content = "Preview changes" }; var apply = new Button { Content = "Apply to 2D + 3D", IsDefault = true }; var cancel = new Button { Content = "Cancel", IsCancel = true };
        buttons.Children.Add(preview); buttons.Children.Add(apply); buttons.Children.Add(cancel);
        preview.Click += (_, _) =>
        {
            try
            {
                var request = BuildRequest();
                // Each returned object is JSON-encoded and compared with the scene object of the
                // same id, so the count covers only parts whose serialized state differs.
                var changed = LocalKitchenLibrary.Create(scene, request).Objects.Count(o => Json.Encode(o) != Json.Encode(scene.Objects.Single(x => x.Id == o.Id)));
                message.Text = $"Validated: {changed} model parts will change. No changes saved yet.";
            }
            catch (Exception ex) { message.Text = ex.Message; }
        };
        apply.Click += (_, _) =>
        {
            // The result of Create is discarded; the call only checks the request, and Request is
            // set only when no exception is raised.
            try { var request = BuildRequest(); LocalKitchenLibrary.Create(scene, request); Request = request; DialogResult = true; }
            catch (Exception ex) { message.Text = ex.Message; }
        };
    }
}
