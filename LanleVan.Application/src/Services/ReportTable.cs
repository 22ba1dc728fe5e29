/*
 * Carries one report's kind, title, date range, column headers, rows of untyped cells and
 * name-value summaries.
 */
using LanleVan.Domain.Enums;

namespace LanleVan.Application.Services;

public record ReportTable(
    ReportKind Kind,
    string Title,
    DateOnly From,
    DateOnly To,
    List<string> Headers,
    List<List<object>> Rows,
    List<(string Name, string Value)> Summaries
);
