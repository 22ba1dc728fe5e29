/*
 * One entry in a company's subscription history: the event type, an optional plan, a billing
 * period and amount, a note, and the platform user who recorded it.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class SubscriptionEvent : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public SubscriptionEventType Type { get; set; }
    public Guid? PlanId { get; set; }
    public DateTime? PeriodStart { get; set; }
    public DateTime? PeriodEnd { get; set; }
    public decimal? Amount { get; set; }
    public string? Note { get; set; }
    public Guid? CreatedByPlatformUserId { get; set; }
}
