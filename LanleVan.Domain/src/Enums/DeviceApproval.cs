/*
 * Approval states of a device: Pending is 0, Approved 1 and Rejected 2.
 */
namespace LanleVan.Domain.Enums;

public enum DeviceApproval
{
    Pending,
    Approved,
    Rejected,
}
