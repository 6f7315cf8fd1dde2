/*
 * Builds a workbook in memory, opens it as a zip, and checks that the package parts load as XML
 * and that special characters are escaped in the sheet. The title goes in A1, the notes in A2, the
 * headers in row 3 and the data from row 4 on.
 */
using System.IO.Compression;
using System.Xml.Linq;
using ElviTia.Commercial;

public class ReportWorkbookTests
{
    [Fact]
    public void WritesEscapedHeaderAndRowCellsBelowTitleAndNotes()
    {
        using var zip = new ZipArchive(new MemoryStream(ReportWorkbook.Create("Room <1>", "Notes & more", ["Work & stage", "Credits"], [["Plan \"A\"", 2.5m], [null, 3]])));
        foreach (var part in new[] { "[Content_Types].xml", "_rels/.rels", "xl/workbook.xml", "xl/_rels/workbook.xml.rels", "xl/styles.xml" }) XDocument.Load(zip.GetEntry(part)!.Open());
        var xml = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd();
        Assert.Contains("Room &lt;1&gt;", xml); Assert.Contains("Notes &amp; more", xml);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // c.Value gives the unescaped text, so the expected values show raw characters. The null
        // cell still yields an empty A5, and the integer 3 lands in B5.
        var cells = XDocument.Parse(xml).Descendants(ns + "c").Select(c => (string)c.Attribute("r")! + "=" + c.Value).ToArray();
        Assert.Equal(["A1=Room <1>", "A2=Notes & more", "A3=Work & stage", "B3=Credits", "A4=Plan \"A\"", "B4=2.5", "A5=", "B5=3"], cells);
    }
}
