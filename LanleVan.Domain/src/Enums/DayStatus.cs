/*
 * Outcomes for one attendance day, numbered from Present as 0 to MissingClockOut as 7.
 */
namespace LanleVan.Domain.Enums;

public enum DayStatus
{
    Present,
    Partial,
    Absent,
    OnLeave,
    Holiday,
    WeeklyOff,
    OpenShift,
    MissingClockOut,
}
