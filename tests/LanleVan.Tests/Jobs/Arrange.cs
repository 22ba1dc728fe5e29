/*
 * Shared setup for the job tests. JobTests gives each test its own TestApp with a fixed clock and
 * disposes it afterwards. The Arrange extension methods call application services through
 * TestApp.Run, scoped to a company id or to none, to build users, employees, groups and
 * corrections. The sign-in helpers depend on the creation helpers: LoginEmployeeAsync always uses
 * company code acme and employee number 1. It therefore reaches the first employee EmployeeAsync
 * creates, with the same default password.
 */
using LanleVan.Application.Services;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Tests.Jobs;

/// <summary>A fresh TestApp for each test, its clock at 2026-03-10 07:00 UTC (10:00 in Amman).</summary>
public abstract class JobTests : IDisposable
{
    protected readonly TestApp app;
    /// <summary>
    /// Passing settings lets a derived test class change the app's configuration. The clock is then
    /// pinned, so trial ends, token lifetimes and the current business day are predictable.
    /// </summary>
    protected JobTests(Dictionary<string, string?>? settings = null) => (app = new(settings)).Clock.Now = new(2026, 3, 10, 7, 0, 0, TimeSpan.Zero);
    public virtual void Dispose() => app.Dispose();
}

static class Arrange
{
    /// <summary>
    /// Awaits the call and requires a DomainException; any other exception, or none, fails the
    /// test. Only its Code is compared, not its message or status.
    /// </summary>
    public static async Task Refused(string code, Func<Task> call) => Assert.Equal(code, (await Assert.ThrowsAsync<DomainException>(call)).Code);

    /// <summary>
    /// Time moves only through the shared test clock. Tests use it to get past lockouts and token
    /// lifetimes, or to give a later record a later timestamp.
    /// </summary>
    public static void Tick(this TestApp app, int minutes = 1) => app.Clock.Now = app.Clock.Now.AddMinutes(minutes);

    public static Task<LoginResult> LoginAsync(this TestApp app, string password = "Admin-pass-1", string email = "admin@acme.test") =>
        app.Run<AuthService, LoginResult>(null, a => a.LoginCompanyUserAsync(email, password, "127.0.0.1", null, default));

    /// <summary>
    /// Signs in employee number 1 of company acme. The device stays null unless one is given, which
    /// AuthTests shows is refused as device_required once binding is on.
    /// </summary>
    public static Task<LoginResult> LoginEmployeeAsync(this TestApp app, string? device = null, string password = "Emp-pass-1") =>
        app.Run<AuthService, LoginResult>(null, a => a.LoginEmployeeAsync("acme", 1, password, "127.0.0.1", null, default, device));

    /// <summary>
    /// Replaces the whole policy, not only the binding flag. The geofence becomes Warn and the
    /// accuracy limit 100, so a test calling this after its own UpdatePolicyAsync loses those
    /// settings.
    /// </summary>
    public static Task BindDevicesAsync(this TestApp app, Guid cid) => app.Run<CompanyService>(cid,
        s => s.UpdatePolicyAsync(new(GeofenceMode.Warn, default, false, false, true, true, 100, DeviceBindingEnabled: true), default));

    /// <summary>
    /// The service returns the user together with a generated temporary password; only the user is
    /// kept.
    /// </summary>
    public static async Task<CompanyUser> HrAsync(this TestApp app, Guid cid) =>
        (await app.Run<CompanyService, (CompanyUser, string)>(cid, s => s.AddUserAsync("Hr One", "hr@acme.test", CompanyUserRole.Hr, default))).Item1;

    /// <summary>
    /// Empty strings fill the three text fields after the name, and the role is always Employee.
    /// </summary>
    public static EmployeeInput Input(string name, Guid? dept = null) => new(name, "", "", "", dept, EmployeeRole.Employee, null, null);

    public static async Task<Employee> EmployeeAsync(this TestApp app, Guid cid, string name = "Rami Haddad") =>
        (await app.Run<EmployeeService, EmployeeCreated>(cid, s => s.CreateAsync(Input(name), "Emp-pass-1", null, null, default))).Employee;

    /// <summary>
    /// Builds a time of unspecified kind on the given day of the month, or null when no hour is
    /// given. CorrectAsync and the request helpers pass that null on as a missing clock-in or
    /// clock-out.
    /// </summary>
    public static DateTime? At(int day, int? hour) => hour is { } h ? new(2026, 3, day, h, 0, 0) : null;

    /// <summary>A manual correction on a day of March 2026, left open without a clock-out hour.</summary>
    public static Task<AttendanceSession> CorrectAsync(this TestApp app, Guid cid, Guid emp, int day, int from, int? to, string reason = "forgot") =>
        app.Run<CorrectionService, AttendanceSession>(cid, s => s.ApplyAsync(new(emp, new(2026, 3, day), At(day, from)!.Value, At(day, to), reason), EventSource.Manual, default));

    /// <summary>A 09:00–17:00 shift at a location, joined in an access group.</summary>
    public static async Task<AccessGroup> GroupAsync(this TestApp app, Guid cid, string name = "Day")
    {
        // The name prefix keeps two groups in one company, such as Day and Night, from clashing on
        // shift and site names.
        var shift = await app.Run<OrgService, Shift>(cid, s => s.CreateShiftAsync(new(name + " shift", new(9, 0), new(17, 0), 30, 60, 10, 12, true), default));
        var site = await app.Run<OrgService, Location>(cid, s => s.CreateLocationAsync(new(name + " site", "", 31.95, 35.91, 200, ""), default));
        // The group links the new shift and location and has no department.
        return await app.Run<OrgService, AccessGroup>(cid, s => s.CreateAccessGroupAsync(new(name, shift.Id, site.Id, null), default));
    }
}
