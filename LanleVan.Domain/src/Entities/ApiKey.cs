using LanleVan.Domain.Common;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

/// <summary>A service key; only its prefix and SHA-256 hash are stored.</summary>
public class ApiKey : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public string Name { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string KeyHash { get; set; } = "";
    public Guid? CreatedByUserId { get; set; }
    public DateTime? RevokedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
}
