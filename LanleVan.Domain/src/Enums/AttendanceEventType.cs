/*
 * Kinds of attendance event, numbered in declaration order from ClockIn as 0 to BreakEnd as 3.
 */
namespace LanleVan.Domain.Enums;

public enum AttendanceEventType
{
    ClockIn,
    ClockOut,
    BreakStart,
    BreakEnd,
}
