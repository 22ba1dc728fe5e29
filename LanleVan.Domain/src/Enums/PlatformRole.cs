/*
 * Roles of a platform user. Owner is 0 and Support is 1, by declaration order.
 */
namespace LanleVan.Domain.Enums;

public enum PlatformRole
{
    Owner,
    Support,
}
