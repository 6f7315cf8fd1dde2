/*
 * Returns the cached archive immediately when its hash already matches. Otherwise it tries each
 * URI in order, up to attempts times each, streaming into a .part file that later attempts resume.
 * A .part file that verifies replaces the archive. A checksum mismatch deletes the .part file and
 * moves on to the next URI, while HTTP and IO errors are recorded and retried. When every URI
 * fails, one IOException joins the last reason recorded for each URI.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace ElviTia;

/// <summary>
/// Downloads an archive into the cache folder and keeps it only when its SHA-256 matches. A partial
/// file left in the cache is resumed with a Range request; a server that ignores the range restarts it.
/// </summary>
public sealed class VerifiedArchiveDownload(HttpClient client, int attempts)
{
    public async Task<string> Get(IReadOnlyList<Uri> uris, string sha256, string cache, IProgress<string> progress, CancellationToken token)
    {
        Directory.CreateDirectory(cache);
        // Every URI writes to a name taken from the first URI's path, so all URIs share one cache
        // file and one .part file. An empty list throws here.
        var name = Path.GetFileName(uris[0].AbsolutePath); var archive = Path.Combine(cache, name); var part = archive + ".part";
        if (File.Exists(archive) && await Matches(archive, sha256, token)) return archive;
        var reasons = new List<string>();
        foreach (var uri in uris)
        {
            string? reason = null;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                    using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    if (have > 0) request.Headers.Range = new(have, null);
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                    // A 416 reply deletes the stale part file. EnsureSuccessStatusCode then
                    // throws, and the catch lets the next attempt start from zero.
                    if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) File.Delete(part);
                    response.EnsureSuccessStatusCode();
                    // A 200 reply to a range request carries the whole file, so the count resets
                    // and the part file is recreated instead of appended to.
                    if (response.StatusCode != HttpStatusCode.PartialContent) have = 0;
                    // Example: with 10 MB already on disk and a 206 reply of 30 MB, total is 40
                    // MB, so 12 MB read shows 30%. Without a Content-Length, total is null and the
                    // report shows whole megabytes read.
                    long? total = response.Content.Headers.ContentLength + have; int shown = -1;
                    await using (var input = await response.Content.ReadAsStreamAsync(token))
                    await using (var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        var buffer = new byte[81920]; int read;
                        while ((read = await input.ReadAsync(buffer, token)) > 0)
                        {
                            await output.WriteAsync(buffer.AsMemory(0, read), token); have += read;
                            int percent = total > 0 ? (int)(have * 100 / total.Value) : (int)(have >> 20);
                            if (percent != shown) { shown = percent; progress.Report(total > 0 ? $"Downloading {name}… {percent}% ({have >> 20} of {total.Value >> 20} MB) from {uri.Authority}" : $"Downloading {name}… {percent} MB from {uri.Authority}"); }
                        }
                    }
                    progress.Report("Checking the download…");
                    if (await Matches(part, sha256, token)) { File.Move(part, archive, true); return archive; }
                    // The break skips any remaining attempts on this URI. The part file is gone,
                    // so the next URI starts fresh.
                    File.Delete(part); reason = $"{uri.Authority}: the file did not match its SHA-256 checksum"; break;
                }
                catch (Exception e) when (e is HttpRequestException or IOException) { reason = $"{uri.Authority}: {e.Message}"; }
            }
            reasons.Add(reason!);
        }
        throw new IOException("The download could not be completed. " + string.Join("; ", reasons));
    }

    static async Task<bool> Matches(string path, string sha256, CancellationToken token)
    {
        await using var file = File.OpenRead(path);
        // Convert.ToHexString yields uppercase hex, and the comparison ignores case, so the
        // expected hash may be given in either case.
        return Convert.ToHexString(await SHA256.HashDataAsync(file, token)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }
}
