/*
 * Builds a WPF dialog that collects the size and shape of a stone partition beside a sink,
 * converts the user's display units to millimetres, and checks the request by passing it to
 * KitchenAdditions.Create before handing it to the caller. SinkSidePartition finds the countertop
 * under a selected sink, checks the dimensions, places a slab at one end of that countertop in its
 * rotated frame, rejects overlaps and returns the scene with the slab added. SketchUpRunner writes
 * scene and job JSON and a Ruby startup script into the run folder, launches SketchUp on them,
 * then polls for a result file under several time limits.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElviTia;

public static class SinkPartitionDialog
{
  public static void Build(
    Window window, Scene scene, string id, string units, Action<LocalKitchenRequest> accept)
  {
    // Resolving the countertop here means an invalid selection throws before any window content is
    // built; the facing-rotated bounds hold min/max pairs per axis, and bounds[2..3] span the
    // counter's depth.
    SceneObject target = SinkSidePartition.Counter(scene, id);
    double[] bounds = KitchenAdditions.Bounds([target], SinkSidePartition.Facing(target));
    // Shown values are millimetres divided by factor, and ParseDimension multiplies typed values
    // back, so every request field is in millimetres.
    double factor = OutputUnits.For(units).MillimetersPerUnit;
    window.Title = "Sink side partition · model";
    window.Width = 460;
    window.MaxHeight = SystemParameters.WorkArea.Height - 60;
    window.SizeToContent = SizeToContent.Height;
    window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    var root = new StackPanel { Margin = new Thickness(20) };
    window.Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    root.Children.Add(new TextBlock { Text = "Granite / marble partition", FontSize = 22 });
    root.Children.Add(new TextBlock
    {
      Text = "sits on the countertop edge and matches its finish. Left/right are viewed from the front of the counter.",
      TextWrapping = TextWrapping.Wrap,
      Margin = new Thickness(0, 8, 0, 12)
    });
    // curve is the common case: open side left or right, height back→front.
    var side = AddComboRow("Open side", ["Left", "Right"]);
    var shape = AddComboRow("Top shape", ["Curved · low front, high back", "Straight"]);
    var reverse = new CheckBox { Content = "Reverse front / back", Margin = new Thickness(0, 8, 0, 3) };
    root.Children.Add(reverse);
    var height = AddNumberRow("Height above countertop", 450);
    var frontLabel = new TextBlock { Text = "Front height (" + units + ")", Margin = new Thickness(0, 8, 0, 3) };
    root.Children.Add(frontLabel);
    var front = new TextBox { Text = (120 / factor).ToString("0.00", CultureInfo.InvariantCulture) };
    root.Children.Add(front);
    // Only the curved shape uses a separate front height, so the row is hidden for "Straight".
    shape.SelectionChanged += (_, _) =>
      front.Visibility = frontLabel.Visibility = shape.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
    // The default depth is at most 600 mm and never more than the counter span, floored to two
    // decimals in display units so the "0.00" text cannot round past the span; e.g. span 500 mm
    // with factor 25.4 gives 19.685, floored to 19.68 (499.87 mm) instead of rounding to 19.69
    // (500.13 mm), which Create would reject.
    var depth = AddNumberRow("Depth along countertop", Math.Floor(Math.Min(600, bounds[3] - bounds[2]) / factor * 100) / 100 * factor);
    var thickness = AddNumberRow("Stone thickness", 20);
    var error = new TextBlock
    {
      TextWrapping = TextWrapping.Wrap,
      Foreground = Brushes.DarkRed,
      Margin = new Thickness(0, 10, 0, 8)
    };
    root.Children.Add(error);
    var accepted = new Button { Content = "Add", Padding = new Thickness(12, 8, 12, 8) };
    root.Children.Add(accepted);
    root.Children.Add(new Button { Content = "Cancel", IsCancel = true });
    // The request is first passed to KitchenAdditions.Create as a trial, and accept runs only if
    // that does not throw; any failure stays in the dialog as text passed through
    // ProjectUnitText.Convert for the chosen units.
    accepted.Click += (_, _) =>
    {
      try
      {
        var request = new LocalKitchenRequest
        {
          Addition = "Sink side partition",
          Design = "Sink side partition",
          FrontId = id,
          Height = ParseDimension(height), Depth = ParseDimension(depth), PartitionThickness = ParseDimension(thickness),
          PartitionFrontHeight = shape.SelectedIndex == 0 ? ParseDimension(front) : ParseDimension(height),
          PartitionRight = side.SelectedIndex == 1,
          PartitionReverse = reverse.IsChecked == true,
          PartitionCurved = shape.SelectedIndex == 0
        };
        KitchenAdditions.Create(scene, request);
        accept(request);
      }
      catch (Exception e) { error.Text = ProjectUnitText.Convert(e.Message, units); }
    };
    // Returning here keeps the local helpers below out of the control flow; they capture root,
    // units and factor.
    return;
    ComboBox AddComboRow(string label, string[] choices)
    {
      root.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 3) });
      var items = new ComboBox { ItemsSource = choices, SelectedIndex = 0 };
      root.Children.Add(items);
      return items;
    }

    TextBox AddNumberRow(string label, double value)
    {
      root.Children.Add(new TextBlock { Text = label + " (" + units + ")", Margin = new Thickness(0, 8, 0, 3) });
      var box = new TextBox { Text = (value / factor).ToString("0.00", CultureInfo.InvariantCulture) };
      root.Children.Add(box);
      return box;
    }

    double ParseDimension(TextBox box)
    {
      // AllowDecimalPoint alone rejects signs, group separators, whitespace and comma decimals, so
      // a negative entry fails here; zero parses and is caught by the range checks in Create.
      if (!double.TryParse(box.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double value))
        throw new IOException("Enter a positive dimension.");
      return value * factor;
    }
  }
}

public static class SinkSidePartition
{
  /// <summary>
  /// Case-insensitive substring match over label plus assembly name, so any object whose text
  /// contains one of these words qualifies.
  /// </summary>
  public static bool IsTarget(SceneObject o) =>
    System.Text.RegularExpressions.Regex.IsMatch(
      o.Label + " " + o.AssemblyName,
      "sink|countertop|worktop|platform", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

  public static SceneObject Counter(Scene scene, string id)
  {
    // SingleOrDefault also throws if two objects share the id.
    SceneObject selected = scene.Objects.SingleOrDefault(o => o.Id == id) ?? throw new IOException("Select the sink or countertop again.");
    if (IsCounter(selected)) return selected;
    if (!IsTarget(selected)) throw new IOException("Select a sink or countertop to add its side partition.");
    // A candidate counter must contain the selected object's XY position within a 100 mm margin
    // and have its top within 400 mm of that object's Z; the nearest top wins, e.g. a top at 900
    // and a sink at 700 differ by 200 and qualify.
    SceneObject[] below = scene.Objects.Where(IsCounter).Where(o =>
      {
        var bounds = KitchenAdditions.Bounds([o], 0);
        return selected.Position[0] >= bounds[0] - 100 && selected.Position[0] <= bounds[1] + 100
          && selected.Position[1] >= bounds[2] - 100 && selected.Position[1] <= bounds[3] + 100
          && Math.Abs(o.Position[2] + o.Size[2] - selected.Position[2]) < 400;
      })
      .OrderBy(o => Math.Abs(o.Position[2] + o.Size[2] - selected.Position[2]))
      .ToArray();
    return below.Length > 0 ? below[0] : throw new IOException("No countertop found below this sink. Select its countertop directly.");
  }

  /// <summary>
  /// Only plain three-dimensional boxes with no profile, at most 150 mm thick, whose label alone
  /// matches count as countertops.
  /// </summary>
  static bool IsCounter(SceneObject o) =>
    o.Kind == "box" && o.Profile.Length == 0 && o.Size.Length == 3 && o.Size[2] <= 150
    && System.Text.RegularExpressions.Regex.IsMatch(o.Label, "countertop|worktop|platform",
      System.Text.RegularExpressions.RegexOptions.IgnoreCase);
  /// <summary>
  /// For example, rotation 0 with size [600, 2400, 40] is longer in Y, so facing is 90.
  /// </summary>
  public static double Facing(SceneObject counter) =>
    counter.Rotation[2] + (counter.Size[1] > counter.Size[0] ? 90 : 0);  // horizontal front normal

  public static Scene Create(Scene source, LocalKitchenRequest r)
  {
    SceneObject counter = Counter(source, r.FrontId);
    double facing = Facing(counter);
    double thickness = r.PartitionThickness, height = r.Height, depth = r.Depth,
      frontHeight = r.PartitionFrontHeight;
    // Finiteness is checked first because NaN compares false against every limit and would
    // otherwise pass.
    if (new[] { thickness, height, depth, frontHeight }.Any(v => !double.IsFinite(v))
      || thickness < 10 || thickness > 60 || height < 100 || height > 1200
      || depth < 100 || depth > 1200 || frontHeight < 30 || frontHeight > height)
      throw new IOException("Partition: thickness 10–60 mm, height 100–1200 mm, depth 100–1200 mm. Front height must be at least 30 mm and no taller than the back.");
    if (Math.Abs(counter.Rotation[0]) > .01 || Math.Abs(counter.Rotation[1]) > .01)
      throw new IOException("Select a horizontal countertop.");
    double[] bounds = KitchenAdditions.Bounds([counter], facing);
    // Depth may exceed the counter's depth span by at most 0.1 mm; thickness must fit across its
    // length.
    if (depth > bounds[3] - bounds[2] + .1 || thickness > bounds[1] - bounds[0])
      throw new IOException("Partition must fit on the selected countertop. Reduce its depth or thickness.");
    double side = r.PartitionReverse ? -1 : 1;
    // Reversing flips which end "right" means: right alone gives bounds[1], right with reverse
    // gives bounds[0]; half the thickness keeps the slab inside the counter.
    double x = r.PartitionRight == (side > 0) ? bounds[1] - thickness / 2 : bounds[0] + thickness / 2;
    // The slab starts at the bounds[2] edge, or at bounds[3] when reversed, and runs inward by its
    // depth.
    double y = r.PartitionReverse ? bounds[3] - depth / 2 : bounds[2] + depth / 2;
    // Local (x, y) is rotated back by the facing angle into scene coordinates, with Z at the
    // counter top bounds[5].
    double angle = facing * Math.PI / 180;
    var part = new SceneObject
    {
      Id = r.Id + "_slab", AssemblyId = r.Id, AssemblyName = "Sink side partition",
      Label = "Sink side partition · granite / marble", Category = "furniture",
      Position = [x * Math.Cos(angle) - y * Math.Sin(angle), x * Math.Sin(angle) + y * Math.Cos(angle), bounds[5]],
      Size = [depth, thickness, height],
      Rotation = [0, 0, ((facing + 90 + (r.PartitionReverse ? 180 : 0)) % 360 + 360) % 360],
      Color = counter.Color.ToArray(), TextureId = counter.TextureId, TextureScale = counter.TextureScale,
      Profile = r.PartitionCurved && height > frontHeight ? "sink_partition" : "",
      ArchRise = r.PartitionCurved && height > frontHeight ? height - frontHeight : 0
    };
    double[] new_ = KitchenAdditions.Bounds([part], facing);
    foreach (SceneObject old in source.Objects)
    {
      double[] o = KitchenAdditions.Bounds([old], facing);
      // Boxes clash only when they overlap by more than 1 mm on all three axes, so the slab
      // resting on the counter top (zero Z overlap) is allowed.
      if (Enumerable.Range(0, 3).All(axis => Math.Min(new_[axis*2+1],o[axis*2+1])-Math.Max(new_[axis*2],o[axis*2]) > 1))
        throw new IOException("Partition overlaps " + old.Label + ". Choose the other side or reduce its dimensions.");
    }
    // The slab is added to the scene returned by OpeningGeometry.Copy, and that scene is validated
    // before it is returned.
    Scene copy = OpeningGeometry.Copy(source);
    copy.Objects.Add(part);
    copy.Validate();
    return copy;
  }
}

public static class SketchUpRunner
{
  public static async Task Build(
    string sketchUp, Scene scene, string run, string renders, string? previous, CancellationToken token,
    IReadOnlyDictionary<string, string>? assets = null)
  {
    scene.Validate();
    // SU2023's Ruby fails to start from non-ASCII project paths, even quoted.
    if (run.Any(c => c > 127)) throw new IOException("SketchUp 2023 needs an ASCII-only project path for Ruby startup. Choose a folder such as C:\\Console3D.");
    // Files in run and renders are exchanged with the Ruby script: scene.json and job.json go in,
    // and result.json, model.skp and view PNGs are expected back.
    Directory.CreateDirectory(run);
    Directory.CreateDirectory(renders);
    Json.Save(Path.Combine(run, "scene.json"), scene);
    string jobPath = Path.Combine(run, "job.json");
    Json.Save(jobPath, new
    {
      changes = ObjectChanges.Read(run),
      // authored unit only — scene.json stays the millimetre canon
      units = OutputUnits.Read(run).Name,
      scene = Path.Combine(run, "scene.json"),
      output = Path.Combine(run, "model.skp"),
      renders, fallbackPrevious = previous ?? "",
      assets = assets ?? new Dictionary<string, string>()
    });
    // Serialising the job path as JSON yields a quoted, escaped string that the script receives in
    // place of the placeholder; the file is written without a byte-order mark.
    string ruby = await RuntimeTemplates.Read("build_sketchup.rb", token);
    string script = Path.Combine(run, "build_sketchup.rb");
    // Ruby inlines the literal path (SU2023/2025 lose embedded-CLI arguments).
    await File.WriteAllTextAsync(
      script, ruby.Replace("__JOB_LITERAL__", System.Text.Json.JsonSerializer.Serialize(jobPath)),
      new System.Text.UTF8Encoding(false), token);
    var startInfo = new System.Diagnostics.ProcessStartInfo(sketchUp)
    {
      UseShellExecute = true, WorkingDirectory = run
    };
    // The blank template is searched recursively under a Resources folder beside the SketchUp
    // executable, and is only needed when no previous model is given.
    string? blankTemplate = Path.Combine(Path.GetDirectoryName(sketchUp)!, "Resources") is var r && Directory.Exists(r)
      ? Directory.EnumerateFiles(r, "Temp01a - Simple.skp", SearchOption.AllDirectories).FirstOrDefault() : null;
    string? first = previous;
    if (first == null)
    {
      if (blankTemplate == null) throw new IOException("SketchUp has no built-in blank template.");
      first = Path.Combine(run, "blank.skp");
      // The template is copied into the run folder, overwriting any earlier blank.skp, and that
      // copy is opened.
      File.Copy(blankTemplate, first, true);
    }
    startInfo.ArgumentList.Add(first);
    startInfo.ArgumentList.Add("-RubyStartup");
    startInfo.ArgumentList.Add(script);
    using var process = System.Diagnostics.Process.Start(startInfo) ?? throw new IOException("Could not start SketchUp.");
    // result.json marks completion; the loop checks cancellation, a 600 s overall limit, a missing
    // job.json.loaded after 90 s, a Welcome window title after 45 s, and process exit after 30 s,
    // polling every 500 ms.
    string marker = Path.Combine(run, "result.json");
    var started = DateTime.UtcNow;
    DateTime deadline = started.AddSeconds(600);
    try
    {
      while (!File.Exists(marker))
      {
        token.ThrowIfCancellationRequested();
        if (DateTime.UtcNow >= deadline)
          throw new TimeoutException("SketchUp did not finish. Check its license, startup dialogs, and the SketchUp window.");
        if (DateTime.UtcNow - started > TimeSpan.FromSeconds(90) && !File.Exists(jobPath + ".loaded"))
          throw new IOException("SketchUp opened but did not load its Ruby startup script. Complete startup dialogs, then retry.");
        if (DateTime.UtcNow - started > TimeSpan.FromSeconds(45) && process.MainWindowTitle.Contains(
              "Welcome", StringComparison.OrdinalIgnoreCase))
          throw new IOException("SketchUp is waiting at its Welcome screen. Complete sign-in or activation, then retry.");
        if (process.HasExited && DateTime.UtcNow - started > TimeSpan.FromSeconds(30))
          throw new IOException("SketchUp exited before generating the model.");
        await Task.Delay(TimeSpan.FromMilliseconds(500), token);
      }
    }
    catch (OperationCanceledException)
    {
      // Only cancellation kills the SketchUp process tree; InvalidOperationException is ignored if
      // the process is already gone, and the cancellation is rethrown.
      try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
      catch (InvalidOperationException) { }
      throw;
    }
    using JsonDocument result = JsonDocument.Parse(await File.ReadAllTextAsync(marker, token));
    // The result object must hold a boolean "ok"; when false its "error" text is reported.
    if (!result.RootElement.GetProperty("ok").GetBoolean())
      throw new IOException("SketchUp: " + result.RootElement.GetProperty("error").GetString());
    string output = Path.Combine(run, "model.skp");
    if (!File.Exists(output) || new FileInfo(output).Length == 0) throw new IOException("SketchUp did not save the model.");
    // Each camera must have produced one numbered PNG, e.g. three cameras need view-01.png to
    // view-03.png.
    for (int index = 0; index < scene.Cameras.Count; index++)
      if (!File.Exists(Path.Combine(renders, $"view-{(index + 1):00}.png"))) throw new IOException("SketchUp did not export every camera view.");
  }
}
