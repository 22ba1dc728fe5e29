using LanleVan.Domain.Enums;

namespace LanleVan.Application.Abstractions;

/// <summary>Exports and imports rows for synchronisation.</summary>
public interface ISyncEngine
{
    IReadOnlyList<string> PullTables { get; }
    IReadOnlyList<string> PushTables { get; }

    /// <param name="tables">Subset to export, or null for every pull table.</param>
    Task<SyncExport> ExportAsync(Guid companyId, IEnumerable<string>? tables,
        DateTime? since, int limit, CancellationToken ct);

    /// <summary>
    /// Imports rows for the given company only.
    /// </summary>
    Task<SyncImportResult> ImportAsync(Guid companyId, IReadOnlyList<SyncRow> rows, CancellationToken ct);
}
