/*
 * Lists report kinds and declares rendering a ReportTable into XLSX bytes on a named sheet.
 */
namespace LanleVan.Application.Services;

public enum ReportKind
{
    Attendance,
    Absence,
    Late,
    Leaves,
    Full,
    EarlyLeave,
    Departures
}

/// <summary>XLSX rendering seam.</summary>
public interface IXlsxExporter
{
    byte[] Export(ReportTable table, string sheetName);
}
