using LanleVan.Domain.Common;

namespace LanleVan.Domain.Entities;

/// <summary>A platform text (terms, privacy, ...) per key and language.</summary>
public class PlatformDocument : Entity
{
    public string Key { get; set; } = "";
    public string Language { get; set; } = "";
    public string Text { get; set; } = "";
    public string? UpdatedByName { get; set; }
}
