namespace LanleVan.Application.Services;

/// <summary>The local (on-premise) edition's settings (appsettings "Local").</summary>
public class LocalOptions
{
    public bool Enabled { get; set; }
    public string CentralUrl { get; set; } = "";
    public string AppVersion { get; set; } = "1.0.0";
    public int SyncIntervalMinutes { get; set; } = 5;
}

/// <summary>appsettings "Support": the address that also receives the owners' notices.</summary>
public class SupportOptions
{
    public string? Email { get; set; }
}
