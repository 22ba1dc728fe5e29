/*
 * Serves as the base for the attendance tests. Each test gets its own TestApp and sets the test
 * clock. ArrangeAsync then creates a company with a Sales department, an HQ location, the Day
 * shift and a Staff access group, and adds one employee. Co, Dept and Group are assigned only in
 * ArrangeAsync, so tests call it before the other helpers.
 */
using LanleVan.Application.Services;
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;

namespace LanleVan.Tests.Attendance;

/// <summary>A company in Amman (UTC+3) with a day shift 09:00–17:00 at HQ, and its employees' clock calls.</summary>
public abstract class AttendanceFixture : IDisposable
{
    // 09:00 in Amman; the shift accepts a clock-in from 30 minutes before to 60 after, grace 10.
    protected static readonly DateTime Start = new(2026, 3, 10, 6, 0, 0, DateTimeKind.Utc);
    protected static readonly DateOnly Day = new(2026, 3, 10);
    /// <summary>
    /// In is HQ's latitude. Far is 0.1 degrees further north, roughly 11 km away and far outside
    /// the fence.
    /// </summary>
    protected const double In = 31.95, Far = 32.05;
    protected TestApp App = new();
    protected Guid Co, Dept, Group;

    protected async Task<Guid> ArrangeAsync(CompanyPolicy? policy = null)
    {
        // The clock is set before the company is created, at 08:00 local time, so the company's
        // start falls an hour before the first shift.
        At(Start.AddHours(-1));
        (Co, _) = await App.CompanyAsync();
        await App.Run<OrgService>(Co, async o =>
        {
            Dept = (await o.CreateDepartmentAsync("Sales", default)).Id;
            var hq = await o.CreateLocationAsync(new("HQ", "", In, 35.91, 100, ""), default);
            // 09:00 to 17:00, with the 30, 60 and 10 minute values the comment above describes.
            var shift = await o.CreateShiftAsync(new("Day", new(9, 0), new(17, 0), 30, 60, 10, 12, true), default);
            Group = (await o.CreateAccessGroupAsync(new("Staff", shift.Id, hq.Id, Dept), default)).Id;
        });
        if (policy != null) await App.Run<CompanyService>(Co, c => c.UpdatePolicyAsync(policy, default));
        return await EmployeeAsync("Ali", Group);
    }

    /// <summary>An employee in Sales with the group from today, or without group nor department.</summary>
    protected async Task<Guid> EmployeeAsync(string name, Guid? group) =>
        (await App.Run<EmployeeService, EmployeeCreated>(Co, e => e.CreateAsync(
            new(name, "", "", "", group == null ? null : Dept, EmployeeRole.Employee, null, null), null, group, null, default))).Employee.Id;

    protected void At(DateTime utc) => App.Clock.Now = new DateTimeOffset(utc);

    /// <summary>
    /// Defaults to HQ's coordinates, so a call is inside the fence unless a latitude is passed.
    /// </summary>
    protected Task<ClockResult> ClockAsync(Guid employee, AttendanceEventType type, string? key = null, Stream? photo = null, double lat = In) =>
        App.Run<AttendanceService, ClockResult>(Co, a => a.ClockAsync(employee,
            new(type, lat, 35.91, 10, null, null, "android", null, photo, key, null), default));

    protected static async Task Refused(string code, int status, Func<Task> call)
    {
        var ex = await Assert.ThrowsAsync<DomainException>(call);
        // Comparing the pair means both the code and the status must match.
        Assert.Equal((code, status), (ex.Code, ex.Status));
    }

    public void Dispose() => App.Dispose();
}
