using LanleVan.Domain.Common;

namespace LanleVan.Domain.Entities;

/// <summary>A key/value setting of the local edition.</summary>
public class LocalSetting : Entity
{
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}
