/*
 * Covers CompanyService for one company created by app.CompanyAsync: profile and policy updates,
 * setup completion, the dashboard and email notifications. It also covers the lifecycle of company
 * users. The cid field is set at the start of each test and read by Co, AddUser and User, so those
 * helpers only work after that assignment.
 */
using LanleVan.Application.Services;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using static LanleVan.Tests.Jobs.Arrange;

namespace LanleVan.Tests.Jobs;

public sealed class CompanyTests : JobTests
{
    Guid cid;

    Task Co(Func<CompanyService, Task> call) => app.Run(cid, call);
    Task<(CompanyUser, string)> AddUser(string email) => app.Run<CompanyService, (CompanyUser, string)>(cid, s => s.AddUserAsync("Hr One", email, CompanyUserRole.Hr, default));
    /// <summary>
    /// IgnoreQueryFilters lets the test still read a user after DeleteUserAsync has marked it
    /// deleted.
    /// </summary>
    Task<CompanyUser> User(Guid id) => app.Db(db => db.CompanyUsers.IgnoreQueryFilters().SingleAsync(u => u.Id == id));

    [Fact]
    public async Task Profile_policy_setup_dashboard_and_email_switch()
    {
        (cid, _) = await app.CompanyAsync();
        // The name is stored trimmed, as the later assertion shows.
        await Co(s => s.UpdateProfileAsync(" Acme Ltd ", "Europe/London", default));
        await Co(s => s.UpdatePolicyAsync(new(GeofenceMode.Enforce, WeekDays.Friday, true, false, false, false, 50, true), default));
        // The accuracy limit here is 9, in the same place where 50 was accepted and stored as
        // MaxGpsAccuracyMeters; it is refused.
        await Refused("validation", () => Co(s => s.UpdatePolicyAsync(new(GeofenceMode.Warn, default, false, false, false, false, 9), default)));
        await Co(s => s.CompleteSetupAsync(default));
        // Completing setup a second time is harmless: only one setup-completed audit entry is
        // written.
        await Co(s => s.CompleteSetupAsync(default));
        var c = await app.Db(db => db.Companies.SingleAsync());
        Assert.Equal(("Acme Ltd", "Europe/London", GeofenceMode.Enforce, 50, true, true),
            (c.Name, c.TimeZone, c.GeofenceMode, c.MaxGpsAccuracyMeters, c.DeviceBindingEnabled, c.SetupCompleted));
        Assert.Equal(1, await app.Db(db => db.AuditLogs.CountAsync(a => a.Action == "company.setup.completed")));

        await app.GroupAsync(cid);
        var emp = await app.EmployeeAsync(cid);
        // An open correction from 06:00 on the current day counts the employee as both clocked in
        // now and present today.
        await app.CorrectAsync(cid, emp.Id, 10, 6, null);
        // With email notifications on, the leave request sends the admin a mail containing the
        // leave date.
        await Co(s => s.SetEmailNotificationsAsync(true, default));
        var type = await app.Db(db => db.LeaveTypes.FirstAsync());
        await app.Run<LeaveService, Leave>(cid, s => s.RequestLeaveAsync(emp.Id, type.Id, new(2026, 3, 12), new(2026, 3, 12), null, default));
        var d = await app.Run<CompanyService, Dashboard>(cid, s => s.DashboardAsync(default));
        Assert.Equal((1, 1, 1, 1, 1, 1, 1), (d.ActiveEmployees, d.ClockedInNow, d.PresentToday, d.PendingLeaves, d.Locations, d.Shifts, d.AccessGroups));
        Assert.True(await app.Db(db => db.OutboundEmails.AnyAsync(e => e.To == "admin@acme.test" && e.BodyText.Contains("2026-03-12"))));
    }

    [Fact]
    public async Task Company_users_invited_updated_deactivated_reset_and_deleted()
    {
        (cid, var admin) = await app.CompanyAsync();
        // The address is stored and mailed in lowercase. The mail carries the temporary password,
        // which signs in with MustChangePassword set.
        var (hr, temp) = await AddUser("HR@acme.test");
        Assert.Contains(temp, (await app.Db(db => db.OutboundEmails.SingleAsync(e => e.To == "hr@acme.test"))).BodyText);
        Assert.True((await app.LoginAsync(temp, "hr@acme.test")).Principal!.MustChangePassword);
        await Co(s => s.UpdateUserAsync(hr.Id, "Hr Lead", CompanyUserRole.Admin, admin, default));
        var row = await User(hr.Id);
        Assert.Equal(("Hr Lead", CompanyUserRole.Admin), (row.FullName, row.Role));
        // Changing name and role rotates the security stamp.
        Assert.NotEqual(hr.SecurityStamp, row.SecurityStamp);
        await Co(s => s.SetUserActiveAsync(hr.Id, false, admin, default));
        Assert.Equal("inactive", (await app.LoginAsync(temp, "hr@acme.test")).ErrorCode);
        // The tick gives the reset mail a later CreatedAt than the invitation, so ordering by
        // CreatedAt and taking the last picks the reset mail.
        app.Tick();
        var reset = await app.Run<CompanyService, string>(cid, s => s.ResetUserPasswordAsync(hr.Id, admin, default));
        Assert.Contains(reset, (await app.Db(db => db.OutboundEmails.OrderBy(e => e.CreatedAt).LastAsync(e => e.To == "hr@acme.test"))).BodyText);
        await Co(s => s.DeleteUserAsync(hr.Id, admin, default));
        // Deletion is soft: the row remains with DeletedAt set.
        Assert.NotNull((await User(hr.Id)).DeletedAt);
        // Adding a user with the deleted user's address succeeds, so a deleted user no longer
        // holds its email.
        await app.HrAsync(cid);
    }

    [Fact]
    public async Task Account_holder_stays_the_active_admin()
    {
        (cid, var admin) = await app.CompanyAsync();
        var hr = await app.HrAsync(cid);
        // The account holder cannot be demoted, deactivated or deleted, even when acting on
        // itself.
        await Refused("validation", () => Co(s => s.UpdateUserAsync(admin, "Admin", CompanyUserRole.Hr, admin, default)));
        await Refused("validation", () => Co(s => s.SetUserActiveAsync(admin, false, admin, default)));
        await Refused("validation", () => Co(s => s.DeleteUserAsync(admin, admin, default)));
        // An Hr user cannot promote itself to Admin.
        await Refused("forbidden", () => Co(s => s.UpdateUserAsync(hr.Id, "Hr One", CompanyUserRole.Admin, hr.Id, default)));
        await Refused("email_taken", () => AddUser("admin@acme.test"));
        // Completing setup without a company scope is forbidden.
        await Refused("forbidden", () => app.Run<CompanyService>(null, s => s.CompleteSetupAsync(default)));
    }
}
