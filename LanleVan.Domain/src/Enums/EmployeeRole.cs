/*
 * Roles of an employee. Employee is 0 and Manager is 1, by declaration order.
 */
namespace LanleVan.Domain.Enums;

public enum EmployeeRole
{
    Employee,
    Manager,
}
