/*
 * Checks the read models over the fixture company. The live dashboard's per-state and
 * per-department counts are checked as the clock moves. The daily, monthly and violation reports
 * are checked after one shift that was worked with a fence warning.
 */
using LanleVan.Application.Services;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using static LanleVan.Domain.Enums.AttendanceEventType;

namespace LanleVan.Tests.Attendance;

public class ReadModelTests : AttendanceFixture
{
    [Fact]
    public async Task Live_dashboard_counts_each_state_and_department()
    {
        var ali = await ArrangeAsync();
        await EmployeeAsync("Badr", Group);
        // carl has no group, so he counts as off, and he has no department.
        await EmployeeAsync("Carl", null);
        At(Start.AddMinutes(5));
        await ClockAsync(ali, ClockIn);
        var live = await LiveAsync();
        // At 09:05, ali is inside and badr, whose window runs until 10:00, is not yet in. That
        // gives a total of three.
        Assert.Equal((Day, 3, 1, 1, 1, 0), (live.Date, live.Total, live.Inside, live.NotYet, live.Off, live.Absent));
        Assert.Equal("inside", live.People.Single(p => p.EmployeeId == ali).State);
        Assert.Equal(new DashboardGroup("Sales", 2, 1, 0, 0, 0, 0, 1), live.ByDepartment.Single(g => g.Name == "Sales"));
        // There are two groups: Sales with ali and badr, and the group holding carl, who has no
        // department.
        Assert.Equal(2, live.ByDepartment.Count);

        // This is 11:00 local time, past the 10:00 window close, so badr moves from not-yet to
        // absent.
        At(Start.AddHours(2));   // past Badr's last clock-in moment
        live = await LiveAsync();
        Assert.Equal((1, 1, 0), (live.Inside, live.Absent, live.NotYet));
    }

    [Fact]
    public async Task Daily_monthly_and_violation_rows()
    {
        var ali = await ArrangeAsync();   // the fence warns by default
        await EmployeeAsync("Badr", Group);
        At(Start.AddMinutes(20));
        // Under the default policy the far clock-in succeeds with one warning.
        Assert.Single((await ClockAsync(ali, ClockIn, lat: Far)).Warnings);
        At(Start.AddHours(8));
        // 09:20 to 17:00 with no break gives 460 worked minutes and 20 late.
        await ClockAsync(ali, ClockOut);

        var daily = await App.Run<ReportService, List<DailyRow>>(Co, r => r.DailyAsync(Day, null, default));
        Assert.Equal(new[] { DayStatus.Present, DayStatus.Absent }, daily.Select(d => d.Status));
        Assert.Equal((460, "Day", "Sales", true), (daily[0].Day!.WorkedMinutes, daily[0].ShiftName, daily[0].DepartmentName, daily[0].IsLive));
        // badr has a shift name but no day record because he never clocked.
        Assert.Equal(("Day", null), (daily[1].ShiftName, daily[1].Day));

        var month = (await App.Run<ReportService, List<MonthlyRow>>(Co, r => r.MonthlyAsync(2026, 3, null, default)))[0];
        // The month totals for ali are one present day, one late arrival of 20 minutes, 460 worked
        // minutes and one fence violation.
        Assert.Equal((ali, 1, 1, 20, 460, 1), (month.Employee.Id, month.PresentDays, month.LateCount, month.LateMinutes, month.WorkedMinutes, month.GeofenceViolations));

        var v = Assert.Single(await App.Run<ReportService, List<ViolationRow>>(Co, r => r.ViolationsAsync(Day, Day, default)));
        Assert.Equal((ali, ClockIn), (v.Employee.Id, v.Event.Type));
        Assert.True(v.Event.DistanceMeters > 100);
        Assert.True(v.Session.HasGeofenceViolation);
    }

    private Task<LiveDashboard> LiveAsync() => App.Run<DashboardService, LiveDashboard>(Co, d => d.LiveAsync(default));
}
