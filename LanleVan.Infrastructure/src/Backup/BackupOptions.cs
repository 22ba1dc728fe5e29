namespace LanleVan.Infrastructure.Backup;

/// <summary>appsettings "Backup". With SourceUrl and Key set, this instance mirrors that one.</summary>
public class BackupOptions
{
    public string? SourceUrl { get; set; }
    public string? Key { get; set; }
    public int IntervalMinutes { get; set; } = 60;
    /// <summary>Files per manifest portion.</summary>
    public int PortionFiles { get; set; } = 500;
    /// <summary>Days a photo is kept in the copy beyond its plan's retention.</summary>
    public int RetentionGraceDays { get; set; } = 7;
    /// <summary>Backup:Only: nothing but the mirror runs in the background.</summary>
    public bool Only { get; set; }
}
