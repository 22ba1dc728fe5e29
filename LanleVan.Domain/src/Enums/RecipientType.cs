/*
 * Kinds of notification recipient. CompanyUser is 0 and Employee is 1.
 */
namespace LanleVan.Domain.Enums;

public enum RecipientType
{
    CompanyUser,
    Employee,
}
