/*
 * Tests the company jobs: publishing and accepting the policy, the day closer, retention purges
 * and the report center. StaffAsync makes a UTC company with one 09:00-17:00 shift group and two
 * staff, so clock times set in UTC fall directly on the company's business day. RunSummary is
 * compared by value: its first count matches sessions that were auto-closed, and its second
 * matches days recorded without a session. Each job runs through app.Run within the company, and
 * results are read back from the database.
 */
using ClosedXML.Excel;
using LanleVan.Application.Abstractions;
using LanleVan.Application.Services;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static LanleVan.Tests.Platform.Arrange;

namespace LanleVan.Tests.Platform;

public class CompanyJobsTests : IDisposable
{
    private readonly TestApp app = new();
    public void Dispose() => app.Dispose();

    private Task Policy(Guid c, Func<PolicyService, Task> call) => app.Run(c, call);
    private Task<EmployeePolicyView> View(Guid c, Guid e) => app.Run<PolicyService, EmployeePolicyView>(c, s => s.ForEmployeeAsync(e, default));
    private Task<PolicyStatus> Status(Guid c) => app.Run<PolicyService, PolicyStatus>(c, s => s.StatusAsync(default));
    private Task<DayCloserService.RunSummary> Close(Guid c) =>
        app.Run<DayCloserService, DayCloserService.RunSummary>(c, s => s.RunForCurrentCompanyAsync(default));

    /// <summary>A UTC company at 08:00 on Day, its shift group and two employees on it.</summary>
    private async Task<(Guid C, Guid A, Guid B)> StaffAsync()
    {
        // Starts at 08:00, before the 09:00 shift begins.
        app.At(Day, 8);
        var (c, _) = await app.CompanyAsync("acme", "UTC");
        var group = await app.GroupAsync(c);
        return (c, await app.EmployeeAsync(c, "Ali", group), await app.EmployeeAsync(c, "Badr", group));
    }

    [Fact]
    public async Task Policy_is_published_to_active_staff_accepted_and_withdrawn()
    {
        var (c, a, b) = await StaffAsync();
        // The second employee is made inactive first, so only the first employee is counted and
        // notified.
        await app.Run<EmployeeService>(c, s => s.SetStatusAsync(b, EmployeeStatus.Inactive, default));
        await Policy(c, s => s.SaveAsync("Rules\r\nv1", default));
        var status = await Status(c);
        // CRLF is stored as LF, and the counts show 0 acceptances out of 1 active employee.
        Assert.Equal(("Rules\nv1", 0, 1), (status.Current!.Text, status.Accepted, status.ActiveEmployees));
        Assert.Equal([a], await app.Db(db => db.Notifications.Where(n => n.Type == "company_policy").Select(n => n.RecipientId).ToListAsync()));
        Assert.True((await View(c, a)).NeedsAcceptance);

        // The acceptance is stamped with the fake clock's time.
        await Policy(c, s => s.AcceptAsync(a, default));
        var view = await View(c, a);
        Assert.False(view.NeedsAcceptance);
        Assert.Equal(app.Clock.Now.UtcDateTime, view.AcceptedAt);
        Assert.Equal(1, (await Status(c)).Accepted);

        // Whitespace-only text withdraws the policy; the employee keeps the accepted version and
        // no longer needs to accept.
        await Policy(c, s => s.SaveAsync(" \n ", default));
        view = await View(c, a);
        Assert.Null((await Status(c)).Current);
        Assert.Equal((null, status.Current.Id, false), (view.Current, view.Accepted?.Id, view.NeedsAcceptance));
    }

    [Fact]
    public async Task Policy_versions_repeats_and_limits()
    {
        var (c, a, _) = await StaffAsync();
        // With no policy published, accepting records nothing.
        await Policy(c, s => s.SaveAsync("", default));
        await Policy(c, s => s.AcceptAsync(a, default));
        Assert.Null((await View(c, a)).Accepted);

        await Policy(c, s => s.SaveAsync("v1", default));
        await Policy(c, s => s.AcceptAsync(a, default));
        var first = (await View(c, a)).AcceptedAt;
        app.Clock.Now = app.Clock.Now.AddHours(1);
        await Policy(c, s => s.AcceptAsync(a, default));
        // Accepting again an hour later keeps the first time, and " v1\r\n" normalises to the
        // current text, so no new version is made.
        await Policy(c, s => s.SaveAsync(" v1\r\n", default));
        Assert.Equal(first, (await View(c, a)).AcceptedAt);
        Assert.False(await app.Run<PolicyService, bool>(c, s => s.NeedsAcceptanceAsync(a, default)));

        // Different text is a new version that must be accepted again.
        await Policy(c, s => s.SaveAsync("v2", default));
        Assert.True(await app.Run<PolicyService, bool>(c, s => s.NeedsAcceptanceAsync(a, default)));
        Assert.Equal("validation", (await Refused(() => Policy(c, s => s.SaveAsync(new string('x', 20001), default)))).Code);
        var actions = await app.Db(db => db.AuditLogs.Where(l => l.Action.StartsWith("company.policy_text"))
            .GroupBy(l => l.Action).Select(g => g.Key + g.Count()).ToListAsync());
        // Trace: v1 and v2 are the two publishes, since the blank and repeated saves write none;
        // the repeat acceptance writes no second entry.
        Assert.Equal(["company.policy_text.accept1", "company.policy_text.publish2"], actions.Order());
        Assert.Equal(2, await app.Db(db => db.PolicyDocuments.CountAsync()));
    }

