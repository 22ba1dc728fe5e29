/*
 * Tests notification fan-out, e-mail queueing, the owners' notice and audit snapshots. Notifiers
 * only add rows, so Saved runs one in a scope for a company or none, saves the context itself, and
 * then reads the queued mails by subject. The app is given a support address, which the owners'
 * notice also mails.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Services;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LanleVan.Tests.Platform;

public class NotificationJobsTests : IDisposable
{
    private readonly TestApp app = new(new() { ["Support:Email"] = "help@lanlevan.test" });
    public void Dispose() => app.Dispose();

    /// <summary>
    /// Adds an HR user whose e-mail is built from the name; the second value returned is not used.
    /// </summary>
    private Task<(CompanyUser User, string)> AddUser(Guid c, string name) =>
        app.Run<CompanyService, (CompanyUser, string)>(c, s => s.AddUserAsync(name, name + "@acme.test", CompanyUserRole.Hr, default));

    /// <summary>The notifiers only add rows; the caller saves.</summary>
    private static async Task<List<OutboundEmail>> Saved(TestApp a, Guid? c, Func<IServiceProvider, Task> call, string subject)
    {
        await using (var s = a.Scope(c))
        {
            await call(s.ServiceProvider);
            // Without this save the notifier's rows would be lost when the scope is disposed.
            await s.ServiceProvider.GetRequiredService<IAppDbContext>().SaveChangesAsync(default);
        }
        return await a.Db(db => db.OutboundEmails.Where(m => m.Subject == subject).ToListAsync());
    }

    [Fact]
    public async Task Notices_reach_active_staff_and_department_managers_and_are_emailed_when_enabled()
    {
        var (c, admin) = await app.CompanyAsync();
        var (hr, _) = await AddUser(c, "huda");
        var (gone, _) = await AddUser(c, "omar");
        // A deactivated user, to show that inactive users are skipped.
        await app.Run<CompanyService>(c, s => s.SetUserActiveAsync(gone.Id, false, admin, default));
        var sales = (await app.Run<OrgService, Department>(c, s => s.CreateDepartmentAsync("Sales", default))).Id;
        var employee = await app.EmployeeAsync(c, "Ali", department: sales);
        var manager = await app.EmployeeAsync(c, "Mona", department: sales, role: EmployeeRole.Manager);
        // A manager outside the department, who should get nothing.
        await app.EmployeeAsync(c, "Sami", role: EmployeeRole.Manager);

        var id = Guid.NewGuid();
        // E-mail notifications are still off, so no mail is queued.
        Assert.Empty(await Saved(app, c, async sp => await sp.GetRequiredService<NotificationService>().NotifyRequestRecipientsAsync(c,
            await sp.GetRequiredService<EmployeeService>().GetAsync(employee, default), "leave_request", "Leave", "Ali asks",
            "/Admin/Leaves", "/Employee/Team", default, "Leave", id), "Leave"));
        var sent = await app.Db(db => db.Notifications.Where(n => n.EntityId == id).ToListAsync());
        // The admin and the active HR user get the admin link, and the department's manager gets
        // the team link; the deactivated user and the other manager get nothing.
        Assert.Equal(new[] { (admin, "/Admin/Leaves"), (hr.Id, "/Admin/Leaves"), (manager, "/Employee/Team") }.Order(),
            sent.Select(n => (n.RecipientId, n.Link!)).Order());

        await app.Run<CompanyService>(c, s => s.SetEmailNotificationsAsync(true, default));
        var queued = await Saved(app, c, sp => sp.GetRequiredService<NotificationService>()
            .NotifyCompanyStaffAsync(c, "note", "Heads up", "Body", "/Admin/X", default), "Heads up");
        // Once enabled, mail goes only to active company users.
        Assert.Equal(["admin@acme.test", "huda@acme.test"], queued.Select(m => m.To).Order());
        // The link in the mail is the base URL followed by the notice's path.
        Assert.Contains("http://127.0.0.1:5080/Admin/X", queued[0].BodyText);

        // Marks every notification for the entity as handled, with the time and name.
        await app.Run<NotificationService>(c, s => s.MarkHandledAsync("Leave", id, "Admin", default));
        Assert.All(await app.Db(db => db.Notifications.Where(n => n.EntityId == id).ToListAsync()),
            n => Assert.Equal((app.Clock.Now.UtcDateTime, "Admin"), (n.HandledAt, n.HandledBy)));
    }

    [Fact]
    public async Task Owners_notice_reaches_owners_and_support_once_and_nobody_from_a_local_edition()
    {
        Task<List<OutboundEmail>> Notify(TestApp a) => Saved(a, null, sp => sp.GetRequiredService<PlatformNotifier>()
            .NotifyOwnersAsync("Notice", ["Line <1>"], "Note", "/Platform/X", default), "Notice");
        var mails = await Notify(app);
        // Both support and the owner are mailed; the HTML body escapes the angle brackets, and the
        // text body ends with the note and then the full link.
        Assert.Equal(["help@lanlevan.test", TestApp.OwnerEmail], mails.Select(m => m.To).Order());
        Assert.Contains("Line &lt;1&gt;", mails[0].BodyHtml);
        Assert.EndsWith("Note\nhttp://127.0.0.1:5080/Platform/X", mails[0].BodyText);

        using (var same = new TestApp(new() { ["Support:Email"] = " OWNER@lanlevan.test " }))
            Assert.Single(await Notify(same));
        using var local = new TestApp(new() { ["Support:Email"] = "help@lanlevan.test", ["Local:Enabled"] = "true" });
        // The local edition queues no notice at all.
        Assert.Empty(await Notify(local));
    }

    [Fact]
    public async Task Audit_entries_carry_the_actor_and_snapshots()
    {
        var (c, admin) = await app.CompanyAsync();
        var (hr, _) = await AddUser(c, "huda");
        // Renaming the user and changing the role writes before and after snapshots, where Hr
        // serialises as 1 and Admin as 0.
        await app.Run<CompanyService>(c, s => s.UpdateUserAsync(hr.Id, "Huda B", CompanyUserRole.Admin, admin, default));
        Task<AuditLog> Log(string action) => app.Db(db => db.AuditLogs.SingleAsync(a => a.Action == action));
        var log = await Log("company_user.update");
        Assert.Equal((c, ActorType.CompanyUser, admin, "Admin acme", hr.Id), (log.CompanyId, log.ActorType, log.ActorId, log.ActorName, log.EntityId));
        Assert.Equal(("{\"FullName\":\"huda\",\"Role\":1}", "{\"FullName\":\"Huda B\",\"Role\":0}"), (log.BeforeJson, log.AfterJson));

        app.Actor.Id = null;   // nobody signed in: the system acts
        await app.Run<CompanyService>(c, s => s.SetEmailNotificationsAsync(true, default));
        log = await Log("company.email_notifications");
        // With no signed-in user the actor is System, and a settings change has no before
        // snapshot.
        Assert.Equal((ActorType.System, null, null, "{\"Enabled\":true}"), (log.ActorType, log.ActorId, log.BeforeJson, log.AfterJson));
    }
}
