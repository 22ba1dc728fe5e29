/*
 * Roles of a company user. Admin is 0 and Hr is 1, by declaration order.
 */
namespace LanleVan.Domain.Enums;

public enum CompanyUserRole
{
    Admin,
    Hr,
}