    [Fact]
    public async Task Day_closer_auto_closes_a_stale_session_and_writes_an_absence_once()
    {
        var (c, a, b) = await StaffAsync();
        app.At(Day, 9);
        await app.ClockAsync(c, a, AttendanceEventType.ClockIn);
        app.At(Day, 18, 30);   // b's day is settled, a's session (until 19:00) is not yet stale
        // At 18:30 the second employee, with no clock-in, is settled as absent, while the first
        // employee's open session is left alone.
        Assert.Equal(new(0, 1), await Close(c));
        app.At(Day.AddDays(1), 2);
        Assert.Equal(new(1, 0), await Close(c));
        // A third run finds nothing left to do, so closing the same day again adds nothing.
        Assert.Equal(new(0, 0), await Close(c));

        var days = await app.Db(db => db.AttendanceDays.ToDictionaryAsync(d => d.EmployeeId));
        // The missing clock-out is set at the 17:00 shift end, and 480 minutes is the full
        // 09:00-17:00 span.
        Assert.Equal((DayStatus.MissingClockOut, Day.ToDateTime(new(17, 0))), (days[a].Status, days[a].LastClockOutAt));
        Assert.Equal((DayStatus.Absent, 480), (days[b].Status, days[b].ScheduledMinutes));
        Assert.Equal(SessionStatus.AutoClosed, await app.Db(db => db.AttendanceSessions.Select(s => s.Status).SingleAsync()));
        var notes = (await app.Db(db => db.Notifications.ToListAsync())).Select(n => n.Type + n.RecipientType);
        // The absence goes to the employee, and the missing clock-out goes to both the company
        // user and the employee.
        Assert.Equal(["absentEmployee", "missing_clock_outCompanyUser", "missing_clock_outEmployee"], notes.Order());
    }

    [Fact]
    public async Task Day_closer_ranks_holiday_leave_and_weekly_off_before_absence()
    {
        app.At(Day, 8);
        var (c, _) = await app.CompanyAsync("acme", "UTC");
        var group = await app.GroupAsync(c);
        // Trace: Monday is a holiday, on leave and a weekly off, and Holiday wins; Tuesday is on
        // leave and off, and OnLeave wins; Wednesday is only off; Thursday is absent.
        var e = await app.EmployeeAsync(c, "Ali", group, off: WeekDays.Monday | WeekDays.Tuesday | WeekDays.Wednesday);
        await app.EmployeeAsync(c, "Nour");   // no shift: never judged
        await using (var s = app.Scope(c))
        {
            var leaves = s.ServiceProvider.GetRequiredService<LeaveService>();
            await leaves.CreateHolidayAsync("Feast", Day, Day, default);
            var type = (await leaves.ListTypesAsync(default))[0];
            await leaves.CreateLeaveAsync(e, type.Id, Day, Day.AddDays(1), null, default);
        }
        app.At(Day.AddDays(3), 17, 59);   // Thursday's shift ended, the hour of grace not yet
        Assert.Equal(new(0, 3), await Close(c));
        app.At(Day.AddDays(3), 18);
        // Thursday is judged only once 18:00 arrives, an hour after its 17:00 shift end.
        Assert.Equal(new(0, 1), await Close(c));
        var days = await app.Db(db => db.AttendanceDays.OrderBy(d => d.BusinessDate).Select(d => d.Status).ToListAsync());
        Assert.Equal([DayStatus.Holiday, DayStatus.OnLeave, DayStatus.WeeklyOff, DayStatus.Absent], days);
    }

