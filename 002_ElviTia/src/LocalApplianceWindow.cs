/*
 * A WPF dialog that collects the size, centre, base level and facing angle for a locally built
 * ready appliance placed against a chosen scene object, then adds it to the scene and exposes the
 * result as a kitchen request. The fields are filled from LocalAppliances.At for the selected kind
 * and refilled whenever the kind changes. Scene values are in millimetres and are shown in the
 * chosen units by dividing by the units factor; entered values are multiplied back before use. The
 * file also declares a ceiling settings class and a region record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElviTia
{
    public sealed class LocalApplianceWindow : Window
    {
        /// <summary>
        /// Stays null until Add succeeds, and is set in the same step that sets DialogResult to
        /// true.
        /// </summary>
        public LocalKitchenRequest? Request { get; private set; }
        public LocalApplianceWindow(Scene scene, string targetId, string units, string? initialKind = null, double[]? pickedPoint = null)
        {
            // Single throws unless exactly one scene object has this id, so the dialog cannot open
            // for a missing or duplicated target.
            var target = scene.Objects.Single(o => o.Id == targetId);
            var factor = OutputUnits.For(units).MillimetersPerUnit;
            Title = "Ready appliances"; Width = 480; MaxHeight = SystemParameters.WorkArea.Height - 45; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var panel = new StackPanel { Margin = new(18) };
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            panel.Children.Add(new TextBlock { Text = "Ready appliances", FontSize = 22 });
            panel.Children.Add(new TextBlock { Text = "Basic editable models · Built locally", Margin = new(0, 5, 0, 12) });
            // An explicit initialKind wins; otherwise a slab target defaults to Sink, a target
            // labelled "Hob glass" to Chimney, and anything else to Fridge.
            var kind = new ComboBox { ItemsSource = LocalAppliances.Kinds, SelectedItem = initialKind ?? (LocalAppliances.IsSlab(target) ? "Sink" : target.Label == "Hob glass" ? "Chimney" : "Fridge") };
            panel.Children.Add(kind);
            var description = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) };
            panel.Children.Add(description);
            var fields = new Dictionary<string, TextBox>();
            // Indexes the dictionary directly, so Set only works once the field loop below has
            // created every box.
            void Set(string name, double v) => fields[name].Text = name == "Facing angle" ? v.ToString("0.##", CultureInfo.InvariantCulture) : DimensionDisplay.Format(v, units);
            void Seed()
            {
                var kindName = (string)kind.SelectedItem!; var request = LocalAppliances.At(target, kindName);
                // Adds 700 to the height position, in millimetres because positions are divided by
                // factor for display; this matches the 700 mm gap in the description.
                if (kindName == "Chimney") request.Position[2] += 700;
                // The list pattern matches only a three-element point; only its X and Y are used,
                // and only for a fridge.
                if (kindName == "Fridge" && pickedPoint is [var x, var y, _]) { request.Position[0] = x; request.Position[1] = y; }
                Set("Width", request.Size[0] / factor); Set("Depth", request.Size[1] / factor); Set("Height", request.Size[2] / factor); Set("Centre X", request.Position[0] / factor); Set("Centre Y", request.Position[1] / factor); Set("Base / counter level", request.Position[2] / factor); Set("Facing angle", request.Angle);
                // For a chimney the centre and facing boxes are disabled, but their seeded text is
                // still parsed when Add is clicked.
                bool manual = kindName != "Chimney"; fields["Centre X"].IsEnabled = fields["Centre Y"].IsEnabled = fields["Facing angle"].IsEnabled = manual;
                description.Text = kindName is "Sink" or "Hob" ? "Select a solid rectangular countertop first. Its opening is cut automatically. This basic sink has one bowl and a tap; the hob has four burners." : kindName == "Chimney" ? "Select a ready hob's glass top first. The chimney stays centred above it. Default gap: 700 mm. Check your appliance specifications." : "Select the floor near the required position. Adjust the centre, base level and facing. Front faces -Y at 0°. Space must be clear.";
            }
            foreach (var name in new[] { "Width", "Depth", "Height", "Centre X", "Centre Y", "Base / counter level", "Facing angle" })
            {
                panel.Children.Add(new TextBlock { Text = $"{name}" + (name == "Facing angle" ? " (degrees)" : $" ({DimensionDisplay.UnitLabel(units)})"), Margin = new(0, 4, 0, 2) });
                var field = new TextBox(); panel.Children.Add(field); fields[name] = field;
            }
            // Runs Seed once to fill the boxes; each later kind change overwrites any values the
            // user typed.
            kind.SelectionChanged += (_, _) => Seed(); Seed();
            panel.Children.Add(new TextBlock { Text = "No AI geometry request. Existing model-edit charges apply. Review the result in 3D; Undo restores the previous model.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 5) });
            var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick }; panel.Children.Add(error);
            var add = new Button { Content = "Add ready model", Margin = new(0, 10, 0, 0) }; panel.Children.Add(add); panel.Children.Add(new Button { Content = "Cancel", IsCancel = true });
            add.Click += (_, _) =>
            {
                try
                {
                    double Parse(string key)
                    {
                        // Every field except the angle goes through RoomSetup.ParseHeight in the
                        // dialog's units, and a null result becomes an error. Multiplying by
                        // factor converts to millimetres: with a factor of 10, an entry of 60
                        // becomes 600.
                        if (key != "Facing angle") return (RoomSetup.ParseHeight(fields[key].Text, units, key) ?? throw new IOException("Enter a valid " + key)) * factor;
                        // The angle is read in invariant culture, and NaN or infinite values are
                        // rejected.
                        if (!double.TryParse(fields[key].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var angle) || !double.IsFinite(angle)) throw new IOException("Enter a valid angle.");
                        return angle;
                    }
                    // The fields are parsed in order, so the first invalid field's message is the
                    // one shown.
                    var request = new LocalApplianceRequest { Kind = (string)kind.SelectedItem!, HostId = targetId, Size = [Parse("Width"), Parse("Depth"), Parse("Height")], Position = [Parse("Centre X"), Parse("Centre Y"), Parse("Base / counter level")], Angle = Parse("Facing angle") };
                    // Create runs before Request is set, so if it throws, the dialog stays open
                    // and the message appears in the error text.
                    LocalAppliances.Create(scene, request); Request = new LocalKitchenRequest { FrontId = targetId, Design = "Ready " + request.Kind, Appliance = request }; DialogResult = true;
                }
                catch (Exception exception) { error.Text = ProjectUnitText.Convert(exception.Message, units); }
            };
        }
    }
    public sealed class CeilingRequest
    {
        /// <summary>
        /// "ceiling_" followed by the first 12 hex digits of a new GUID; the N format has no
        /// hyphens.
        /// </summary>
        public string Id { get; set; } = "ceiling_" + Guid.NewGuid().ToString("N")[..12];
        public string RoomId { get; set; } = "";
        public string RoomType { get; set; } = "Kitchen";
        public int Fans { get; set; } = 1;
        public int Lights { get; set; } = 4;
        public double Drop { get; set; } = 120;
        public string TableId { get; set; } = "";
        public int Design { get; set; }
    }
    public sealed record CeilingRegion(double X, double Y, double Width, double Depth);
}
