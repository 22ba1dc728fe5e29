/*
 * Tests the platform owner's work: documents, company lists and insight, plans, subscriptions,
 * platform users and card-style billing. Most helpers run a service with no company; Plan builds a
 * PlanInput whose name equals its code, and Events returns a company's subscription event types
 * sorted. Subscription terms are checked against the fake clock, and refusals are checked through
 * the DomainException Code or Status.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Services;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static LanleVan.Tests.Platform.Arrange;

namespace LanleVan.Tests.Platform;

public class PlatformJobsTests : IDisposable
{
    private readonly TestApp app = new();
    public void Dispose() => app.Dispose();

    private Task P(Func<PlatformService, Task> call) => app.Run(null, call);
    private Task<T> P<T>(Func<PlatformService, Task<T>> call) => app.Run(null, call);
    private Task<T> U<T>(Func<PlatformUserService, Task<T>> call) => app.Run(null, call);
    private Task<Company> CompanyRow() => app.Db(db => db.Companies.SingleAsync());
    private Task<PlatformUser> UserRow(Guid id) => app.Db(db => db.PlatformUsers.SingleAsync(u => u.Id == id));
    private async Task Is(string code, Func<PlatformUserService, Task> call) => Assert.Equal(code, (await Refused(() => app.Run(null, call))).Code);
    /// <summary>
    /// Only the code, price, seat count and trial flag change between tests; the other arguments
    /// stay fixed.
    /// </summary>
    private static PlanInput Plan(string code, decimal price, bool trial = false, int seats = 50) => new(code, code, seats, 5, 30, price, true, trial);
    /// <summary>
    /// The types are sorted, so assertions list them in enum order, not in the order they happened.
    /// </summary>
    private async Task<List<SubscriptionEventType>> Events(Guid c) =>
        (await app.Db(db => db.SubscriptionEvents.Where(e => e.CompanyId == c).Select(e => e.Type).ToListAsync())).Order().ToList();

    [Fact]
    public async Task Platform_runs_documents_companies_subscriptions_plans_and_stats()
    {
        var (c, admin) = await app.CompanyAsync();
        await app.OwnerAsync();
        // CRLF and the trailing space are normalised away; UpdatedByName is the actor set by
        // OwnerAsync.
        await P(s => s.SaveDocumentAsync("terms", "ar", "Terms\r\nv1 ", default));
        var doc = await P(s => s.GetDocumentAsync("terms", "ar", default));
        Assert.Equal(("Terms\nv1", "Owner"), (doc!.Text, doc.UpdatedByName));

        // A partial code matches the company, and "zzz" matches nothing.
        var overview = Assert.Single(await P(s => s.ListCompaniesAsync("acm", default)));
        Assert.Equal((c, 1, AccessState.Trial, "admin@acme.test"), (overview.Company.Id, overview.Users, overview.Access, overview.AdminEmail));
        Assert.Empty(await P(s => s.ListCompaniesAsync("zzz", default)));
        var insight = await P(s => s.CompanyInsightAsync(c, null, null, default));
        // With no range given, insight covers 30 days; viewing it writes an audit entry.
        Assert.Equal((30, 1), (insight.To.DayNumber - insight.From.DayNumber, insight.Users.Count));
        Assert.Equal(c, await app.Db(db => db.AuditLogs.Where(a => a.Action == "platform.company.view").Select(a => a.EntityId).SingleAsync()));

        var trial = (await CompanyRow()).PlanId;
        var pro = await P(s => s.SavePlanAsync(null, Plan("pro", 20m, trial: true), default));
        // Saving the new plan as the default trial clears the flag on the old trial plan.
        Assert.Equal([(trial, false), (pro.Id, true)], (await P(s => s.ListPlansAsync(default))).Select(p => (p.Id, p.IsDefaultTrial)));
        await P(s => s.ActivateAsync(c, pro.Id, 2, 40m, "cash", default));
        var company = await CompanyRow();
        // Two months from now; the company becomes Active and its admin is notified.
        Assert.Equal((pro.Id, app.Clock.Now.UtcDateTime.AddMonths(2)), (company.PlanId, company.SubscriptionEndsAt));
        Assert.Equal(AccessState.Active, company.GetAccessState(app.Clock.Now.UtcDateTime));
        Assert.Equal(admin, await app.Db(db => db.Notifications.Where(n => n.Type == "subscription").Select(n => n.RecipientId).SingleAsync()));

        await P(s => s.SetStatusAsync(c, CompanyStatus.Suspended, "debt", default));
        await P(s => s.ExtendTrialAsync(c, 10, default));
        await P(s => s.SetGracePeriodAsync(c, 5, default));
        var after = await CompanyRow();
        // The trial end moves 10 days past its earlier value; extending the trial and setting
        // grace add no subscription event.
        Assert.Equal((CompanyStatus.Suspended, company.TrialEndsAt.AddDays(10), 5), (after.Status, after.TrialEndsAt, after.GracePeriodDays));
        Assert.Equal([SubscriptionEventType.TrialStarted, SubscriptionEventType.Activated, SubscriptionEventType.Suspended], await Events(c));
        Assert.Equal(admin, (await P(s => s.ImpersonationTargetAsync(c, default))).Id);

        var pending = await app.Db(db => db.OutboundEmails.CountAsync(e => e.SentAt == null));
        // The last value matches the count of unsent mails read directly.
        Assert.Equal((1, 0, 0, pending), await P(s => s.StatsAsync(default)));
        Assert.Equal(["admin@acme.test", TestApp.OwnerEmail], (await P(s => s.RecentEmailsAsync(5, default))).Select(e => e.To).Order());
        var actions = (await P(s => s.RecentAuditAsync(c, 50, default))).Select(a => a.Action).ToHashSet();
        Assert.Superset(new HashSet<string> { "subscription.activate", "company.status", "subscription.extend_trial",
            "subscription.grace", "impersonation.start" }, actions);
    }

    [Fact]
    public async Task Platform_subscription_plan_and_document_rules()
    {
        var (c, _) = await app.CompanyAsync();
        await app.OwnerAsync();
        var trial = (await CompanyRow()).PlanId;
        foreach (var call in new Func<PlatformService, Task>[] {
            s => s.ActivateAsync(c, trial, 0, null, null, default), s => s.ActivateAsync(c, trial, 37, null, null, default),
            s => s.ExtendTrialAsync(c, 91, default), s => s.SetGracePeriodAsync(c, 61, default),
            s => s.SavePlanAsync(null, Plan("x", 1m), default), s => s.SavePlanAsync(null, Plan("big", 1m, seats: 0), default) })
            Assert.Equal("validation", (await Refused(() => P(call))).Code);
        var pro = await P(s => s.SavePlanAsync(null, Plan("pro", 20m), default));
        // " PRO" clashes with "pro" once trimmed and compared without case.
        Assert.Equal("duplicate", (await Refused(() => P(s => s.SavePlanAsync(null, Plan(" PRO", 9m), default)))).Code);

        await P(s => s.SetStatusAsync(c, CompanyStatus.Suspended, null, default));
        // Suspending twice records a single Suspended event.
        await P(s => s.SetStatusAsync(c, CompanyStatus.Suspended, null, default));
        // Activating a suspended company makes it Active again.
        await P(s => s.ActivateAsync(c, trial, 1, null, null, default));
        var end = (await CompanyRow()).SubscriptionEndsAt!.Value;
        Assert.Equal(CompanyStatus.Active, (await CompanyRow()).Status);
        app.Clock.Now = app.Clock.Now.AddDays(10);
        await P(s => s.ActivateAsync(c, trial, 1, null, null, default));
        // Renewing 10 days later extends from the existing end, not from now, and is recorded as
        // Renewed; the plan switch after it is PlanChanged.
        Assert.Equal(end.AddMonths(1), (await CompanyRow()).SubscriptionEndsAt);
        await P(s => s.ActivateAsync(c, pro.Id, 1, null, null, default));
        Assert.Equal([SubscriptionEventType.TrialStarted, SubscriptionEventType.Activated, SubscriptionEventType.Renewed,
            SubscriptionEventType.PlanChanged, SubscriptionEventType.Suspended], await Events(c));

        foreach (var text in new[] { "Terms", "Terms\r\n", "", "" })
            await P(s => s.SaveDocumentAsync("terms", "en", text, default));
        // Trace: "Terms\r\n" matches the saved text and the second blank changes nothing, so only
        // the first save and the withdrawal are audited, and the document ends up null.
        Assert.Null(await P(s => s.GetDocumentAsync("terms", "en", default)));
        Assert.Equal(2, await app.Db(db => db.AuditLogs.CountAsync(a => a.Action.StartsWith("platform.document"))));
    }

    [Fact]
    public async Task Platform_users_are_created_updated_reset_transferred_and_deleted()
    {
        var owner = await app.OwnerAsync();
        var passwords = app.Services.GetRequiredService<IPasswordService>();
        var (user, temp) = await U(s => s.CreateAsync(owner, " Sara@X.test ", "Sara", PlatformRole.Support, default));
        var row = await UserRow(user.Id);
        // The e-mail is trimmed and lowercased, and the temporary password verifies against the
        // stored hash.
        Assert.Equal(("sara@x.test", true), (row.Email, passwords.Verify(row.PasswordHash, temp)));

        await app.Run<PlatformUserService>(null, s => s.UpdateAsync(owner, user.Id, "Sara B", PlatformRole.Owner, true, default));
        var reset = await U(s => s.ResetPasswordAsync(owner, user.Id, default));
        var after = await UserRow(user.Id);
        Assert.Equal(("Sara B", PlatformRole.Owner, true), (after.FullName, after.Role, passwords.Verify(after.PasswordHash, reset)));
        // The edit and the reset change the security stamp.
        Assert.NotEqual(row.SecurityStamp, after.SecurityStamp);

        // Handing over the primary role takes the current owner's password.
        await app.Run<PlatformUserService>(null, s => s.TransferPrimaryAsync(owner, user.Id, TestApp.OwnerPassword, default));
        Assert.Equal([(user.Id, true), (owner, false)], (await U(s => s.ListAsync(default))).Select(u => (u.Id, u.IsPrimary)));
        await app.Run<PlatformUserService>(null, s => s.DeleteAsync(user.Id, owner, default));
        Assert.Equal([user.Id], (await U(s => s.ListAsync(default))).Select(u => u.Id));
    }

    [Fact]
    public async Task Platform_users_are_managed_by_owners_only_and_the_primary_is_kept()
    {
        var owner = await app.OwnerAsync();
        // Each account is made a minute apart, so which one is oldest is well defined.
        app.Clock.Now = app.Clock.Now.AddMinutes(1);
        var (sup, supPassword) = await U(s => s.CreateAsync(owner, "sup@x.test", "Sup", PlatformRole.Support, default));
        app.Clock.Now = app.Clock.Now.AddMinutes(1);
        var (peer, _) = await U(s => s.CreateAsync(owner, "peer@x.test", "Peer", PlatformRole.Owner, default));
        await Is("forbidden", s => s.CreateAsync(sup.Id, "a@x.test", "Ann", PlatformRole.Support, default));
        await Is("forbidden", s => s.CreateAsync(Guid.NewGuid(), "a@x.test", "Ann", PlatformRole.Support, default));
        // The e-mail check ignores case.
        await Is("email_taken", s => s.CreateAsync(owner, "PEER@x.test", "Ann", PlatformRole.Support, default));
        await Is("validation", s => s.CreateAsync(owner, "not-an-email", "Ann", PlatformRole.Support, default));
        await Is("forbidden", s => s.UpdateAsync(peer.Id, owner, "Owner", PlatformRole.Owner, true, default));
        // The peer owner may not demote itself to Support.
        await Is("validation", s => s.UpdateAsync(peer.Id, peer.Id, "Peer", PlatformRole.Support, true, default));
        await Is("forbidden", s => s.ResetPasswordAsync(peer.Id, owner, default));
        await Is("forbidden", s => s.DeleteAsync(peer.Id, owner, default));
        await Is("validation", s => s.DeleteAsync(peer.Id, peer.Id, default));
        await Is("forbidden", s => s.TransferPrimaryAsync(peer.Id, sup.Id, "x", default));
        await Is("validation", s => s.TransferPrimaryAsync(owner, peer.Id, "wrong", default));

        // With no primary left, the oldest active account is promoted to owner; the suspended oldest is passed over.
        await app.Db(db => db.PlatformUsers.ExecuteUpdateAsync(u => u.SetProperty(x => x.IsPrimary, false)));
        // The owner is no longer primary, so the peer can now deactivate it.
        await app.Run<PlatformUserService>(null, s => s.UpdateAsync(peer.Id, owner, "Owner", PlatformRole.Owner, false, default));
        await using (var scope = app.Scope())
            await PlatformUserService.EnsurePrimaryAsync(scope.ServiceProvider.GetRequiredService<IAppDbContext>(), default);
        var promoted = await UserRow(sup.Id);
        Assert.Equal((true, PlatformRole.Owner), (promoted.IsPrimary, promoted.Role));
        // The new primary cannot hand the role to the deactivated account.
        await Is("validation", s => s.TransferPrimaryAsync(sup.Id, owner, supPassword, default));
    }

    [Fact]
    public async Task Billing_quotes_and_applies_a_confirmed_payment_once()
    {
        var (c, admin) = await app.CompanyAsync();
        await app.EmployeeAsync(c, "Ali");
        var pro = await P(s => s.SavePlanAsync(null, Plan("pro", 12.5m, seats: 1), default));
        var quote = await app.Run<BillingService, CheckoutQuote>(c, s => s.QuoteAsync(pro.Id, 3, default));
        // Trace: 3 months at 12.5 gives 37.5 USD; one seat covers the single employee.
        Assert.Equal((37.5m, "usd", c), (quote.AmountUsd, quote.Currency, quote.Company.Id));

        async Task<bool> Pay(string reference)
        {
            await using var scope = app.Scope(c);
            // Returns true only when the payment changed the subscription.
            var applied = await scope.ServiceProvider.GetRequiredService<BillingService>().ActivateFromPaymentAsync(c, pro.Id, 3, 37.5m, "card", reference, default);
            // The rest of the request stays within its tenant.
            Assert.False(scope.ServiceProvider.GetRequiredService<ICurrentTenant>().BypassFilter);
            return applied;
        }
        Task<int> OwnerMails() => app.Db(db => db.OutboundEmails.CountAsync(e => e.To == TestApp.OwnerEmail));
        var mails = await OwnerMails();
        Assert.True(await Pay("tx1"));
        // The same reference again is not applied a second time.
        Assert.False(await Pay("tx1"));
        var company = await CompanyRow();
        Assert.Equal((pro.Id, app.Clock.Now.UtcDateTime.AddMonths(3)), (company.PlanId, company.SubscriptionEndsAt));
        // The event note joins the method and the reference.
        Assert.Equal("card:tx1", await app.Db(db => db.SubscriptionEvents.Where(e => e.Type == SubscriptionEventType.Activated).Select(e => e.Note).SingleAsync()));
        Assert.Equal(admin, await app.Db(db => db.Notifications.Where(n => n.Type == "subscription").Select(n => n.RecipientId).SingleAsync()));
        // Exactly one owner mail for the one payment that was applied.
        Assert.Equal(mails + 1, await OwnerMails());

        await P(s => s.SetStatusAsync(c, CompanyStatus.Suspended, null, default));
        Assert.True(await Pay("tx2"));
        var paid = await CompanyRow();
        // A new payment reactivates the suspended company and adds 3 months to the earlier end.
        Assert.Equal((company.SubscriptionEndsAt!.Value.AddMonths(3), CompanyStatus.Active), (paid.SubscriptionEndsAt, paid.Status));
    }

    [Fact]
    public async Task Billing_refuses_bad_months_unsellable_plans_and_too_few_seats()
    {
        var (c, _) = await app.CompanyAsync();
        await app.EmployeeAsync(c, "Ali");
        await app.EmployeeAsync(c, "Badr");
        var trial = (await CompanyRow()).PlanId;
        var free = await P(s => s.SavePlanAsync(null, Plan("free", 0m), default));
        var small = await P(s => s.SavePlanAsync(null, Plan("small", 5m, seats: 1), default));
        // Refused: 0 and 13 months, the trial plan, a free plan, and one seat for two employees.
        foreach (var (plan, months) in new[] { (small.Id, 0), (small.Id, 13), (trial, 1), (free.Id, 1), (small.Id, 1) })
            Assert.Equal("validation", (await Refused(() => app.Run<BillingService>(c, s => s.QuoteAsync(plan, months, default)))).Code);
        // Quoting with no company is refused with 403.
        Assert.Equal(403, (await Refused(() => app.Run<BillingService>(null, s => s.QuoteAsync(small.Id, 1, default)))).Status);
    }
}
