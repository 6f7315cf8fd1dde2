/*
 * Holds an office title block, stores it as JSON in the user's local application data folder, and
 * renders it as plain-text caption lines or an HTML title block for sheets.
 */
using System.IO;
using System.Net;

namespace ElviTia;

// One office title block shared by drawing exports.
public sealed class DrawingTemplate
{
    public string Company { get; set; } = "";
    public string Architect { get; set; } = "";
    public string Address { get; set; } = "";
    public string Contact { get; set; } = "";
    public string DrawnBy { get; set; } = "";
    public string CheckedBy { get; set; } = "";
    public string Footer { get; set; } = "Dimensions govern. Verify dimensions on site.";
    public string Paper { get; set; } = "A3";

    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElviTia", "drawing-template.json");
    /// <summary>
    /// Returns null when no file exists at the given or default path.
    /// </summary>
    public static DrawingTemplate? LoadDefault(string? path = null) => File.Exists(path ?? DefaultPath) ? Json.Read<DrawingTemplate>(path ?? DefaultPath) : null;
    public void SaveDefault(string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes a .tmp file first and then replaces the target, so a failed write leaves the
        // previous template in place.
        var temporary = path + ".tmp"; Json.Save(temporary, this); File.Move(temporary, path, true);
    }
    /// <summary>
    /// Blank parts are dropped so no empty separators appear; if all four are blank, the result is
    /// an empty string.
    /// </summary>
    public string Identity => string.Join(" · ", new[] { Company, Architect, Address, Contact }.Where(x => !string.IsNullOrWhiteSpace(x)));
    /// <summary>
    /// Five lines joined by newlines, so an empty Identity still leaves an empty first line. The
    /// date is the current local time with the current culture's month name.
    /// </summary>
    public string Caption(string project, string view, string revision, string units)
        => string.Join("\n", Identity, $"{project} · {view}", $"Revision {revision} · {units} · Fit to sheet / NTS · {DateTime.Now:dd MMM yyyy}",
            $"Drawn: {DrawnBy} · Checked: {CheckedBy}", Footer);
    public string Html(string project, string view, string revision, string units, int number)
    {
        // Every text value is HTML-encoded; only the sheet number and the date are inserted
        // directly.
        static string H(string s) => WebUtility.HtmlEncode(s);
        return "<div class='titleblock'>" +
            $"<div><strong>{H(Company)}</strong><br>{H(Architect)}<br>{H(Address)}<br>{H(Contact)}</div>" +
            $"<div><strong>{H(project)}</strong><br>{H(view)}<br>Revision {H(revision)} · Sheet {number}<br>{H(units)} · Fit to sheet / NTS · {DateTime.Now:dd MMM yyyy}</div>" +
            $"<div>Drawn: {H(DrawnBy)}<br>Checked: {H(CheckedBy)}<br>{H(Footer)}</div></div>";
    }
}