    [Fact]
    public async Task Retention_purges_old_photos_expired_tokens_and_delivered_sync_items()
    {
        var (c, a, _) = await StaffAsync();
        app.At(Day, 9);
        // The three bytes are stored as the clock-in photo, and its path is kept so the file can
        // be checked.
        var path = (await app.ClockAsync(c, a, AttendanceEventType.ClockIn, new MemoryStream([1, 2, 3]))).Event.PhotoPath!;
        var storage = app.Services.GetRequiredService<IFileStorage>();
        Assert.True(storage.Exists(path));
        await app.Db(db =>
        {
            // Three sync items: one delivered at the start of Day, one delivered five days later,
            // and one not delivered.
            foreach (var at in new DateTime?[] { Day.ToDateTime(default), Day.ToDateTime(default).AddDays(5), null })
                db.SyncQueue.Add(new SyncQueueItem { CompanyId = c, DeliveredAt = at });
            return db.SaveChangesAsync();
        });
        Task<int> Purge(Func<RetentionService, Task<int>> call) => app.Run(c, call);

        app.At(Day.AddDays(5), 9);   // the photo is within the plan's 30 days, the token within its week past expiry
        Assert.Equal(0, await Purge(s => s.PurgePhotosForCurrentCompanyAsync(default)));
        Assert.Equal(0, await Purge(s => s.PurgeExpiredTokensAsync(default)));
        app.At(Day.AddDays(31), 9);
        // By Day+31 the photo and the token are past their limits; only the item delivered on Day
        // is purged, so the later one and the undelivered one remain.
        Assert.Equal(1, await Purge(s => s.PurgePhotosForCurrentCompanyAsync(default)));
        Assert.Equal(1, await Purge(s => s.PurgeExpiredTokensAsync(default)));
        Assert.Equal(1, await Purge(s => s.PurgeDeliveredSyncItemsAsync(default)));
        Assert.False(storage.Exists(path));
        // The file is deleted and the event's PhotoPath is cleared.
        Assert.Null(await app.Db(db => db.AttendanceEvents.Select(e => e.PhotoPath).SingleAsync()));
        Assert.Equal(0, await app.Db(db => db.AuthTokens.CountAsync()));
        Assert.Equal(2, await app.Db(db => db.SyncQueue.CountAsync()));
    }

    [Fact]
    public async Task Report_center_builds_every_kind_from_recorded_days_and_exports_xlsx()
    {
        var (c, a, b) = await StaffAsync();
        // A clock-in at 09:30 and a clock-out at 16:00 give 6.50 hours, with 30 minutes after the
        // start and 60 minutes before the end.
        app.At(Day, 9, 30);
        await app.ClockAsync(c, a, AttendanceEventType.ClockIn);
        app.At(Day, 16);
        await app.ClockAsync(c, a, AttendanceEventType.ClockOut);
        await using (var s = app.Scope(c))
        {
            var leaves = s.ServiceProvider.GetRequiredService<LeaveService>();
            await leaves.CreateLeaveAsync(b, (await leaves.ListTypesAsync(default))[0].Id, Day.AddDays(2), Day.AddDays(2), null, default);
            await s.ServiceProvider.GetRequiredService<DepartureService>().CreateAsync(a, Day.AddDays(2), new(10, 0), new(11, 0), "Bank", default);
        }
        // Closing at 02:00 the next day records Day for both employees.
        app.At(Day.AddDays(1), 2);
        await Close(c);

        Task<ReportTable> Build(ReportKind kind, Guid? employee = null) =>
            app.Run<ReportCenterService, ReportTable>(c, s => s.BuildAsync(kind, Day.AddDays(2), Day, null, employee, default));
        var counts = new List<int>();
        // Builds one table for each ReportKind, in enum order.
        foreach (var kind in Enum.GetValues<ReportKind>()) counts.Add((await Build(kind)).Rows.Count);
        // Attendance, Absence, Late, Leaves, Full, EarlyLeave, Departures
        Assert.Equal([1, 1, 1, 1, 2, 1, 1], counts);
        // Column 9 of the leave row holds the name of the actor who recorded the leave.
        Assert.Equal(app.Actor.Name, (await Build(ReportKind.Leaves)).Rows[0][9]);
        var full = await Build(ReportKind.Full, a);
        Assert.Equal((Day, Day.AddDays(2)), (full.From, full.To));
        // The Full row's columns from index 5 carry the clock-in, clock-out, hours and the minute
        // counts traced above.
        Assert.Equal(["09:30", "16:00", "6.50", 0, 30, 60], full.Rows[0].Skip(5).Take(6));

        using var book = new XLWorkbook(new MemoryStream(app.Services.GetRequiredService<IXlsxExporter>().Export(full, "Full")));
        var sheet = book.Worksheet("Full");
        // Read back with ClosedXML: the title is in A1, the headers are on row 4, and the first
        // data row is row 5.
        Assert.Equal((full.Title, full.Headers[0], "09:30"), (sheet.Cell(1, 1).GetString(), sheet.Cell(4, 1).GetString(), sheet.Cell(5, 6).GetString()));
    }

    [Fact]
    public async Task Report_center_refuses_a_range_over_a_year_and_a_missing_company()
    {
        var (c, _, _) = await StaffAsync();
        // 367 days is over a year, so it is refused.
        var e = await Refused(() => app.Run<ReportCenterService>(c, s => s.BuildAsync(ReportKind.Full, Day, Day.AddDays(367), null, null, default)));
        Assert.Equal("validation", e.Code);
        // With no company the call is refused with 403.
        e = await Refused(() => app.Run<ReportCenterService>(null, s => s.BuildAsync(ReportKind.Full, Day, Day, null, null, default)));
        Assert.Equal(403, e.Status);
    }
}
