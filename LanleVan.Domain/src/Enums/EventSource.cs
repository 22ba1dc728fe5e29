/*
 * Where an event came from, numbered from Employee as 0 to System as 3.
 */
namespace LanleVan.Domain.Enums;

public enum EventSource
{
    Employee,
    Manual,
    Request,
    System,
}
