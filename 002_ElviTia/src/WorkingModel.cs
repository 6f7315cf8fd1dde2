namespace ElviTia;

/// <summary>Project-scoped mutable model file that viewport/window modeling revisions share.</summary>
public static class WorkingModel {
  /// <summary>
  /// Size plus last-write ticks, such as "2048:" followed by the ticks. Reading Length throws if
  /// the file doesn't exist.
  /// </summary>
  public static string Stamp(string path) {
    var info = new FileInfo(path);
    return info.Length + ":" + info.LastWriteTimeUtc.Ticks;
  }

  public static string PathFor(Project p) => p.Resolve("3D/Working/model" + Modelers.Extension(p.CurrentModeler));

  /// <summary>Prefers the latest viewport edit, then the immutable run model.</summary>
  public static string Current(Project p) {
    var path = PathFor(p);
    return File.Exists(path) ? path : p.Resolve(p.CurrentRun + "/model" + Modelers.Extension(p.CurrentModeler));
  }

  /// <summary>Atomically publishes a modeler result, preserving the previous working file on failure.</summary>
  public static void Publish(Project p, string built, string modeler, string? source = null, string? expectedStamp = null) {
    // Aborts before touching the destination if the source changed since the revision started.
    if (source is not null && Stamp(source) != expectedStamp)
      throw new IOException("The working model was modified while revision was running. Your edits were preserved; reopen the project and retry.");
    var destination = p.Resolve("3D/Working/model" + Modelers.Extension(modeler));
    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
    // A unique temp name in the destination folder keeps concurrent publishes apart and keeps the
    // move on one volume.
    var staged = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      File.Copy(built, staged);
      // The overwriting move replaces the file in one step, so a failed copy leaves the previous
      // working model in place.
      File.Move(staged, destination, true);
    } finally { if (File.Exists(staged)) File.Delete(staged); }
  }
}
