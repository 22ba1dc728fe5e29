using System.Text.Json;

namespace LanleVan.Application.Abstractions;

/// <summary>One row of a table, identified by table and id; Stamp is its UpdatedAt ?? CreatedAt.</summary>
public record SyncRow(string Table, Guid Id, DateTime Stamp, JsonElement Data);

public record SyncExport(List<SyncRow> Rows, bool HasMore);

public record SyncImportResult(int Applied, List<string> Errors, List<string> FilePaths);

public class SyncPushRequest
{
    public List<SyncRow> Rows { get; set; } = new();
    public string? MachineName { get; set; }
    public string? AppVersion { get; set; }
}

public class SyncPushResponse
{
    public int Applied { get; set; }
    public List<string> Errors { get; set; } = new();
    /// <summary>Stored files the pushed rows reference that the central side lacks.</summary>
    public List<string> MissingFiles { get; set; } = new();
    public DateTime ServerTime { get; set; }
}

public class SyncPullRequest
{
    public DateTime? Since { get; set; }
    public string? MachineName { get; set; }
    public string? AppVersion { get; set; }
}

public class SyncPullResponse
{
    public List<SyncRow> Rows { get; set; } = new();
    public bool HasMore { get; set; }
    public DateTime ServerTime { get; set; }
    public SyncLicenseStatus? License { get; set; }
}

public class SyncLicenseStatus
{
    public bool Revoked { get; set; }
    /// <summary>The company's newest valid key, when it is not the one presented.</summary>
    public string? RenewedKey { get; set; }
}
