namespace ElviTia;

/// <summary>The scanned library folders: one entry per model or texture file.</summary>
public sealed class LibraryCatalog
{
    public List<Entry> Entries { get; set; } = new();

    public sealed class Entry
    {
        public string Kind { get; set; } = "";
        public string Path { get; set; } = "";
        public string Display { get; set; } = "";
        public string Category { get; set; } = "";
        public LibraryCandidate Candidate() => new(Kind, Path, Display, Category);
    }
}
