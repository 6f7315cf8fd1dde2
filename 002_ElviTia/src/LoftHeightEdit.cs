/*
 * Changes the height of a loft cabinet and provides the dialog that asks for it. Create measures
 * the loft's parts and copies the scene. It then moves or stretches each part so the body spans
 * the new height, keeping either the top or the bottom edge fixed. The edit is rejected if the
 * parts would collide with each other or with other objects, or if a taller body would enclose
 * one. The window converts the user's entry from display units to millimetres. It runs Create as a
 * trial and keeps only the request, for the caller to apply.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElviTia;

public static class LoftHeightEdit
{
    public static Scene Create(Scene source, LocalKitchenRequest r)
    {
        // Height is in millimetres; NaN and infinity fail the finite check and are rejected along
        // with values outside 150–1500.
        if (!double.IsFinite(r.Height) || r.Height is < 150.0 or > 1500.0) throw new IOException("Enter loft height between 150 and 1500 mm.");
        var g = LoftDepthEdit.Measure(source, r.FrontId);
        var ids = g.Parts.Select(o => o.Id).ToHashSet();
        var b = KitchenAdditions.Bounds(g.Parts, g.Facing);
        // Bounds entries 4 and 5 are read as the loft's lower and upper vertical extent, the axis
        // of Position[2].
        double old0 = b[4], old1 = b[5], oldH = old1 - old0;
        // Example: a body from 2000 to 2600 (oldH 600) set to 450 with the top kept gives new0 =
        // 2150 and extend = -150, so full-height panels shrink by 150.
        double new0 = r.KeepLoftTop ? old1 - r.Height : old0, extend = r.Height - oldH;
        var result = OpeningGeometry.Copy(source);
        foreach (var a in result.Objects.Where(o => ids.Contains(o.Id)))
        {
            // from0 and from1 are this part's gaps to the old bottom and top; parts within 30 mm
            // of an edge stay that far from it.
            double from0 = a.Position[2] - old0, from1 = old1 - a.Position[2] - a.Size[2];
            // Branch order matters: full-height parts stretch, thin edge parts follow their edge,
            // hardware keeps its nearer gap, and thin shelves keep their centre's relative height;
            // any other part stops the edit.
            if (from0 <= 30 && from1 <= 30 && a.Size[2] > 60)
            {
                a.Position[2] = new0 + from0; a.Size[2] += extend;
                if (a.Size[2] < 60) throw new IOException("The new height is too small for " + a.Label);
            }
            else if (a.Size[2] <= 50 && from0 <= 30) a.Position[2] = new0 + from0;
            else if (a.Size[2] <= 50 && from1 <= 30) a.Position[2] = new0 + r.Height - from1 - a.Size[2];
            else if (System.Text.RegularExpressions.Regex.IsMatch(a.Label, "handle|knob|hinge", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                a.Position[2] = from0 <= from1 ? new0 + from0 : new0 + r.Height - from1 - a.Size[2];
            else if (a.Size[2] <= 50 && System.Text.RegularExpressions.Regex.IsMatch(a.Label, "shelf", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                a.Position[2] = new0 + (from0 + a.Size[2] / 2.0) / oldH * r.Height - a.Size[2] / 2.0;
            else throw new IOException("Custom internal fitting needs separate adjustment: " + a.Label);
            // The 0.01 tolerance absorbs rounding from the subtractions above.
            if (a.Position[2] < new0 - .01 || a.Position[2] + a.Size[2] > new0 + r.Height + .01) throw new IOException("The new height does not fit the existing fittings.");
        }
        var changed = result.Objects.Where(o => ids.Contains(o.Id)).ToArray();
        // Only pairs that overlap now but did not in the source fail, so overlaps already in the
        // design are tolerated.
        for (int i = 0; i < changed.Length; i++) for (int j = i + 1; j < changed.Length; j++) if (Overlaps(changed[i], changed[j], g) && !Overlaps(source.Objects.Single(o => o.Id == changed[i].Id), source.Objects.Single(o => o.Id == changed[j].Id), g)) throw new IOException("The new height would squeeze panels or fittings together. Choose a taller loft.");
        // Loft parts are checked against every object outside the loft in the edited scene.
        foreach (var part in changed) foreach (var other in result.Objects.Where(o => !ids.Contains(o.Id))) if (Overlaps(part, other, g)) throw new IOException("New loft height overlaps " + other.Label + ". Choose another height or fixed edge.");
        if (extend > 0)
        {
            var add = KitchenAdditions.Bounds(changed, g.Facing);
            // The grown band runs from the new edge to the old one; with the top kept it spans
            // from the new bottom up to the old bottom.
            if (r.KeepLoftTop) add[5] = old0; else add[4] = old1;
            foreach (var other in result.Objects.Where(o => !ids.Contains(o.Id)))
            {
                var c = KitchenAdditions.Bounds(new[] { other }, g.Facing);
                // Counts as enclosed only when the overlap exceeds 1 mm on all three axes, the
                // same rule Overlaps uses.
                if (Enumerable.Range(0, 3).All(i => Math.Min(add[2*i+1], c[2*i+1]) - Math.Max(add[2*i], c[2*i]) > 1)) throw new IOException("The taller loft would enclose " + other.Label);
            }
        }
        result.Validate(); return result;
    }
    /// <summary>
    /// Boxes that merely touch, or overlap by 1 mm or less on any axis, are not overlaps.
    /// </summary>
    static bool Overlaps(SceneObject a, SceneObject b, LoftDepthEdit.Geometry g)
    { var x = KitchenAdditions.Bounds(new[] { a }, g.Facing); var y = KitchenAdditions.Bounds(new[] { b }, g.Facing); return Enumerable.Range(0,3).All(i => Math.Min(x[2*i+1], y[2*i+1]) - Math.Max(x[2*i], y[2*i]) > 1); }
}
public sealed class LoftHeightWindow : Window
{
    /// <summary>
    /// Stays null unless Apply succeeds, so callers should check DialogResult first.
    /// </summary>
    public LocalKitchenRequest Request { get; private set; }
    public LoftHeightWindow(Scene scene, string id, string units)
    {
        var g = LoftDepthEdit.Measure(scene, id); var b = KitchenAdditions.Bounds(g.Parts, g.Facing);
        // Heights are kept in millimetres and divided by factor only for display and entry.
        double current = b[5] - b[4], factor = OutputUnits.For(units).MillimetersPerUnit;
        Title = "Change loft height"; Width = 440; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(20) }; Content = panel;
        panel.Children.Add(new TextBlock { Text = "Loft height", FontSize = 22 });
        panel.Children.Add(new TextBlock { Text = $"Current height: {current/factor:0.00} {units}", Margin = new Thickness(0,10,0,8) });
        panel.Children.Add(new TextBlock { Text = "Choose a height or enter your own. Width, depth and panel thickness stay unchanged. Choose which edge stays fixed.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,10) });
        var anchor = new ComboBox { ItemsSource = new[] { "Keep top fixed - change bottom", "Keep bottom fixed - change top" }, SelectedIndex = 0, Margin = new Thickness(0,4,0,10) };
        panel.Children.Add(anchor);
        var presets = new WrapPanel(); panel.Children.Add(presets);
        var input = new TextBox { Text = (current/factor).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), Margin = new Thickness(0,6,0,6) };
        // Preset heights are whole inches converted at 25.4 mm each.
        foreach (var inches in new[] { 12, 18, 24 })
        {
            var button = new Button { Content = ProjectUnitText.Length(inches * 25.4, units), Margin = new Thickness(3) };
            button.Click += (_, _) => input.Text = (inches*25.4/factor).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            presets.Children.Add(button);
        }
        panel.Children.Add(new TextBlock { Text = "New body height (" + units + ")" }); panel.Children.Add(input);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed, Margin = new Thickness(0,6,0,8) }; panel.Children.Add(error);
        var ok = new Button { Content = "Apply height", Padding = new Thickness(12,8,12,8) }; panel.Children.Add(ok); panel.Children.Add(new Button { Content = "Cancel", IsCancel = true });
        ok.Click += (_, _) => {
            try {
                // AllowDecimalPoint alone rejects signs and thousands separators, so negative
                // input fails to parse.
                if (!double.TryParse(input.Text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double height) || (input.Text.Contains('.') && input.Text.Split('.')[1].Length > 2)) throw new IOException("Enter height with at most two decimal places.");
                var r = new LocalKitchenRequest { FrontId = id, Design = "Change loft height", LoftHeightOnly = true, Height = height * factor, KeepLoftTop = anchor.SelectedIndex == 0 };
                // The resulting scene is discarded; Create runs only to surface its errors here,
                // which are converted to the chosen units and shown.
                LoftHeightEdit.Create(scene, r); Request = r; DialogResult = true;
            } catch (Exception ex) { error.Text = ProjectUnitText.Convert(ex.Message, units); }
        };
    }
}
