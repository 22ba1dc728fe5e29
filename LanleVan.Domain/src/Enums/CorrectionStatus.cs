/*
 * States of a correction request: Pending is 0, Approved 1 and Rejected 2.
 */
namespace LanleVan.Domain.Enums;

public enum CorrectionStatus
{
    Pending,
    Approved,
    Rejected,
}
