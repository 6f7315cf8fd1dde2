/*
 * Finds, checks and installs the Blender executable the app depends on, and offers a modal window
 * for setting it up. `LocalPath` returns the path saved in a config text file under `Root`, or
 * else the `blender.exe` inside the folder `Download` extracts into. `Download` and `SavePath`
 * both run `ValidateExecutable`, which launches the executable with `--version`, before a path is
 * recorded. `Ensure` shows `BlenderSetupWindow` only when `Installation.Detect` reports no
 * Blender. The window passes every action through one `Run` method, which disables the buttons,
 * reports progress or errors in the status text, and closes the window on success or cancellation.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;

namespace ElviTia;
public static class BlenderDependency {
 public const string Version = "5.2.2", ArchiveName = "blender-5.2.2-windows-x64.zip", DownloadUrl = "https://download.blender.org/release/Blender5.2/blender-5.2.2-windows-x64.zip", Sha256 = "3849d17a682cba006075aaa3f3597ecb5c9c30ec31035b2e092c53e40679b535";
 public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Console3D", "Dependencies"); static string Config => Path.Combine(Root, "blender-path.txt");
 /// <summary>
 /// A saved path is used only if the file still exists and is named `blender.exe`. Otherwise the
 /// managed extraction folder is tried, and null means neither was found.
 /// </summary>
 public static string? LocalPath() { if (File.Exists(Config)) { var p = File.ReadAllText(Config).Trim(); if (File.Exists(p) && Path.GetFileName(p).Equals("blender.exe", StringComparison.OrdinalIgnoreCase)) return p; } var managed = Path.Combine(Root, "blender-5.2.2-windows-x64", "blender.exe"); return File.Exists(managed) ? managed : null; }
 public static async Task ValidateExecutable(string path, CancellationToken token) {
  if (!File.Exists(path) || !Path.GetFileName(path).Equals("blender.exe", StringComparison.OrdinalIgnoreCase)) throw new IOException("Choose blender.exe.");
  // The linked source ends the check after 25 seconds or when the caller cancels, whichever comes
  // first.
  using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(25));
  using var p = Process.Start(new ProcessStartInfo(path, "--version") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }) ?? throw new IOException("Could not start Blender.");
  try {
   // Both streams are read at the same time, before waiting for exit, so a full output pipe cannot
   // keep the child process from exiting.
   var output = p.StandardOutput.ReadToEndAsync(timeout.Token); var error = p.StandardError.ReadToEndAsync(timeout.Token);
   // The check passes only when the process exits with code 0 and its output starts with "Blender
   // ". If the wait is cancelled, the finally block kills the whole process tree.
   await p.WaitForExitAsync(timeout.Token); var text = await output; await error; if (p.ExitCode != 0 || !text.StartsWith("Blender ", StringComparison.Ordinal)) throw new IOException("Blender could not start on this PC.");
  } finally { if (!p.HasExited) p.Kill(true); }
 }
 /// <summary>
 /// The path is checked before anything is written, and the absolute form is stored so later reads
 /// do not depend on the current directory.
 /// </summary>
 public static async Task SavePath(string path, CancellationToken token) { await ValidateExecutable(path, token); Directory.CreateDirectory(Root); await File.WriteAllTextAsync(Config, Path.GetFullPath(path), token); }
 public static async Task Download(IProgress<string> progress, CancellationToken token) {
  // FileShare.None makes the lock file exclusive. A second `Download`, in this or any other
  // process, fails with an IOException while the first holds it.
  Directory.CreateDirectory(Root); using var downloadLock = new FileStream(Path.Combine(Root, "download.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); var target = Path.Combine(Root, "blender-5.2.2-windows-x64");
  // A folder left by an earlier successful extraction is registered again rather than downloaded a
  // second time.
  if (File.Exists(Path.Combine(target, "blender.exe"))) { await SavePath(Path.Combine(target, "blender.exe"), token); return; }
  // Each attempt unpacks into its own GUID-named staging folder. The finally block deletes that
  // folder on success, failure or cancellation.
  var stage = Path.Combine(Root, "download-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
  try {
   // The cache folder is named after the expected hash, so an interrupted download of the same
   // archive is found again on the next attempt.
   var cache = Path.Combine(Root, "Downloads", Sha256);
   // The infinite request timeout keeps the large transfer from hitting HttpClient's default
   // limit. Only connection setup is bounded, to 15 seconds.
   using var client = new HttpClient(new SocketsHttpHandler{ConnectTimeout=TimeSpan.FromSeconds(15),MaxConnectionsPerServer=4}) { Timeout=Timeout.InfiniteTimeSpan };
   // Two source URIs, the expected hash and the cache folder are handed over, and the returned
   // path is the archive that gets extracted.
   var archive = await new VerifiedArchiveDownload(client, 4).Get([new Uri(DownloadUrl), new Uri("https://mirror.blender.org/release/Blender5.2/blender-5.2.2-windows-x64.zip")], Sha256, cache, progress, token);
   progress.Report("Setting up Blender…"); var extracted = Path.Combine(stage, "unpacked");
   // The token passed to `Task.Run` only stops the extraction from starting, so cancellation is
   // checked again once extraction has finished.
   await Task.Run(() => ZipFile.ExtractToDirectory(archive, extracted), token); token.ThrowIfCancellationRequested();
   // The extracted executable must pass the version check before it is moved into its permanent
   // place.
   var folder = Path.Combine(extracted, "blender-5.2.2-windows-x64"); await ValidateExecutable(Path.Combine(folder, "blender.exe"), token);
   // Reaching this line with `target` present means the folder exists without `blender.exe`, since
   // the earlier check returned whenever the executable was there. It is not overwritten.
   if (Directory.Exists(target)) throw new IOException("An incomplete Blender folder already exists. Choose your installed blender.exe, or contact support.");
   // Staging and target are both under `Root`, so the move is a rename. The cache is deleted only
   // after success, and failures to delete it are ignored.
   Directory.Move(folder, target); await SavePath(Path.Combine(target, "blender.exe"), token); progress.Report("Blender is ready."); try { Directory.Delete(cache,true);} catch(IOException){} catch(UnauthorizedAccessException){}
  } finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
 }
 /// <summary>
 /// Any exception from detection counts as "not found". The result is the window's `Ready` flag
 /// once the dialog closes.
 /// </summary>
 public static bool Ensure(Window? owner = null) { try { if (Installation.Detect().Blender != null) return true; } catch { } var w = new BlenderSetupWindow(); if (owner != null) w.Owner = owner; w.ShowDialog(); return w.Ready; }
}
public sealed class BlenderSetupWindow : Window {
 readonly System.Windows.Controls.TextBlock status = new() { Text = "Blender runs the 3D modeling and preview work in the background. The download is approximately 386 MB. Interrupted downloads resume next time.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 16) };
 readonly System.Windows.Controls.Button download = new() { Content = "Download Blender", Padding = new(16, 9, 16, 9), Margin = new(0, 0, 8, 0) };
 readonly System.Windows.Controls.Button browse = new() { Content = "Already installed? Browse", Padding = new(8), Margin = new(0, 12, 0, 0) };
 readonly System.Windows.Controls.Button later = new() { Content = "I’ll download later", Padding = new(12, 9, 12, 9) };
 /// <summary>
 /// `busy` decides whether the cancel button and window closing cancel the running action or just
 /// close the window.
 /// </summary>
 readonly CancellationTokenSource cancel = new(); bool busy; public bool Ready { get; private set; }
 public BlenderSetupWindow() {
  Title = "Console3D · Blender setup"; Width = 480; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
  var root = new System.Windows.Controls.StackPanel { Margin = new(28) }; Content = root;
  root.Children.Add(new System.Windows.Controls.TextBlock { Text = "Blender is required", FontSize = 24, FontWeight = FontWeights.SemiBold });
  root.Children.Add(status); var row = new System.Windows.Controls.WrapPanel(); row.Children.Add(download); row.Children.Add(later); root.Children.Add(row); root.Children.Add(browse);
  download.ToolTip = "Downloads verified Blender 5.2.2 using official sources. Interrupted downloads resume next time. Internet and free disk space required.";
  // The Progress instance is created on the UI thread, so status updates reported from background
  // work are posted back to that thread.
  download.Click += async (_, _) => await Run(async ()=>await BlenderDependency.Download(new Progress<string>(message=>status.Text=message), cancel.Token)); browse.Click += async (_, _) => { var picker = new Microsoft.Win32.OpenFileDialog { Title="Locate Blender", Filter="Blender|blender.exe", CheckFileExists=true }; if (picker.ShowDialog(this) == true) await Run(() => BlenderDependency.SavePath(picker.FileName, cancel.Token)); };
  // Closing the window while busy is refused and turned into a cancellation. `Run` closes the
  // window itself once the action ends. The token source is disposed only after the window has
  // closed.
  later.Click += (_, _) => { if (busy) { cancel.Cancel(); status.Text = "Cancelling…"; later.IsEnabled = false; } else Close(); }; Closing += (_,e) => { if (busy) { e.Cancel=true; cancel.Cancel(); status.Text="Cancelling…"; } }; Closed += (_,_) => cancel.Dispose();
 }
 /// <summary>
 /// `Ready` becomes true only when the action completes. A cancellation is swallowed, and any other
 /// error is shown in the status text. `busy` is cleared before `Close` so the Closing handler lets
 /// the window close.
 /// </summary>
 async Task Run(Func<Task> action) { busy = true; download.IsEnabled = browse.IsEnabled = false; later.Content = "Cancel download"; try { await action(); Ready = true; } catch (OperationCanceledException) { } catch (Exception exception) { status.Text = "Blender setup could not finish. " + exception.Message; } finally { busy = false; download.IsEnabled = browse.IsEnabled = true; later.IsEnabled=true; later.Content="I’ll download later"; } if (Ready || cancel.IsCancellationRequested) Close(); }
}
