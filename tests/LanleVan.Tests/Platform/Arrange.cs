/*
 * Extension helpers for the platform tests. They set the fake clock, make the seeded owner the
 * actor, and build shifts, groups, employees and clock events through the real services. Refused
 * wraps xUnit's ThrowsAsync for DomainException so that tests can check its Code and Status.
 */
using LanleVan.Application.Services;
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LanleVan.Tests.Platform;

static class Arrange
{
    /// <summary>
    /// Every business date in the tests is derived from this day, so weekday rules come out the
    /// same on every run.
    /// </summary>
    public static readonly DateOnly Day = new(2026, 3, 2); // a Monday

    /// <summary>
    /// The offset is zero, so the hour and minute given are UTC; the tests pair this with UTC
    /// companies.
    /// </summary>
    public static void At(this TestApp app, DateOnly day, int hour, int minute = 0) =>
        app.Clock.Now = new DateTimeOffset(day.ToDateTime(new TimeOnly(hour, minute)), TimeSpan.Zero);

    /// <summary>The seeded platform owner becomes the actor.</summary>
    public static async Task<Guid> OwnerAsync(this TestApp app)
    {
        // SingleAsync needs exactly one platform user, so this is called before any other platform
        // user is created.
        var id = await app.Db(db => db.PlatformUsers.Select(u => u.Id).SingleAsync());
        (app.Actor.Type, app.Actor.Id, app.Actor.Name) = (ActorType.PlatformUser, id, "Owner");
        return id;
    }

    /// <summary>An access group: a 09:00-17:00 shift (10 minutes' grace, 10 hours at most) at one location.</summary>
    public static async Task<Guid> GroupAsync(this TestApp app, Guid c)
    {
        // The scope is bound to company c, so the location, shift and group are all created in
        // that company.
        await using var s = app.Scope(c);
        var org = s.ServiceProvider.GetRequiredService<OrgService>();
        var loc = await org.CreateLocationAsync(new("Site", "", 31.95, 35.9, 100, ""), default);
        var shift = await org.CreateShiftAsync(new("Day", new(9, 0), new(17, 0), 60, 60, 10, 10, false), default);
        // The group ties the new shift to the new location and returns the group's id.
        return (await org.CreateAccessGroupAsync(new("Group", shift.Id, loc.Id, null), default)).Id;
    }

    public static async Task<Guid> EmployeeAsync(this TestApp app, Guid c, string name, Guid? group = null,
        Guid? department = null, EmployeeRole role = EmployeeRole.Employee, WeekDays? off = null) =>
        (await app.Run<EmployeeService, EmployeeCreated>(c, s => s.CreateAsync(
            new(name, "", "", "", department, role, null, off), null, group, Day, default))).Employee.Id;

    /// <summary>
    /// Clocks in or out from the "web" source, with an optional photo stream and no other details.
    /// </summary>
    public static Task<ClockResult> ClockAsync(this TestApp app, Guid c, Guid employee, AttendanceEventType type, Stream? photo = null) =>
        app.Run<AttendanceService, ClockResult>(c, s => s.ClockAsync(employee,
            new(type, null, null, null, null, null, "web", null, photo, null, null), default));

    public static Task<DomainException> Refused(Func<Task> call) => Assert.ThrowsAsync<DomainException>(call);
}
