/*
 * Builds a one-sheet .xlsx workbook in memory and returns its bytes. Create turns the title,
 * notes, headers and rows into worksheet XML through the local add, which numbers rows from a
 * shared counter. It then writes the package parts into a zip archive: content types, package and
 * workbook relationships, the workbook, a style sheet and the worksheet. Cell style index 1 in
 * that style sheet is the bold font used by the title and header rows.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace ElviTia.Commercial;

/// <summary>
/// A one-sheet .xlsx report: title and notes rows, a bold header row, then the data rows.
/// Numbers become numeric cells, null an empty cell, anything else an inline string.
/// </summary>
public static class ReportWorkbook
{
    /// <summary>
    /// Sheet is a content-type prefix; the content-types part appends sheet.main+xml, worksheet+xml
    /// or styles+xml to it.
    /// </summary>
    const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships", Pack = "http://schemas.openxmlformats.org/package/2006/relationships", Sheet = "application/vnd.openxmlformats-officedocument.spreadsheetml.";

    public static byte[] Create(string title, string notes, IReadOnlyList<string> headers, IEnumerable<object?[]> rows)
    {
        XNamespace ns = Main;
        // r is shared by every add call and is incremented before a row is written, so rows are
        // numbered from 1.
        var data = new XElement(ns + "sheetData"); int r = 0;
        void add(IEnumerable<object?> values, int style = 0)
        {
            r++;
            data.Add(new XElement(ns + "row", new XAttribute("r", r), values.Select((v, i) =>
            {
                // The reference joins the column letters with the row number, e.g. the third value
                // (i = 2) of row 4 gives C4.
                var cell = new XElement(ns + "c", new XAttribute("r", Column(i) + r));
                // Style 0 is left out so the cell falls back to the default format; 1 selects the
                // bold cell format.
                if (style != 0) cell.Add(new XAttribute("s", style));
                // Only these numeric types become numeric cells, written in the invariant culture
                // so 1.5 never becomes 1,5. Any other non-null value, such as a bool or a date,
                // becomes an inline string, and null leaves the cell without a value.
                if (v is byte or short or int or long or float or double or decimal) cell.Add(new XElement(ns + "v", Convert.ToString(v, CultureInfo.InvariantCulture)));
                else if (v != null) cell.Add(new XAttribute("t", "inlineStr"), new XElement(ns + "is", new XElement(ns + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), Convert.ToString(v, CultureInfo.InvariantCulture))));
                return cell;
            })));
        }
        // Fixed layout: the bold title in row 1, notes in row 2, the bold header in row 3 and data
        // from row 4.
        add([title], 1); add([notes]); add(headers, 1);
        foreach (var row in rows) add(row);
        using var file = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed, and the archive
        // must be disposed before ToArray so its entries are complete.
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create, true))
        {
            void put(string path, string xml) { using var writer = new StreamWriter(zip.CreateEntry(path).Open()); writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml); }
            put("[Content_Types].xml", $"<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"{Sheet}sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"{Sheet}worksheet+xml\"/><Override PartName=\"/xl/styles.xml\" ContentType=\"{Sheet}styles+xml\"/></Types>");
            put("_rels/.rels", $"<Relationships xmlns=\"{Pack}\"><Relationship Id=\"rId1\" Type=\"{Rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            put("xl/workbook.xml", $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Rel}\"><sheets><sheet name=\"Report\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            put("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{Pack}\"><Relationship Id=\"rId1\" Type=\"{Rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Type=\"{Rel}/styles\" Target=\"styles.xml\"/></Relationships>");
            put("xl/styles.xml", $"<styleSheet xmlns=\"{Main}\"><fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts><fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills><borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders><cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs><cellXfs count=\"2\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/><xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs></styleSheet>");
            put("xl/worksheets/sheet1.xml", new XElement(ns + "worksheet", data).ToString(SaveOptions.DisableFormatting));
        }
        return file.ToArray();
    }

    /// <summary>
    /// Zero-based index to column letters: 0 to 25 give A to Z, 26 gives Column(0) + A = AA, and 52
    /// gives Column(1) + A = BA.
    /// </summary>
    static string Column(int index) => index < 26 ? ((char)('A' + index)).ToString() : Column(index / 26 - 1) + (char)('A' + index % 26);
}
