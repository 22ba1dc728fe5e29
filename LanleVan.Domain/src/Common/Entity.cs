namespace LanleVan.Domain.Common;

/// <summary>
/// Every row's identity and times: the Id is set at construction, so callers can read it before
/// saving; times are UTC.
/// </summary>
public abstract class Entity
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
