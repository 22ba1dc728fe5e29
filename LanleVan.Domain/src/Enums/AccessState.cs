/*
 * Lists a company's access states. The values follow declaration order, from Trial as 0 to
 * Suspended as 4.
 */
namespace LanleVan.Domain.Enums;

public enum AccessState
{
    Trial,
    Active,
    Grace,
    Expired,
    Suspended,
}
