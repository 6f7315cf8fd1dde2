using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ElviTia;

/// <summary>
/// Saved library catalogs (one per modeler, under local application data) and saved AI library
/// choices (per project), so an unchanged request does not ask the AI again.
/// </summary>
public static class LibraryCache
{
    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElviTia", "LibraryCache");

    public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>The saved catalog for this modeler and these folders; rescan reads the folders again.</summary>
    public static async Task<LibraryCatalog> Load(LibrarySettings settings, string modeler, bool rescan, CancellationToken token = default)
    {
        var path = Path.Combine(Folder, "catalog-" + Hash(modeler + "|" + Json.Encode(settings))[..16] + ".json");
        if (!rescan && File.Exists(path)) return Json.Read<LibraryCatalog>(path);
        var catalog = await Task.Run(() => new LibraryCatalog
        {
            Entries = settings.Browse(modeler).Select(c => new LibraryCatalog.Entry { Kind = c.Kind, Path = c.Path, Display = c.Display, Category = c.Category }).ToList()
        }, token);
        Json.Save(path, catalog);
        return catalog;
    }

    /// <summary>At most limit entries sharing words with the need, best match first.</summary>
    public static List<LibraryCandidate> Shortlist(LibraryCatalog catalog, string need, int limit)
    {
        var words = Words(need);
        return catalog.Entries.Select(e => (e, score: Words(e.Category + " " + e.Display).Count(words.Contains)))
            .Where(x => x.score > 0).OrderByDescending(x => x.score).ThenBy(x => x.e.Display, StringComparer.OrdinalIgnoreCase)
            .Take(limit).Select(x => x.e.Candidate()).ToList();
    }

    /// <summary>The saved choice for the same candidates, drawing and request; otherwise asks and saves the answer.</summary>
    public static async Task<IReadOnlyList<LibraryCandidate>> Select(Project project, List<LibraryCandidate> candidates, string drawing, string revision,
        Func<IReadOnlyList<LibraryCandidate>, Task<IReadOnlyList<LibraryCandidate>>> ask, Action<string> progress, CancellationToken token)
    {
        var path = project.Resolve("Cache/library-selection-" + Hash(string.Join("\n", candidates.Select(c => c.Path)) + "\n" + drawing + "\n" + revision)[..16] + ".json");
        if (File.Exists(path))
        {
            var saved = Json.Read<string[]>(path);
            var found = saved.Select(s => candidates.FirstOrDefault(c => c.Path == s)).ToList();
            if (found.All(c => c != null)) return found!;
        }
        progress("Choosing library models…");
        token.ThrowIfCancellationRequested();
        var chosen = await ask(candidates);
        Json.Save(path, chosen.Select(c => c.Path).ToArray());
        return chosen;
    }

    static HashSet<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]{3,}").Select(m => m.Value.TrimEnd('s')).ToHashSet();
}
