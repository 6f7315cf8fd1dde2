/*
 * Drives VerifiedArchiveDownload with a handler that records every request and builds each reply
 * from a function. The tests check SHA-256 verification with fallback to a second address, reuse
 * of an archive already in the cache, resuming a .part file with a Range request, and the error
 * raised once every attempt fails.
 */
using System.Net;
using System.Security.Cryptography;
using ElviTia;

public class VerifiedArchiveDownloadTests
{
    sealed class Servers(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Seen { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) { Seen.Add(request); return Task.FromResult(reply(request)); }
    }

    static readonly byte[] Good = "real archive"u8.ToArray();
    static readonly string Sha = Convert.ToHexString(SHA256.HashData(Good));
    static readonly Uri[] Addresses = [new("http://127.0.0.1:1/a.zip"), new("http://127.0.0.1:2/a.zip")];
    static string Cache() => Path.Combine(Path.GetTempPath(), "vad-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The 2 passed to the constructor fits the failure test, where two addresses produce four
    /// requests.
    /// </summary>
    static Task<string> Get(Servers servers, string cache) => new VerifiedArchiveDownload(new HttpClient(servers), 2).Get(Addresses, Sha, cache, new Progress<string>(), CancellationToken.None);

    [Fact]
    public async Task RejectsMismatchFallsBackToSecondAddressAndKeepsVerifiedArchive()
    {
        // Port 1 returns bytes whose hash does not match, so the download must move on to port 2.
        var servers = new Servers(r => new(HttpStatusCode.OK) { Content = new ByteArrayContent(r.RequestUri!.Port == 1 ? "tampered"u8.ToArray() : Good) });
        var cache = Cache();
        var archive = await Get(servers, cache);
        Assert.Equal(Good, File.ReadAllBytes(archive));
        Assert.Equal([1, 2], servers.Seen.Select(r => r.RequestUri!.Port));
        // Only the verified archive remains in the cache, with no partial file left behind.
        Assert.Equal([archive], Directory.GetFiles(cache));
        // A second Get returns the cached path and sends no new request, so the count stays at
        // two.
        Assert.Equal(archive, await Get(servers, cache));
        Assert.Equal(2, servers.Seen.Count);
    }

    [Fact]
    public async Task ResumesPartialFileWithRangeRequest()
    {
        // The partial file holds the first 5 bytes. The server answers 206 with the bytes from the
        // requested Range start, so the result equals Good only if the download appends from
        // offset 5.
        var cache = Cache(); Directory.CreateDirectory(cache); File.WriteAllBytes(Path.Combine(cache, "a.zip.part"), Good[..5]);
        var servers = new Servers(r => new(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(Good[(int)r.Headers.Range!.Ranges.Single().From!.Value..]) });
        Assert.Equal(Good, File.ReadAllBytes(await Get(servers, cache)));
    }

    [Fact]
    public async Task FailsWithEachAddressReasonAfterAllAttempts()
    {
        var servers = new Servers(_ => new(HttpStatusCode.NotFound));
        var error = await Assert.ThrowsAsync<IOException>(() => Get(servers, Cache()));
        // Four requests were made and all returned 404. The IOException message names the second
        // address and the status code.
        Assert.Equal(4, servers.Seen.Count);
        Assert.Contains("127.0.0.1:2", error.Message); Assert.Contains("404", error.Message);
    }
}
