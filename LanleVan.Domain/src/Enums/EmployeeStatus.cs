/*
 * Employment states: Active is 0, Inactive 1 and Terminated 2, by declaration order.
 */
namespace LanleVan.Domain.Enums;

public enum EmployeeStatus
{
    Active,
    Inactive,
    Terminated,
}
