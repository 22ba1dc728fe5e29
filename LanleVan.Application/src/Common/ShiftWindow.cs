using LanleVan.Application.Common;
using LanleVan.Domain.Entities;

namespace LanleVan.Application.Common;

/// <summary>
/// The UTC interval during which a given date's shift is "the shift of that date" — including any
/// early / late-arrival tolerance. A shift that crosses midnight ends on the day after its business date.
///
/// <para><b>Flexible shifts (<c>Shift.IsFlexible</c>) have no fixed start/end/tolerance window at all</b>
/// — employees may arrive at any time: one whole-business-day window (business-timezone midnight to the
/// next local midnight, expressed in UTC), accepting a clock-in at any moment of that day.</para>
/// </summary>
public readonly record struct ShiftWindow(DateOnly BusinessDate, DateTime StartUtc, DateTime EndUtc, DateTime EarliestClockInUtc, DateTime LatestClockInUtc)
{
    public bool AcceptsClockInAt(DateTime utc) => utc >= EarliestClockInUtc && utc <= LatestClockInUtc;

    public static ShiftWindow For(Shift shift, DateOnly businessDate, TimeZoneInfo tz)
    {
        if (shift.IsFlexible)
        {
            var dayStart = TimeZones.ToUtc(businessDate, TimeOnly.MinValue, tz);
            var dayEnd = TimeZones.ToUtc(businessDate.AddDays(1), TimeOnly.MinValue, tz);
            // Both bounds are inclusive, so the latest clock-in stops one second short of the next
            // local midnight, which belongs to the next day's window.
            return new ShiftWindow(businessDate, dayStart, dayEnd, dayStart, dayEnd.AddSeconds(-1));
        }
        var start = TimeZones.ToUtc(businessDate, shift.StartTime, tz);
        var endBase = shift.CrossesMidnight ? businessDate.AddDays(1) : businessDate;
        var end = TimeZones.ToUtc(endBase, shift.EndTime, tz);
        // Negative early tolerance counts as zero.
        var earliest = start.AddMinutes(-Math.Max(0, shift.ClockInWindowBeforeMinutes));
        // Zero or negative late tolerance means a clock-in is accepted until the shift ends; a
        // positive one is capped at the end, so 09:00–17:00 with 600 minutes still stops at 17:00.
        var latest = shift.ClockInWindowAfterMinutes > 0 ? start.AddMinutes(shift.ClockInWindowAfterMinutes) : end;
        if (latest > end) latest = end;
        return new ShiftWindow(businessDate, start, end, earliest, latest);
    }
}
