/*
 * Renders lit preview images of a run's Blender model for a list of camera views, reusing cached
 * PNGs keyed by the model's file stamp and the camera pose. Views whose image or visibility
 * sidecar is missing go into a job file, a Python script is assembled from runtime templates, and
 * Blender runs headless on it. While Blender runs, a polling loop passes each image to the
 * optional callback as soon as both its files exist. A process-wide semaphore lets only one render
 * run at a time, and the result is rejected if the model file's stamp changed during the render.
 */
using System.Windows.Media.Media3D;
using System.Text.Json;
namespace ElviTia;
/// <summary>Blender-rendered native-lighting preview images for a project run.</summary>
public static class NativeLightPreview {
  /// <summary>
  /// Single-slot gate: a second Render call waits here until the previous call, including its
  /// Blender run, has finished.
  /// </summary>
  static readonly SemaphoreSlim Gate = new(1);

  public static bool Available(Project p, string run)
    => File.Exists(p.Resolve(run + "/native-lighting.json")) && File.Exists(p.Resolve(run + "/model.blend"));

  public static async Task<List<RenderImage>> Render(Project p, string run, PreviewMesh mesh, double mm, List<(string Name, PreviewCameraPose Pose)> views, CancellationToken token, Action<int, RenderImage>? ready = null) {
    await Gate.WaitAsync(token);
    try {
      var model = p.Resolve(run + "/model.blend");
      var stamp = WorkingModel.Stamp(model);
      var cameras = new List<object>();
      var result = new List<RenderImage>();
      foreach (var (name, pose) in views) {
        // The key combines the model stamp (file length and write time) with the serialized pose,
        // so editing the model or moving the camera produces a new file name instead of reusing a
        // stale image.
        var key = LibraryCache.Hash("native-lit-dependencies-v4" + stamp + Json.Encode(pose));
        var output = p.Resolve("Renders/" + Path.GetFileName(run) + "/NativeLit/" + key + ".png");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        result.Add(new RenderImage(output, "Model view", name, "", null, ""));
        var (width, height) = CameraFrame.Pixels(pose.Aspect, 960);
        // A view is re-rendered only when its PNG or its visibility JSON is absent, but the result
        // list holds every view in input order, so callback indices match positions in views.
        if (!File.Exists(output) || !File.Exists(output + ".visibility.json"))
          cameras.Add(new { width, height, position = World(pose.Position), target = World(pose.Target), hidden = pose.HiddenIds, fov = pose.Fov, shift = pose.VerticalShift, clip = pose.NearClip * mesh.SourceExtent * mm, output });
      }
      var announced = new HashSet<int>();
      Announce();
      if (cameras.Count == 0)
        return result;

      var blender = Installation.Detect().Blender ?? throw new IOException("Blender is required for the lit camera preview.");
      var folder = p.Resolve("Renders/" + Path.GetFileName(run) + "/NativeLit/jobs/" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      var job = Path.Combine(folder, "job.json");
      var scene = p.Resolve(run + "/scene.json");
      Json.Save(job, new { model, stamp, cache = p.Resolve("Renders/NativeCache"), objects = Json.Read<Scene>(scene).Objects.Select(o => o.Id), scene, cameras });

      var template = await RuntimeTemplates.Read("render_blender_views.py", token);
      var script = Path.Combine(folder, "render.py");
      var dependencies = await RuntimeTemplates.Read("render_dependencies.py", token);
      var withDependencies = template.Replace("__RENDER_DEPENDENCIES__", dependencies);
      var lighting = await RuntimeTemplates.Read("ies_lighting.py", token);
      // The job path goes through JsonSerializer so it is embedded in the script as a quoted,
      // escaped string literal.
      await File.WriteAllTextAsync(script, withDependencies.Replace("__IES_LIGHTING__", lighting).Replace("__JOB_LITERAL__", JsonSerializer.Serialize(job)), token);

      var rendering = Processes.Run(blender, ["--background", "--factory-startup", "--python-exit-code", "1", "--python", script], folder, Path.Combine(folder, "render.log"), TimeSpan.FromMinutes(30), token);
      try {
        while (!rendering.IsCompleted) {
          await Task.WhenAny(rendering, Task.Delay(300, token));
          if (!rendering.IsCompleted)
            Announce();
        }
        await rendering;
        Announce();
      } catch {
        // Waits for the Blender task to settle before rethrowing, so the gate is not released
        // while it may still be running; its own exception is dropped in favour of the original
        // one.
        try { await rendering; } catch { }
        throw;
      }

      using var outcome = JsonDocument.Parse(await File.ReadAllTextAsync(job + ".result.json", token));
      if (!outcome.RootElement.GetProperty("ok").GetBoolean())
        throw new IOException("Blender lit preview failed: " + outcome.RootElement.GetProperty("error").GetString());
      if (WorkingModel.Stamp(model) != stamp)
        throw new IOException("Model changed during rendering. Preview will refresh again.");
      if (result.Any(i => !File.Exists(i.Path)))
        throw new IOException("Blender did not produce every camera image.");
      return result;

      // Maps a pose point from the preview mesh's normalized space back to source coordinates,
      // then scales by mm; e.g. X 0.5, extent 2, center X 1, mm 1000 gives (0.5·2+1)·1000 = 2000.
      double[] World(Point3D v)
        => new[]{(v.X*mesh.SourceExtent+mesh.SourceCenter.X)*mm,(v.Y*mesh.SourceExtent+mesh.SourceCenter.Y)*mm,(v.Z*mesh.SourceExtent+mesh.SourceCenter.Z)*mm};

      void Announce() {
        token.ThrowIfCancellationRequested();
        if(WorkingModel.Stamp(model)!=stamp) throw new IOException("Model changed during rendering. Refresh the camera views.");
        // Each index is reported at most once, and only after both its PNG and its visibility file
        // exist.
        for(var i=0;i<result.Count;i++) if(!announced.Contains(i)&&File.Exists(result[i].Path)&&File.Exists(result[i].Path+".visibility.json")) { announced.Add(i); ready?.Invoke(i,result[i]);}
      }
    } finally {
      Gate.Release();
    }
  }
}
