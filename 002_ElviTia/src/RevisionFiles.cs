namespace ElviTia;

/// <summary>Files attached to the next revision request, copied into the project's References/Revisions folder.</summary>
public static class RevisionFiles
{
    static readonly string[] Images = [".png", ".jpg", ".jpeg", ".webp"];

    /// <summary>Document types sent as input files, by lowercase extension, with their MIME type.</summary>
    public static readonly IReadOnlyDictionary<string, string> Documents = new Dictionary<string, string>
    {
        [".pdf"] = "application/pdf", [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".rtf"] = "application/rtf", [".odt"] = "application/vnd.oasis.opendocument.text",
        [".txt"] = "text/plain", [".md"] = "text/markdown", [".csv"] = "text/csv",
        [".xls"] = "application/vnd.ms-excel", [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".ppt"] = "application/vnd.ms-powerpoint", [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation"
    };

    public static bool IsImage(string path) => Images.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static bool HasImages(Project p) => p.RevisionAttachments.Any(IsImage);

    /// <summary>Each file must be a supported, non-empty input within its size limit.</summary>
    public static void Validate(IEnumerable<string> files)
    {
        foreach (var file in files)
        {
            // A 3ds Max model starts a project (ProjectInputs accepts it for that); it is no reference for a change.
            if (Path.GetExtension(file).Equals(".max", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Attach a DWG/DXF, PDF, JPG/PNG/WebP or document. A 3ds Max model can only start a project.");
            ProjectInputs.Validate(file);
        }
    }

    /// <summary>Copies the files into the project (at most 10 attachments) and makes any prepared revision stale.</summary>
    public static void Add(Project p, IEnumerable<string> files)
    {
        var list = files.ToList();
        Validate(list);
        if (p.RevisionAttachments.Count + list.Count > 10) throw new InvalidDataException("Attach at most 10 files to one change.");
        foreach (var file in list)
        {
            var relative = "References/Revisions/" + Guid.NewGuid().ToString("N") + "/" + Path.GetFileName(file);
            Directory.CreateDirectory(Path.GetDirectoryName(p.Resolve(relative))!);
            File.Copy(file, p.Resolve(relative));
            p.RevisionAttachments.Add(relative);
        }
        InvalidateDraft(p);
    }

    /// <summary>Removes every attachment and its wall destination.</summary>
    public static void Clear(Project p)
    {
        foreach (var file in p.RevisionAttachments) p.ReferenceTargets.Remove(file);
        p.RevisionAttachments.Clear();
        InvalidateDraft(p);
    }

    /// <summary>A prepared (pending) revision no longer matches its inputs and must be planned again.</summary>
    public static void InvalidateDraft(Project p) { p.PendingRun = ""; p.PendingRevision = ""; }
}
