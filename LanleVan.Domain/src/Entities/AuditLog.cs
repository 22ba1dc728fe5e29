/*
 * Holds one audited action: who acted, on which entity, with optional JSON snapshots from before
 * and after, and the caller's IP address.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;

namespace LanleVan.Domain.Entities;

public class AuditLog : Entity
{
    /// <summary>
    /// CompanyId is nullable, so an entry need not belong to a company.
    /// </summary>
    public Guid? CompanyId { get; set; }
    public ActorType ActorType { get; set; }
    public Guid? ActorId { get; set; }
    public string? ActorName { get; set; }
    /// <summary>
    /// Set apart from ActorId when one identity acts as another.
    /// </summary>
    public Guid? ImpersonatorId { get; set; }
    public string Action { get; set; } = "";
    public string EntityType { get; set; } = "";
    public Guid? EntityId { get; set; }
    public string? BeforeJson { get; set; }
    public string? AfterJson { get; set; }
    public string? IpAddress { get; set; }
}
