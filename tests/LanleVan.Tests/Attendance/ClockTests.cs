/*
 * Exercises AttendanceService.ClockAsync against the fixture's Day shift. It covers a full session
 * with a break, each refusal with its code and status, policy exemptions, idempotent replays, and
 * clock status, including a night shift that belongs to the day before. Every call is preceded by
 * At, because lateness, windows and trial expiry are all read from the test clock.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Services;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static LanleVan.Domain.Enums.AttendanceEventType;

namespace LanleVan.Tests.Attendance;

public class ClockTests : AttendanceFixture
{
    private static MemoryStream Photo() => new([1, 2, 3]);

    [Fact]
    public async Task Clock_in_then_out_writes_the_session_events_and_day()
    {
        var ali = await ArrangeAsync();
        // 09:25 local, which is 25 minutes late. The 10-minute grace doesn't reduce the count.
        At(Start.AddMinutes(25));
        var opened = await ClockAsync(ali, ClockIn);
        At(Start.AddHours(1));
        await ClockAsync(ali, BreakStart);
        At(Start.AddHours(1).AddMinutes(30));
        await ClockAsync(ali, BreakEnd);
        At(Start.AddHours(7).AddMinutes(25));
        // Clocking out at 16:25 closes the same session. 09:25 to 16:25 is 420 minutes, less the
        // 30-minute break, giving 390 worked. 17:00 minus 16:25 gives 35 minutes of early leave.
        Assert.Equal(opened.Session.Id, (await ClockAsync(ali, ClockOut)).Session.Id);

        var s = await App.Db(db => db.AttendanceSessions.SingleAsync());
        Assert.Equal((SessionStatus.Completed, "Day", "HQ", 25, 30, 390, 35),
            (s.Status, s.ShiftName, s.LocationName, s.LateMinutes, s.BreakMinutes, s.WorkedMinutes, s.EarlyLeaveMinutes));
        Assert.Equal(Start, s.ScheduledStartUtc);
        var events = await App.Db(db => db.AttendanceEvents.OrderBy(e => e.ServerTime).ToListAsync());
        Assert.Equal(new[] { ClockIn, BreakStart, BreakEnd, ClockOut }, events.Select(e => e.Type));
        Assert.Equal(GeofenceResult.Inside, events[^1].GeofenceResult);
        var d = await App.Db(db => db.AttendanceDays.SingleAsync());
        // The 480 scheduled minutes are the eight hours from 09:00 to 17:00.
        Assert.Equal((Day, DayStatus.Present, 480, 390, 25, 35, true),
            (d.BusinessDate, d.Status, d.ScheduledMinutes, d.WorkedMinutes, d.LateMinutes, d.EarlyLeaveMinutes, d.IsFinalized));
    }

    [Fact]
    public async Task Clock_refusals_write_nothing_and_a_required_photo_is_stored()
    {
        // Under this policy the fence is enforced and a photo is required.
        var ali = await ArrangeAsync(new(GeofenceMode.Enforce, WeekDays.None, true, false, false, false, 100));
        var carl = await EmployeeAsync("Carl", null);
        // At 08:00 local time there is no session to close, and a clock-in is refused because the
        // window opens at 08:30.
        await Refused("no_open_session", 409, () => ClockAsync(ali, ClockOut));
        await Refused("outside_window", 403, () => ClockAsync(ali, ClockIn, photo: Photo()));
        At(Start);
        // At 09:00 each call breaks exactly one rule: no group, no photo, or outside the fence.
        await Refused("no_assignment", 403, () => ClockAsync(carl, ClockIn, photo: Photo()));
        await Refused("photo_required", 400, () => ClockAsync(ali, ClockIn));
        await Refused("geofence", 403, () => ClockAsync(ali, ClockIn, photo: Photo(), lat: Far));
        var ok = await ClockAsync(ali, ClockIn, photo: Photo());
        await Refused("open_session", 409, () => ClockAsync(ali, ClockIn, photo: Photo()));
        // Only the successful clock-in wrote an event; none of the refused calls wrote anything.
        Assert.Equal(1, await App.Db(db => db.AttendanceEvents.CountAsync()));
        Assert.StartsWith($"companies/{Co}/attendance/", ok.Event.PhotoPath);
        Assert.True(App.Services.GetRequiredService<IFileStorage>().Exists(ok.Event.PhotoPath!));

        await Refused("not_on_break", 409, () => ClockAsync(ali, BreakEnd));
        await ClockAsync(ali, BreakStart);
        await Refused("on_break", 409, () => ClockAsync(ali, BreakStart));
        // Past the 14 trial days and 14 grace days.
        At(Start.AddDays(40));
        // Day 40 is past the 28 days counted from the company's creation.
        await Refused("company_inactive", 403, () => ClockAsync(ali, ClockIn, photo: Photo()));
    }

    [Fact]
    public async Task Local_edition_without_a_licence_refuses_clock_in()
    {
        App.Dispose();
        // A fresh app with the local edition enabled and no licence installed.
        App = new(new() { ["Local:Enabled"] = "true" });
        // A local edition seeds no plan of its own.
        await App.Run<PlatformService>(null, p => p.SavePlanAsync(null, new("trial", "Trial", 25, 3, 30, 0, true, true), default));
        var ali = await ArrangeAsync();
        At(Start);
        await Refused("local_blocked", 403, () => ClockAsync(ali, ClockIn));
        Assert.False(await App.Db(db => db.AttendanceSessions.AnyAsync()));
    }

    [Fact]
    public async Task Policy_allows_clock_in_outside_the_window_and_without_assignment()
    {
        // The policy warns on the fence and allows clocking outside the window and without an
        // assignment.
        var ali = await ArrangeAsync(new(GeofenceMode.Warn, WeekDays.None, false, false, true, true, 100));
        var carl = await EmployeeAsync("Carl", null);
        await App.Run<DepartureService>(Co, d => d.CreateAsync(ali, Day, new(9, 0), new(10, 0), "errand", default));
        // This is 12:00 local time, two hours after the window closed at 10:00.
        At(Start.AddHours(3));
        var late = await ClockAsync(ali, ClockIn);
        // The approved departure covers the first of the three late hours.
        Assert.Equal((true, 120), (late.Session.OutsideShiftWindow, late.Session.LateMinutes));
        Assert.Single(late.Warnings);
        var free = await ClockAsync(carl, ClockIn);
        // An employee with no shift gets no schedule and no lateness.
        Assert.Equal((null, null, 0), (free.Session.ShiftName, free.Session.ScheduledStartUtc, free.Session.LateMinutes));
    }

    [Fact]
    public async Task Same_idempotency_key_replays_the_first_result()
    {
        var ali = await ArrangeAsync();
        At(Start);
        var first = await ClockAsync(ali, ClockIn, "k-1");
        At(Start.AddMinutes(1));
        // Reusing the key a minute later returns the first event marked Replayed. It raises no
        // open_session refusal and writes no second event.
        var again = await ClockAsync(ali, ClockIn, "k-1");
        Assert.Equal((false, true), (first.Replayed, again.Replayed));
        Assert.Equal(first.Event.Id, again.Event.Id);
        Assert.Equal(1, await App.Db(db => db.AttendanceEvents.CountAsync()));
    }

    [Fact]
    public async Task Clock_status_and_the_day_a_night_shift_belongs_to()
    {
        var ali = await ArrangeAsync();
        // The night shift runs from 22:00 to 06:00 at the same HQ location.
        var night = await App.Run<OrgService, AccessGroup>(Co, async o => await o.CreateAccessGroupAsync(new("Nights",
            (await o.CreateShiftAsync(new("Night", new(22, 0), new(6, 0), 30, 60, 10, 12, true), default)).Id,
            (await o.ListLocationsAsync(default))[0].Id, Dept), default));
        var nora = await EmployeeAsync("Nora", night.Id);
        At(Start);
        var open = await ClockAsync(ali, ClockIn);
        var s = await StatusAsync(ali);
        Assert.Equal(open.Session.Id, s.OpenSession?.Id);
        Assert.Equal(("Day", "HQ", Day, false), (s.TodayShiftName, s.TodayLocationName, s.LocalToday, s.IsWeeklyOff));
        Assert.Equal(Start, s.ScheduledStartUtc);

        At(Start.AddHours(20));   // 05:00 the next day in Amman, inside the night shift
        s = await StatusAsync(nora);
        Assert.Equal(("Night", Day.AddDays(1), null), (s.TodayShiftName, s.LocalToday, s.OpenSession));
        // Start plus 37 hours is 19:00 UTC on the 11th, so the status points to tonight's 22:00
        // start.
        Assert.Equal(Start.AddHours(37), s.ScheduledStartUtc);
        var r = await App.Run<AttendanceService, ResolvedSchedule>(Co, async a => await a.ResolveScheduleAsync(
            s.Employee, s.Company, Start.AddHours(20), default));
        // The schedule running at 05:00 belongs to the 10th: its window opened at 19:00 UTC that
        // day, which is 22:00 local time.
        Assert.Equal((Day, Start.AddHours(13)), (r.BusinessDate, r.Window?.StartUtc));
    }

    private Task<EmployeeClockStatus> StatusAsync(Guid employee) =>
        App.Run<AttendanceService, EmployeeClockStatus>(Co, a => a.GetClockStatusAsync(employee, default));
}
