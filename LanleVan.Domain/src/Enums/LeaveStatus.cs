/*
 * States of a leave, numbered from Pending as 0 to Cancelled as 3.
 */
namespace LanleVan.Domain.Enums;

public enum LeaveStatus
{
    Pending,
    Approved,
    Rejected,
    Cancelled,
}
