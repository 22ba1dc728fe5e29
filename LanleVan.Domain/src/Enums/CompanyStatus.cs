/*
 * Company lifecycle states, numbered in declaration order from Active as 0 to Closed as 3.
 */
namespace LanleVan.Domain.Enums;

public enum CompanyStatus
{
    Active,
    PendingActivation,
    Suspended,
    Closed,
}
