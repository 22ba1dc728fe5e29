/*
 * Writes a ReportTable into a single right-to-left worksheet and returns the saved workbook as
 * bytes.
 */
namespace LanleVan.Infrastructure.Integration;

using ClosedXML.Excel;
using LanleVan.Application.Services;

/// <summary>One sheet: the title, the period, the headers, the rows, then the summary pairs.</summary>
public class XlsxExporter : IXlsxExporter
{
    public byte[] Export(ReportTable table, string sheetName)
    {
        using var book = new XLWorkbook();
        // Sheet names are at most 31 characters and may not hold []:*?/\.
        var name = new string((sheetName ?? "").Where(c => !"[]:*?/\\".Contains(c)).ToArray()).Trim();
        // A name left empty falls back to Report, and a longer name keeps only its first 31
        // characters.
        var sheet = book.Worksheets.Add(name.Length == 0 ? "Report" : name[..Math.Min(31, name.Length)]);
        sheet.RightToLeft = true;
        sheet.Cell(1, 1).Value = table.Title;
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(2, 1).Value = $"{table.From:yyyy-MM-dd} — {table.To:yyyy-MM-dd}";
        // Row 1 holds the title, row 2 the period and row 3 stays blank. The headers go in row 4,
        // so data starts at row 5.
        var row = 4;
        for (var c = 0; c < table.Headers.Count; c++)
        {
            sheet.Cell(row, c + 1).Value = table.Headers[c];
            sheet.Cell(row, c + 1).Style.Font.Bold = true;
        }
        foreach (var values in table.Rows)
        {
            row++;
            for (var c = 0; c < values.Count; c++)
                sheet.Cell(row, c + 1).Value = XLCellValue.FromObject(values[c]);
        }
        // This leaves one blank row. For example, with data in rows 5 and 6, the summaries start
        // at row 8; with no rows, they start at row 6.
        row++;
        foreach (var (label, value) in table.Summaries)
        {
            row++;
            sheet.Cell(row, 1).Value = label;
            sheet.Cell(row, 1).Style.Font.Bold = true;
            sheet.Cell(row, 2).Value = value;
        }
        sheet.Columns().AdjustToContents();
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }
}
