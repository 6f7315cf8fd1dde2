/*
 * Bills render downloads through a backend, stores reference images, lets the user mark camera
 * views finished, and archives draft render folders. RenderBilling keeps a receipt list per
 * project and saves each step before calling the server, so Recover can finish charges for
 * downloads that were hashed but never confirmed. RenderClipboard writes into
 * References/RenderClipboard and deletes what it created if a step fails. RenderFolders moves
 * draft folders under Renders into one archive folder while holding a lock file, then rewrites
 * JSON paths that pointed into them. Route and Existing let callers keep finding files by their
 * older paths.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Windows;

namespace ElviTia;

/// <summary>Receipt recorded before a render package download is billed.</summary>
public sealed class RenderReceipt
{
    public string Id { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string UserId { get; set; } = "";
    public string File { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public DateTime Time { get; set; } = DateTime.UtcNow;
    public bool Downloaded { get; set; }
    public long? ChargedCredits { get; set; }
}

/// <summary>Reserves, completes and cancels render charges, and recovers if completion fails.</summary>
public static class RenderBilling
{
    /// <summary>
    /// One shared client for every billing call, so a stalled backend fails each request after 25
    /// seconds.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(25) };
    public static string PathFor(Project p) => p.Resolve("Usage/render-receipts.json");
    public static List<RenderReceipt> Read(Project p) => File.Exists(PathFor(p)) ? Json.Read<List<RenderReceipt>>(PathFor(p)) : [];
    /// <summary>
    /// Replaces any receipt with the same Id and UserId before appending, so each user keeps one
    /// entry per render id and saving again never duplicates it.
    /// </summary>
    public static void Save(Project p, RenderReceipt receipt) { var receipts = Read(p); receipts.RemoveAll(r => r.Id == receipt.Id && r.UserId == receipt.UserId); receipts.Add(receipt); Json.Save(PathFor(p), receipts); }
    /// <summary>
    /// Posts to v1/renders/{id}/{action} with the receipt's hash and project name. It returns
    /// chargedCredits from the reply, or 0 when the reply omits it. On a failing status it throws
    /// with the server's "error" text, which Complete matches for expiry.
    /// </summary>
    static async Task<long> Call(RenderReceipt receipt, string action)
    {
        var token = await CustomerAccount.Token();
        // The receipt belongs to the account that reserved it, so a different signed-in user is
        // refused before any request is sent.
        if (CustomerAccount.UserId != receipt.UserId) throw new InvalidOperationException("Sign in with the account that started this render to finish credit sync.");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(CustomerAccount.Configuration.Backend(), $"v1/renders/{receipt.Id}/{action}"));
        request.Headers.Authorization = new("Bearer", token);
        request.Content = JsonContent.Create(new { contentHash = receipt.ContentHash, projectName = receipt.ProjectName });
        using var response = await http.SendAsync(request);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(doc.RootElement.TryGetProperty("error", out var err) ? err.GetString() : "Render billing could not be reached. Retry this download.");
        return doc.RootElement.TryGetProperty("chargedCredits", out var charged) ? charged.GetInt64() : 0;
    }
    /// <summary>
    /// Reuses an existing receipt for this id and user, which keeps its Downloaded and
    /// ChargedCredits state, and writes it locally before asking the server to reserve.
    /// </summary>
    public static async Task<RenderReceipt> Reserve(Project p, string id, string path)
    {
        // Called for its sign-in side effect so UserId is populated before it is read on the next
        // line.
        await CustomerAccount.Token();
        var uid = CustomerAccount.UserId ?? throw new InvalidOperationException("Sign in before downloading a render.");
        var receipt = Read(p).FirstOrDefault(r => r.Id == id && r.UserId == uid) ?? new() { Id = id, UserId = uid };
        receipt.ProjectName = p.Name;
        receipt.File = Path.GetRelativePath(p.Root, path);
        // Saved before the network call, so the local record exists even if the reservation
        // request throws.
        Save(p, receipt);
        await Call(receipt, "reserve");
        return receipt;
    }
    /// <summary>
    /// Steps are guarded by the receipt's own flags, so calling it again, as Recover does, skips
    /// what already finished.
    /// </summary>
    public static async Task Complete(Project p, RenderReceipt receipt, string path)
    {
        if (!receipt.Downloaded)
        {
            using (var stream = File.OpenRead(path))
            {
                // The SHA-256 hex of the downloaded file is sent with "complete". It is saved with
                // Downloaded set before charging, so a failure after this point leaves a receipt
                // that Recover will retry.
                receipt.ContentHash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
                receipt.Downloaded = true;
                Save(p, receipt);
            }
        }
        if (!receipt.ChargedCredits.HasValue)
        {
            // When the server says the reservation expired, one new reservation and one more
            // completion are tried; a second failure propagates.
            try { receipt.ChargedCredits = await Call(receipt, "complete"); }
            catch (InvalidOperationException e) when (e.Message.Contains("reservation expired", StringComparison.OrdinalIgnoreCase))
            {
                await Call(receipt, "reserve");
                receipt.ChargedCredits = await Call(receipt, "complete");
            }
            // Reached only when a charge value was obtained, so a thrown completion leaves
            // ChargedCredits null for a later retry.
            Save(p, receipt);
        }
    }
    public static Task Cancel(RenderReceipt receipt) => Call(receipt, "cancel");
    public static async Task Recover(Project p)
    {
        // Only the signed-in user's receipts that were downloaded but never charged are completed,
        // each from the file path stored relative to the project.
        foreach (var receipt in Read(p).Where(r => r.UserId == CustomerAccount.UserId && r.Downloaded && !r.ChargedCredits.HasValue))
            await Complete(p, receipt, p.Resolve(receipt.File));
    }
}

/// <summary>Stores clipboard images and copied reference files in the project.</summary>
public static class RenderClipboard
{
    /// <summary>
    /// The name keeps 34 characters: "Reference-" (10), the 15-character timestamp, a dash, then
    /// the first 8 hex digits of a new GUID, which separates files created in the same second.
    /// </summary>
    static string Destination(Project p, string extension)
    {
        var folder = p.Resolve("References/RenderClipboard");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, $"Reference-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..34] + extension);
    }
    public static string SaveBitmap(Project p, System.Windows.Media.Imaging.BitmapSource bitmap)
    {
        var file = Destination(p, ".png");
        try
        {
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            // CreateNew refuses an existing file rather than overwriting it.
            using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write))
                encoder.Save(stream);
            Validate(file);
            return file;
        }
        catch
        {
            if (File.Exists(file)) File.Delete(file);
            throw;
        }
    }
    static void Validate(string file)
    {
        // The accepted size range is 1 byte through 20971520 bytes (20 × 1024 × 1024).
        if (!ChatGptRender.IsImage(file) || !File.Exists(file) || new FileInfo(file).Length is < 1 or > 20971520)
            throw new IOException("Use PNG, JPG or WebP reference images up to 20 MB each.");
    }
    /// <summary>Copies validated reference files into the project, removing partial copies on failure.</summary>
    public static List<string> CopyFiles(Project p, IEnumerable<string> files)
    {
        // Duplicates are dropped case-insensitively, and every source is validated before any copy
        // starts, so one bad file copies nothing.
        var names = files.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var source in names) Validate(source);
        var created = new List<string>();
        try
        {
            foreach (var source in names)
            {
                var destination = Destination(p, Path.GetExtension(source).ToLowerInvariant());
                // Recorded before copying so that a copy failing partway still has its partial
                // destination deleted below.
                created.Add(destination);
                File.Copy(source, destination);
            }
            return created;
        }
        catch
        {
            foreach (var destination in created) if (File.Exists(destination)) File.Delete(destination);
            throw;
        }
    }
}

/// <summary>
/// Modal dialog with one checkbox per saved camera, pre-ticked from the completed set; on Save it
/// exposes the ticked camera ids.
/// </summary>
public sealed class RenderCompletedDialog : Window
{
    /// <summary>
    /// Set only by Save; cancelling leaves it null.
    /// </summary>
    public string[] CompletedIds { get; private set; }
    public RenderCompletedDialog(Window owner, List<PreviewCameraEntry> cameras, HashSet<string> completed)
    {
        // Document windows supply their own DialogOwner so the dialog centres on that instead.
        Owner = owner is WorkspaceDocumentWindow window ? window.DialogOwner : owner;
        Title = "Render Completed"; Width = 480; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(18) }; Content = root;
        root.Children.Add(new System.Windows.Controls.TextBlock { Text = "Tick camera angles that are finished. These views will be skipped by background rendering and Generate selected cameras. Untick a view when you want to work on it again.", TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new(0,0,0,12) });
        var checks = new List<(string Id, System.Windows.Controls.CheckBox Box)>();
        foreach (var camera in cameras)
        {
            var check = new System.Windows.Controls.CheckBox { Content = new System.Windows.Controls.TextBlock { Text = camera.Name, TextWrapping = System.Windows.TextWrapping.Wrap }, IsChecked = completed.Contains(camera.Id), Margin = new(0,5,0,5) };
            checks.Add((camera.Id, check)); root.Children.Add(check);
        }
        if (cameras.Count == 0) root.Children.Add(new System.Windows.Controls.TextBlock { Text = "No saved camera angles yet." });
        var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var save = new System.Windows.Controls.Button { Content = "Save", MinHeight = 36 }; buttons.Children.Add(save);
        buttons.Children.Add(new System.Windows.Controls.Button { Content = "Cancel", IsCancel = true });
        root.Children.Add(buttons);
        save.Click += (_, _) => { CompletedIds = checks.Where(c => c.Box.IsChecked == true).Select(c => c.Id).ToArray(); DialogResult = true; };
    }
}
// ── Automatic render archive: visible finals vs diagnostic drafts ────────
/// <summary>Final PNGs stay in Renders/ChatGPT; previews/drafts live in one clearly labelled folder.</summary>
public static class RenderFolders
{
    public const string Drafts = "Old renders & drafts";
    /// <summary>
    /// A top-level Renders folder counts as a draft when it is NativeCache, imported, named like
    /// eight digits, dash, six digits, dash, letters or digits, or matches the folder name of any
    /// history run.
    /// </summary>
    static bool DraftName(Project p, string name) => name.Equals("NativeCache", StringComparison.OrdinalIgnoreCase) || name.Equals("imported", StringComparison.OrdinalIgnoreCase)
        || System.Text.RegularExpressions.Regex.IsMatch(name, @"^\d{8}-\d{6}-[a-zA-Z0-9]+$")
        || p.History.Any(h => Path.GetFileName(h.Run).Equals(name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Maps a full path under Renders to where it sits inside the drafts archive, or null when it
    /// is outside Renders, already archived, or a kept final. For example
    /// Renders\ChatGPT\Batches\a.png maps to Renders\Old renders &amp;
    /// drafts\ChatGPT\Batches\a.png.
    /// </summary>
    static string? Destination(Project p, string full)
    {
        var root = Path.GetFullPath(Path.Combine(p.Root, "Renders")) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
        var relative = full[root.Length..];
        var parts = relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        if (parts.Length == 0 || parts[0] == Drafts) return null;
        if (DraftName(p, parts[0])) return Path.Combine(root, Drafts, relative);
        bool chatGptAudit = parts.Length >= 2 && parts[0].Equals("ChatGPT", StringComparison.OrdinalIgnoreCase)
            && parts[1] is "Batches" or "Handoffs" or "Visibility";
        return chatGptAudit ? Path.Combine(root, Drafts, relative) : null;
    }
    /// <summary>Return the file where generation and the thumbnail strip can continue to find it.</summary>
    public static string Route(Project p, string full)
    {
        var destination = Destination(p, full); if (destination is null) return full;
        var root = Path.Combine(p.Root, "Renders");
        var relative = Path.GetRelativePath(root, full).Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        // Destination is non-null for ChatGPT paths only when there are at least two segments, so
        // relative[1] exists here; ChatGPT subfolders are checked one level deeper because the
        // ChatGPT folder itself stays.
        string activeOld = relative[0].Equals("ChatGPT", StringComparison.OrdinalIgnoreCase) ? Path.Combine(root, relative[0], relative[1]) : Path.Combine(root, relative[0]);
        // While the original folder still exists, keep the original path; otherwise use the archived one.
        return Directory.Exists(activeOld) ? full : destination;
    }
    public static string Existing(Project p, string path)
    {
        // Relative paths go through the project resolver unchanged; only rooted paths that no
        // longer exist are redirected into the archive.
        if (!Path.IsPathRooted(path)) return p.Resolve(path);
        return File.Exists(path) ? path : Route(p, Path.GetFullPath(path));
    }
    public static int Organize(Project p)
    {
        // Nothing is moved while background renders for the project may be writing into these
        // folders.
        if (BackgroundCameraRenders.IsRunning(p)) return 0;
        var root = Path.GetFullPath(Path.Combine(p.Root, "Renders"));
        if (!Directory.Exists(root)) return 0;
        // Exclusive open of the lock file blocks other holders of it for the whole move and
        // rewrite, and throws if it is already held.
        using (new FileStream(Path.Combine(p.Root, ".generation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            var planned = new List<(string Source, string Destination)>();
            foreach (var dir in Directory.GetDirectories(root))
            {
                var name = Path.GetFileName(dir);
                if (DraftName(p, name)) planned.Add((dir, Path.Combine(root, Drafts, name)));
            }
            // Move preview handoff batches out of Renders/ChatGPT.
            foreach (var child in new[] { "Batches", "Handoffs", "Visibility" })
            {
                var source = Path.Combine(root, "ChatGPT", child);
                if (Directory.Exists(source)) planned.Add((source, Path.Combine(root, Drafts, "ChatGPT", child)));
            }
            int moved = 0;
            foreach (var (source, destination) in planned)
            {
                var sourceFull = Path.GetFullPath(source);
                var rootPrefix = string.Concat(root, Path.DirectorySeparatorChar);
                // Both ends must lie strictly inside Renders, otherwise the whole organize is
                // aborted.
                if (!sourceFull.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) || !Path.GetFullPath(destination).StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Invalid render archive path.");
                // Skipped, not failed: a linked root or source, or a destination already taken,
                // leaves that folder where it is.
                if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0
                    || Directory.Exists(destination) || File.Exists(destination)) continue;
                // A linked/reparse ancestor must never become an archive destination.
                var safety = Path.GetDirectoryName(destination)!;
                bool unsafeAncestor = false;
                // Walks from the destination's parent up to Renders itself, stopping at the root,
                // and skips the move if any existing folder on the way is a link.
                for (var current = safety; current.Length >= root.Length; current = Path.GetDirectoryName(current) ?? "")
                {
                    if (Directory.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) { unsafeAncestor = true; break; }
                    if (current == root) break;
                }
                if (unsafeAncestor) continue;
                Directory.CreateDirectory(safety); Directory.Move(source, destination); moved++;
            }
            var marker = Path.Combine(root, Drafts, "folder-layout.txt");
            // Rewriting runs after a move, or once when an archive exists but no marker was
            // written yet; && binds tighter than ||.
            if (moved > 0 || Directory.Exists(Path.Combine(root, Drafts)) && !File.Exists(marker))
            {
                foreach (var jsonFile in Files(root).Where(f => f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        var node = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(jsonFile))!; bool changed = false;
                        Rewrite(node, ref p, ref changed);
                        if (changed)
                        {
                            // The first pre-rewrite copy is kept and never overwritten by later
                            // runs.
                            if (!File.Exists(jsonFile + ".before-folder-layout")) File.Copy(jsonFile, jsonFile + ".before-folder-layout");
                            Json.Save(jsonFile, node);
                        }
                    }
                    catch (System.Text.Json.JsonException) { }
                }
            }
            if (Directory.Exists(Path.Combine(root, Drafts))) File.WriteAllText(marker, "Final images: Renders/ChatGPT. Previews and working files: Renders/Old renders & drafts. No images were deleted.");
            return moved;
        }
    }
    /// <summary>
    /// Recursive file listing that does not descend into linked directories.
    /// </summary>
    static IEnumerable<string> Files(string root) { foreach (var f in Directory.EnumerateFiles(root)) yield return f; foreach (var d in Directory.EnumerateDirectories(root)) { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; foreach (var f in Files(d)) yield return f; } }
    static string RouteValue(Project p, string value)
    {
        try
        {
            var full = Path.IsPathRooted(value) ? Path.GetFullPath(value) : Path.GetFullPath(Path.Combine(p.Root, value));
            var routed = Route(p, full);
            // A value stays as written unless routing changes it and the new target exists, so
            // non-path strings pass through.
            if (routed == full || !File.Exists(routed) && !Directory.Exists(routed)) return value;
            // Relative values stay relative to the project root, written with forward slashes.
            return Path.IsPathRooted(value) ? routed : Path.GetRelativePath(p.Root, routed).Replace('\\', '/');
        }
        catch (ArgumentException) { return value; }
        catch (NotSupportedException) { return value; }
        catch (PathTooLongException) { return value; }
    }
    static void Rewrite(System.Text.Json.Nodes.JsonNode n, ref Project p, ref bool changed)
    {
        // Iterates a snapshot of the object's properties because assigning o[key] during
        // enumeration would modify the collection. Non-string values recurse; numbers, booleans
        // and nulls fall through harmlessly.
        if (n is System.Text.Json.Nodes.JsonObject o) { foreach (var kv in o.ToArray()) if (kv.Value is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s)) { var r = RouteValue(p, s); if (r != s) { o[kv.Key] = r; changed = true; } } else Rewrite(kv.Value!, ref p, ref changed); }
        else if (n is System.Text.Json.Nodes.JsonArray a) for (var i = 0; i < a.Count; i++) if (a[i] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s)) { var r = RouteValue(p, s); if (r != s) { a[i] = r; changed = true; } } else Rewrite(a[i]!, ref p, ref changed);
    }
}
