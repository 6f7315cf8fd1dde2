/*
 * Decides which files may start a project or feed a change. The two filter strings list the
 * extensions offered in the file dialogs, IsCad picks out drawings, and Validate checks existence,
 * type and size using the image and document tables kept in RevisionFiles.
 */
using System.IO;

namespace ElviTia;

public static class ProjectInputs
{
    public const string Filter = "Supported inputs|*.dwg;*.pdf;*.jpg;*.jpeg;*.png;*.webp;*.doc;*.docx;*.rtf;*.odt;*.txt;*.md;*.csv;*.xls;*.xlsx;*.ppt;*.pptx|Drawings and PDF|*.dwg;*.pdf|Images|*.jpg;*.jpeg;*.png;*.webp|Documents|*.doc;*.docx;*.rtf;*.odt;*.txt;*.md;*.csv;*.xls;*.xlsx;*.ppt;*.pptx";
    /// <summary>
    /// Same groups as Filter with a .max group and an all-files entry added; each pair is a label
    /// followed by its semicolon-separated patterns.
    /// </summary>
    public const string ImportFilter = "All supported imports|*.max;*.dwg;*.pdf;*.jpg;*.jpeg;*.png;*.webp;*.doc;*.docx;*.rtf;*.odt;*.txt;*.md;*.csv;*.xls;*.xlsx;*.ppt;*.pptx|Existing editable 3ds Max model|*.max|Supported inputs|*.dwg;*.pdf;*.jpg;*.jpeg;*.png;*.webp;*.doc;*.docx;*.rtf;*.odt;*.txt;*.md;*.csv;*.xls;*.xlsx;*.ppt;*.pptx|Drawings and PDF|*.dwg;*.pdf|Images|*.jpg;*.jpeg;*.png;*.webp|Documents|*.doc;*.docx;*.rtf;*.odt;*.txt;*.md;*.csv;*.xls;*.xlsx;*.ppt;*.pptx|All files|*.*";
    /// <summary>A CAD drawing (DWG or DXF), read through Cad.Extract rather than sent as a file.</summary>
    public static bool IsCad(string path) => Path.GetExtension(path).ToLowerInvariant() is ".dwg" or ".dxf";
    public static void Validate(string path)
    {
        // Existence is checked first, so the FileInfo length read below never runs on a missing
        // file.
        if (!File.Exists(path)) throw new FileNotFoundException("Select an existing file.");
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (!IsCad(path) && extension != ".max" && !RevisionFiles.IsImage(path) && !RevisionFiles.Documents.ContainsKey(extension))
            throw new InvalidDataException("Unsupported input format. Import a DWG/DXF, PDF, JPG/PNG/WebP, Word, text, spreadsheet or presentation. Existing native model editing currently accepts .max.");
        // Size caps in MB are 250 for CAD and .max, 10 for images and 25 for everything else, so a
        // 30 MB .docx is refused while a 30 MB .dwg passes.
        long limit = IsCad(path) || extension == ".max" ? 250 : RevisionFiles.IsImage(path) ? 10 : 25;
        long length = new FileInfo(path).Length;
        if (length < 1 || length > limit * 1024 * 1024) throw new InvalidDataException($"Input must be non-empty and at most {limit} MB.");
    }
}
