/*
 * A company-owned queue entry whose DeliveredAt stays null until it is set.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class SyncQueueItem : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public DateTime? DeliveredAt { get; set; }
}
