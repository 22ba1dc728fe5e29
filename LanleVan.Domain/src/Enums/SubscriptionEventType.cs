/*
 * Kinds of subscription event, numbered from TrialStarted as 0 to Resumed as 5.
 */
namespace LanleVan.Domain.Enums;

public enum SubscriptionEventType
{
    TrialStarted,
    Activated,
    Renewed,
    PlanChanged,
    Suspended,
    Resumed,
}
