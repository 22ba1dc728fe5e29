/*
 * Checks scheduling and subscription rules in memory, with no database. A shift, a business date
 * and a time zone are turned into a UTC clock-in window. Lateness and session closing are computed
 * from a session's own fields. A company's trial, subscription and status are mapped to an access
 * state. Every expectation follows from the fixed day and the Amman zone held in the static
 * fields.
 */
using LanleVan.Application.Common;
using LanleVan.Application.Services;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;

namespace LanleVan.Tests.Domain;

public class ScheduleRulesTests
{
    /// <summary>
    /// Amman is three hours ahead of UTC on the test day, so each expected UTC value is the local
    /// time minus three hours.
    /// </summary>
    private static readonly TimeZoneInfo Amman = TimeZones.Find("Asia/Amman");
    private static readonly DateOnly Day = new(2026, 3, 10);

    [Fact]
    public void Shift_window_applies_tolerances_and_crosses_midnight()
    {
        // The after-tolerance of 600 minutes is longer than the 480-minute shift, so the latest
        // clock-in is clamped to the shift end instead of landing at 19:00 local.
        var day = new Shift { StartTime = new(9, 0), EndTime = new(17, 0), ClockInWindowBeforeMinutes = 30, ClockInWindowAfterMinutes = 600 };
        var w = ShiftWindow.For(day, Day, Amman);
        Assert.Equal(new DateTime(2026, 3, 10, 6, 0, 0), w.StartUtc);          // UTC+3
        Assert.Equal(w.StartUtc.AddMinutes(-30), w.EarliestClockInUtc);
        Assert.Equal(w.EndUtc, w.LatestClockInUtc);                             // late tolerance capped at the end
        Assert.False(w.AcceptsClockInAt(w.EarliestClockInUtc.AddSeconds(-1)));

        day.ClockInWindowBeforeMinutes = -5;
        day.ClockInWindowAfterMinutes = 15;
        w = ShiftWindow.For(day, Day, Amman);
        Assert.Equal(w.StartUtc, w.EarliestClockInUtc);
        Assert.Equal(w.StartUtc.AddMinutes(15), w.LatestClockInUtc);

        // The end of 06:00 is earlier than the start of 22:00, so it rolls to the next day: 06:00
        // local becomes 03:00 UTC. The business date stays the start day.
        var night = new Shift { StartTime = new(22, 0), EndTime = new(6, 0) };
        w = ShiftWindow.For(night, Day, Amman);
        Assert.Equal(new DateTime(2026, 3, 11, 3, 0, 0), w.EndUtc);
        Assert.Equal(Day, w.BusinessDate);

        // For a flexible shift the set times are ignored and the whole local day is open: local
        // midnight is 21:00 UTC the day before, and 23:59:59 local is 20:59:59 UTC.
        var flexible = new Shift { IsFlexible = true, StartTime = new(9, 0), EndTime = new(17, 0) };
        w = ShiftWindow.For(flexible, Day, Amman);
        Assert.Equal(new DateTime(2026, 3, 9, 21, 0, 0), w.EarliestClockInUtc);
        Assert.Equal(new DateTime(2026, 3, 10, 20, 59, 59), w.LatestClockInUtc);
    }

    [Fact]
    public void Close_session_and_late_minutes()
    {
        var start = new DateTime(2026, 3, 10, 6, 0, 0, DateTimeKind.Utc);
        var s = new AttendanceSession
        {
            ScheduledStartUtc = start, ScheduledEndUtc = start.AddHours(8), LateGraceMinutes = 10, DeductBreaks = true,
            ClockInAt = start.AddMinutes(25), Status = SessionStatus.Open, OpenSessionKey = "k", BreakMinutes = 15,
            BreakStartedAt = start.AddHours(7),
        };
        // 25 minutes late is beyond the 10-minute grace, so all 25 count, not 15.
        Assert.Equal(25, AttendanceService.ComputeLate(s, null));
        // The departure covers the first 20 minutes, which leaves 25 - 20 = 5 late minutes. That
        // is within the grace, so the result is 0.
        var departure = new Departure { FromUtc = start, ToUtc = start.AddMinutes(20) };
        Assert.Equal(0, AttendanceService.ComputeLate(s, [departure]));   // 5 minutes left, within grace
        s.IsFlexible = true;
        Assert.Equal(0, AttendanceService.ComputeLate(s, null));

        // Closing 7h30 after the start ends the running break: 15 + 30 = 45 break minutes. Worked
        // time runs from the clock-in at +25 to +7h30, which is 425 minutes, minus 45 because
        // DeductBreaks is set. The early leave is 8h - 7h30 = 30.
        AttendanceService.CloseSession(s, start.AddHours(7).AddMinutes(30), SessionStatus.Completed);
        Assert.Null(s.OpenSessionKey);
        Assert.Null(s.BreakStartedAt);
        Assert.Equal(45, s.BreakMinutes);
        Assert.Equal(7 * 60 + 5 - 45, s.WorkedMinutes);
        Assert.Equal(30, s.EarlyLeaveMinutes);
        Assert.False(s.IsOpen);
    }

    [Fact]
    public void Company_access_states()
    {
        var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        var c = new Company { TrialEndsAt = now.AddDays(1), GracePeriodDays = 5 };
        Assert.Equal(AccessState.Trial, c.GetAccessState(now));
        // The trial ended 3 days ago, inside the 5-day grace period; at 6 days it is Expired.
        c.TrialEndsAt = now.AddDays(-3);
        Assert.Equal(AccessState.Grace, c.GetAccessState(now));
        c.TrialEndsAt = now.AddDays(-6);
        Assert.Equal(AccessState.Expired, c.GetAccessState(now));
        // A running subscription outweighs the expired trial. Once the subscription lapses it gets
        // the same grace period.
        c.SubscriptionEndsAt = now.AddDays(30);
        Assert.Equal(AccessState.Active, c.GetAccessState(now));
        c.SubscriptionEndsAt = now.AddDays(-2);
        Assert.Equal(AccessState.Grace, c.GetAccessState(now));
        // Suspended status wins over every date.
        c.Status = CompanyStatus.Suspended;
        Assert.Equal(AccessState.Suspended, c.GetAccessState(now));
    }
}
