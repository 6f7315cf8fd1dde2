/*
 * A wrap panel of camera lens controls. Slider changes reach the constructor's callbacks unless a
 * Sync method is setting them, which the syncing flag marks. The zoom buttons send a factor to
 * distanceScale. Sync stores the apparent distance and unit that Length uses for the text labels.
 */
using System.Windows;
using System.Windows.Controls;

namespace ElviTia;

/// <summary>
/// The View tab's lens row: field of view, near clip, zoom steps, lens shift and vertical
/// correction. User changes go to the callbacks; the Sync methods show the window's current values
/// without raising them. Distances are shown as preview units times the apparent distance.
/// </summary>
public sealed class CameraViewControls : WrapPanel
{
    /// <summary>
    /// Slider ranges: field of view 20 to 100, near clip 0 to 1, lens shift −1 to 1.
    /// </summary>
    readonly Slider fov = Bar(20, 100), clip = Bar(0, 1), shift = Bar(-1, 1);
    readonly TextBlock fovText = Label(), clipText = Label(), distanceText = Label();
    readonly CheckBox correction = new() { Content = "Vertical correction", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 4, 0) };
    double scale = 1;
    string unit = "";
    bool syncing;

    public CameraViewControls(Action<double> fieldOfView, Action<double> nearClip, Action<double> distanceScale, Action<bool> verticalCorrection, Action<double> lensShift)
    {
        fov.ValueChanged += (_, e) => { if (!syncing) fieldOfView(e.NewValue); };
        clip.ValueChanged += (_, e) => { if (!syncing) nearClip(e.NewValue); };
        shift.ValueChanged += (_, e) => { if (!syncing) lensShift(e.NewValue); };
        // Click is raised only by the user, so SyncCorrection setting IsChecked does not call back
        // and needs no syncing flag.
        correction.Click += (_, _) => verticalCorrection(correction.IsChecked == true);
        var closer = new Button { Content = "+", Width = 30, ToolTip = "Move closer" };
        var farther = new Button { Content = "−", Width = 30, ToolTip = "Move away" };
        // Each click scales the distance by 0.9 or by its inverse, so one closer and one farther
        // click cancel out.
        closer.Click += (_, _) => distanceScale(0.9);
        farther.Click += (_, _) => distanceScale(1 / 0.9);
        foreach (UIElement child in new UIElement[] { fovText, fov, clipText, clip, distanceText, closer, farther, Label("Lens shift"), shift, correction })
            Children.Add(child);
    }

    static Slider Bar(double minimum, double maximum) => new() { Minimum = minimum, Maximum = maximum, Width = 110, VerticalAlignment = VerticalAlignment.Center };
    static TextBlock Label(string text = "") => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 4, 0) };

    public void Sync(double fieldOfView, double nearClip, double distance, double apparentDistance, string unitLabel)
    {
        scale = apparentDistance; unit = unitLabel;
        syncing = true;
        // finally clears syncing even if setting a value throws, so later user changes still reach
        // the callbacks.
        try { fov.Value = fieldOfView; clip.Value = nearClip; }
        finally { syncing = false; }
        fovText.Text = $"Field of view {fieldOfView:0}°";
        clipText.Text = "Near clip " + Length(nearClip);
        distanceText.Text = "Distance " + Length(distance);
    }

    public void SyncShift(double value)
    {
        syncing = true;
        try { shift.Value = value; }
        finally { syncing = false; }
    }

    public void SyncCorrection(bool enabled) => correction.IsChecked = enabled;

    /// <summary>
    /// The preview value times the apparent distance, with at most two decimals: 0.25 with scale
    /// 1200 and unit mm gives 300 mm.
    /// </summary>
    string Length(double value) => (value * scale).ToString("0.##") + " " + unit;
}
