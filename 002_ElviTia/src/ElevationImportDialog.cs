/*
 * Shows a modal form for one wall face with an optional list of earlier imports to resume, a file
 * picker, five millimetre extent fields and a notes box. On OK it either takes a saved request and
 * its copied source unchanged, or builds a new ElevationImportRequest from the fields and checks
 * that the extent fits on the face with 1 mm of slack. Request, Resume and Source are meaningful
 * only after DialogResult becomes true. Any error goes to the red text line and the dialog stays
 * open.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ElviTia;

/// <summary>
/// Picks an elevation drawing (image, PDF or DWG) for one wall face and the extent it covers, or
/// resumes an earlier import of the same face made on the current run.
/// </summary>
public sealed class ElevationImportDialog : Window
{
    /// <summary>
    /// Stays null until OK succeeds.
    /// </summary>
    public ElevationImportRequest Request { get; private set; } = null!;
    public bool Resume { get; private set; }
    /// <summary>
    /// Holds the picked path, or for a resume the saved folder joined with the stored source name.
    /// </summary>
    public string Source { get; private set; } = "";

    public ElevationImportDialog(Project owner, Scene scene, WallFace face)
    {
        Title = "Create 3D from elevation — " + face.Name;
        Width = 520; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        // A face without an Area makes the constructor throw, so the dialog is never shown for it.
        var area = face.Area ?? throw new IOException("Select a named wall face.");
        var panel = new StackPanel { Margin = new Thickness(18) };
        Content = panel;
        // Earlier imports of this face on this run, newest first, with their copied source.
        var earlier = Directory.Exists(owner.Resolve("References/Elevations"))
            ? Directory.EnumerateDirectories(owner.Resolve("References/Elevations"))
                .Where(d => File.Exists(Path.Combine(d, "request.json")) && File.Exists(Path.Combine(d, "source-name.txt")))
                .Select(d => (Folder: d, Request: Json.Read<ElevationImportRequest>(Path.Combine(d, "request.json")), Name: File.ReadAllText(Path.Combine(d, "source-name.txt")).Trim()))
                .Where(x => x.Request.Face?.Id == face.Id && x.Request.BaselineRun == owner.CurrentRun)
                .OrderByDescending(x => Directory.GetLastWriteTimeUtc(x.Folder)).ToList()
            : [];
        // Entry 0 is always "New import", so combo index i maps to earlier[i - 1]. With no earlier
        // imports the combo is never added to the panel and stays at index 0.
        var resume = new ComboBox { Margin = new Thickness(0, 4, 0, 10), ItemsSource = new[] { "New import" }.Concat(earlier.Select(x => "Resume: " + x.Name)).ToArray(), SelectedIndex = 0 };
        if (earlier.Count > 0) { panel.Children.Add(new TextBlock { Text = "Earlier imports of this wall" }); panel.Children.Add(resume); }
        var file = new Button { Content = "Choose elevation file (PNG, JPG, PDF or DWG)…", Margin = new Thickness(0, 0, 0, 10) };
        file.Click += (_, _) =>
        {
            var picker = new OpenFileDialog { Filter = "Elevation drawing|*.png;*.jpg;*.jpeg;*.pdf;*.dwg" };
            // Only a confirmed pick replaces Source; cancelling the picker keeps the earlier
            // choice.
            if (picker.ShowDialog(this) == true) { Source = picker.FileName; file.Content = Path.GetFileName(Source); }
        };
        panel.Children.Add(file);
        // Appends a label and a box in call order, so the order of the calls below sets the
        // layout. Values are shown rounded to whole millimetres.
        TextBox Field(string label, double value)
        {
            panel.Children.Add(new TextBlock { Text = label });
            var box = new TextBox { Text = value.ToString("0", CultureInfo.InvariantCulture), Margin = new Thickness(0, 2, 0, 8) };
            panel.Children.Add(box);
            return box;
        }
        var left = Field("Left edge from the face end (mm)", 0);
        var bottom = Field("Bottom above the face bottom (mm)", 0);
        // The defaults cover the whole face: its full width and the height from its bottom to its
        // top.
        var width = Field("Width (mm)", area.WidthMm);
        var height = Field("Height (mm)", area.TopMm - area.BottomMm);
        var depth = Field("Depth out from the wall (mm)", 600);
        panel.Children.Add(new TextBlock { Text = "Notes: page, scale, what to model" });
        var notes = new TextBox { Height = 70, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(notes);
        var error = new TextBlock { Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(error);
        var ok = new Button { Content = "Queue elevation draft", IsDefault = true, MinHeight = 34, Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(ok);
        ok.Click += (_, _) =>
        {
            try
            {
                if (resume.SelectedIndex > 0)
                {
                    // A resume skips the fields and the file check, and returns the stored request
                    // as saved, including its BaselineRun.
                    var (folder, saved, name) = earlier[resume.SelectedIndex - 1];
                    Request = saved; Resume = true;
                    Source = Path.Combine(folder, name);
                }
                else
                {
                    if (!File.Exists(Source)) throw new IOException("Choose the elevation file.");
                    // Parsing uses the invariant culture, so "12,5" is rejected rather than read
                    // as 12.5.
                    double Read(TextBox b) => double.TryParse(b.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : throw new IOException("Enter the extent in millimetres.");
                    Request = new ElevationImportRequest { Face = face, Left = Read(left), Bottom = Read(bottom), Width = Read(width), Height = Read(height), Depth = Read(depth), Notes = notes.Text.Trim() };
                    // There is 1 mm of slack: on a 3000 mm face, Left 2500 with Width 501 gives
                    // 3001 and passes, while Width 502 fails.
                    if (Request.Width <= 0 || Request.Height <= 0 || Request.Depth <= 0 || Request.Left < 0 || Request.Bottom < 0
                        || Request.Left + Request.Width > area.WidthMm + 1 || Request.Bottom + Request.Height > area.TopMm - area.BottomMm + 1)
                        throw new IOException("The extent must lie on the selected wall face.");
                }
                // Reached only when nothing above threw; setting DialogResult closes the modal
                // dialog.
                DialogResult = true;
            }
            catch (Exception ex) { error.Text = ex.Message; }
        };
    }
}
