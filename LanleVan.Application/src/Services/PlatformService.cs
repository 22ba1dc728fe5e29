/*
 * Runs platform-level administration across all tenants: platform documents, company listing and
 * inspection, subscription, status, trial and grace changes, choosing an impersonation target,
 * plan maintenance, and global counts, emails and audit entries. The constructor puts the injected
 * tenant context into bypass mode, so each query that wants one company's data filters by company
 * id itself. Mutating methods follow one order: load the entity, change it, log an audit entry
 * (sometimes also a subscription event or a notification), then call SaveChangesAsync once at the
 * end. All timestamps come from the injected clock, in UTC.
 */
using System.Linq.Expressions;
using LanleVan.Application.Abstractions;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>Platform-wide operations on companies across tenants (الإدارة العامة).</summary>
public class PlatformService
{
    private readonly IAppDbContext _db;
    /// <summary>
    /// Only the constructor uses this, to switch on the bypass.
    /// </summary>
    private readonly ICurrentTenant _tenant;
    private readonly ICurrentActor _actor;
    private readonly AuditService _audit;
    private readonly NotificationService _notifications;
    private readonly TimeProvider _clock;
    // -- Platform documents ---------------------------------------------------------------

    public Task<PlatformDocument?> GetDocumentAsync(string key, string language, CancellationToken ct)
        => _db.PlatformDocuments.AsNoTracking().FirstOrDefaultAsync(d => d.Key == key && d.Language == language, ct);

    /// <summary>
    /// Saves one platform text per key and language. Empty text deletes the stored row. Text
    /// identical to the stored copy returns without saving or auditing.
    /// </summary>
    public async Task SaveDocumentAsync(string key, string language, string text, CancellationToken ct)
    {
        // Null becomes empty, which is handled as a reset. CRLF is turned into LF before the
        // comparison further down, so the same text resubmitted with Windows line endings counts
        // as unchanged.
        text = (text ?? "").Replace("\r\n", "\n").Trim();
        // The limit is checked after trimming, so 60,000 characters plus surrounding whitespace
        // still pass.
        if (text.Length > 60_000) throw DomainException.Validation("النص طويل جداً (الحد الأقصى 60000 حرف).");
        var now = Now;
        var doc = await _db.PlatformDocuments.FirstOrDefaultAsync(d => d.Key == key && d.Language == language, ct);
        if (text.Length == 0)
        {
            // A reset with no stored row has nothing to delete, so nothing is saved or audited.
            if (doc == null) return;
            _db.PlatformDocuments.Remove(doc);
            _audit.Log("platform.document.reset", nameof(PlatformDocument), doc.Id, null, new { key, language });
        }
        else if (doc == null)
        {
            // A new row sets CreatedAt only. UpdatedAt is written only when an existing row
            // changes.
            doc = new PlatformDocument { Key = key, Language = language, Text = text, UpdatedByName = _actor.Name, CreatedAt = now };
            _db.PlatformDocuments.Add(doc);
            _audit.Log("platform.document.save", nameof(PlatformDocument), doc.Id, null, new { key, language, chars = text.Length });
        }
        else
        {
            // An early return here skips the timestamp change, the audit entry and the save.
            if (doc.Text == text) return;
            doc.Text = text;
            doc.UpdatedByName = _actor.Name;
            doc.UpdatedAt = now;
            _audit.Log("platform.document.save", nameof(PlatformDocument), doc.Id, null, new { key, language, chars = text.Length });
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// SetBypass(true) runs as soon as the service is built, so the queries below see rows of every
    /// tenant.
    /// </summary>
    public PlatformService(IAppDbContext db, ICurrentTenant tenant, ICurrentActor actor, AuditService audit, NotificationService notifications, TimeProvider clock)
    { _db = db; _tenant = tenant; _actor = actor; _audit = audit; _notifications = notifications; _clock = clock; _tenant.SetBypass(true); }

    /// <summary>
    /// UTC wall time from the injected TimeProvider, so tests can control the clock.
    /// </summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// The search matches name or code and keeps the 500 newest companies. It then loads
    /// active-employee counts and all users for those ids in two bulk queries and joins them in
    /// memory. A company with no active employees is missing from the dictionary, so
    /// GetValueOrDefault gives 0.
    /// </summary>
    public async Task<List<CompanyOverview>> ListCompaniesAsync(string? search, CancellationToken ct)
    {
        var q = _db.Companies.Include(c => c.Plan).AsQueryable();
        if (!string.IsNullOrWhiteSpace(search))
        {
            search = search.Trim();
            q = q.Where(c => c.Name.Contains(search) || c.Code.Contains(search));
        }
        var companies = await q.OrderByDescending(c => c.CreatedAt).Take(500).ToListAsync(ct);
        var ids = companies.Select(c => c.Id).ToList();
        var employees = await _db.Employees.Where(e => ids.Contains(e.CompanyId) && e.Status == EmployeeStatus.Active)
            .GroupBy(e => e.CompanyId).Select(g => new { id = g.Key, count = g.Count() }).ToDictionaryAsync(x => x.id, x => x.count, ct);
        var users = await _db.CompanyUsers.Where(u => ids.Contains(u.CompanyId)).ToListAsync(ct);
        var now = Now;
        // The user count includes inactive users. The contact email is the earliest-created Admin,
        // active or not, or "" if the company has none.
        return companies.Select(c => new CompanyOverview(c, employees.GetValueOrDefault(c.Id), users.Count(u => u.CompanyId == c.Id),
            c.GetAccessState(now), users.Where(u => u.CompanyId == c.Id && u.Role == CompanyUserRole.Admin).OrderBy(u => u.CreatedAt).Select(u => u.Email).FirstOrDefault() ?? "")).ToList();
    }

    /// <summary>
    /// Throws NotFound instead of returning null, so callers can use the result directly.
    /// </summary>
    public async Task<Company> GetCompanyAsync(Guid id, CancellationToken ct)
        => await _db.Companies.Include(c => c.Plan).FirstOrDefaultAsync(c => c.Id == id, ct) ?? throw DomainException.NotFound("الشركة");

    /// <summary>Full-fidelity look inside one tenant (the tenant query filter is bypassed —
    /// this loads any company's operational data by id, each query explicitly filtered).
    /// Date range bounded to 366 days to protect the query plan.</summary>
    public async Task<CompanyInsight> CompanyInsightAsync(Guid companyId, DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        // Throws NotFound before any other query runs if the company id is unknown.
        var company = await GetCompanyAsync(id: companyId, ct: ct);
        var today = DateOnly.FromDateTime(Now);
        var end = to ?? today;
        // With neither bound given, the range is the 30 days before today through today, 31 dates
        // inclusive.
        var start = from ?? end.AddDays(-30);
        // Reversed bounds are swapped instead of rejected.
        if (start > end) (start, end) = (end, start);
        // Example: end at day number 1000 and start at 500 gives a span of 500, so start becomes
        // 634. The kept range can hold 367 dates inclusive.
        if ((end.DayNumber - start.DayNumber) > 366) start = end.AddDays(-366);

        var users = await _db.CompanyUsers.Where(u => u.CompanyId == companyId).OrderBy(u => u.CreatedAt).ToListAsync(ct);
        var departments = await _db.Departments.Where(d => d.CompanyId == companyId).OrderBy(d => d.Name).ToListAsync(ct);
        var locations = await _db.Locations.Where(l => l.CompanyId == companyId).OrderBy(l => l.Name).ToListAsync(ct);
        var shifts = await _db.Shifts.Where(s => s.CompanyId == companyId).OrderBy(s => s.StartTime).ToListAsync(ct);
        var employees = await _db.Employees.Include(e => e.Department).Where(e => e.CompanyId == companyId).OrderBy(e => e.EmployeeNumber).ToListAsync(ct);

        // The query stays unexecuted. Each count and the sum below runs as its own database round
        // trip against it.
        var days = _db.AttendanceDays.Where(d => d.CompanyId == companyId && d.BusinessDate >= start && d.BusinessDate <= end);
        var present = await days.CountAsync(d => d.Status == DayStatus.Present, ct);
        var absent = await days.CountAsync(d => d.Status == DayStatus.Absent, ct);
        // Lateness is counted from minutes, whatever the status, so one row can count as both
        // present and late.
        var late = await days.CountAsync(d => d.LateMinutes > 0, ct);
        var onLeave = await days.CountAsync(d => d.Status == DayStatus.OnLeave, ct);
        var missing = await days.CountAsync(d => d.Status == DayStatus.MissingClockOut, ct);
        // The sum over no matching rows is 0.
        var worked = await days.SumAsync(d => d.WorkedMinutes, ct);
        // Newest 100 day rows, with ties on the same date ordered by employee number.
        var recentDays = await days.Include(d => d.Employee).OrderByDescending(d => d.BusinessDate).ThenBy(d => d.Employee.EmployeeNumber).Take(100).ToListAsync(ct);

        var openSessions = await _db.AttendanceSessions.CountAsync(s => s.CompanyId == companyId && s.ClockOutAt == null, ct);
        var pendingCorrections = await _db.AttendanceCorrectionRequests.CountAsync(r => r.CompanyId == companyId && r.Status == CorrectionStatus.Pending, ct);
        var pendingLeaves = await _db.Leaves.CountAsync(l => l.CompanyId == companyId && l.Status == LeaveStatus.Pending, ct);
        // Leaves ending on or after start are kept. There is no upper bound at end, so leaves that
        // begin after the range also appear, 30 at most, newest FromDate first.
        var recentLeaves = await _db.Leaves.Include(l => l.Employee).Include(l => l.LeaveType)
            .Where(l => l.CompanyId == companyId && l.ToDate >= start).OrderByDescending(l => l.FromDate).Take(30).ToListAsync(ct);

        // Only viewing, yet the view is audited and then saved.
        _audit.Log("platform.company.view", nameof(Company), companyId, null, new { from = start, to = end });
        await _db.SaveChangesAsync(ct);
        return new CompanyInsight(company, company.GetAccessState(Now), users, departments, locations, shifts, employees,
            start, end, present, absent, late, onLeave, missing, worked, openSessions, pendingCorrections, pendingLeaves, recentDays, recentLeaves);
    }

    public Task<List<SubscriptionEvent>> SubscriptionHistoryAsync(Guid companyId, CancellationToken ct)
        => _db.SubscriptionEvents.Where(e => e.CompanyId == companyId).OrderByDescending(e => e.CreatedAt).ToListAsync(ct);

    public async Task ActivateAsync(Guid companyId, Guid planId, int months, decimal? amount, string? note, CancellationToken ct)
    {
        // Accepts 1 to 36 months inclusive.
        if (months is < 1 or > 36) throw DomainException.Validation("عدد الأشهر يجب أن يكون بين 1 و 36.");
        var company = await GetCompanyAsync(id: companyId, ct: ct);
        var plan = await _db.Plans.FirstOrDefaultAsync(p => p.Id == planId, ct) ?? throw DomainException.NotFound("الباقة");
        var now = Now;
        // A subscription still running is extended from its current end, otherwise from now.
        // Example: 10 days left and 3 months gives an end 3 months after that remaining end.
        // AddMonths clamps the day, so the 31st plus one month lands on the last day of a shorter
        // month.
        var start = company.SubscriptionEndsAt is { } e && e > now ? e : now;
        var end = start.AddMonths(months);
        var before = new { company.PlanId, company.SubscriptionEndsAt, company.Status };
        // No earlier end date means a first activation. Otherwise the event is a renewal, or a
        // plan change when the plan id differs.
        var type = company.SubscriptionEndsAt is null ? SubscriptionEventType.Activated
            : SubscriptionEventType.Renewed;
        if (company.PlanId != plan.Id && company.SubscriptionEndsAt is not null) type = SubscriptionEventType.PlanChanged;
        company.PlanId = plan.Id;
        company.SubscriptionEndsAt = end;
        // Only Suspended is lifted back to Active. Any other status is left as it is.
        if (company.Status == CompanyStatus.Suspended) company.Status = CompanyStatus.Active;
        company.UpdatedAt = now;
        _db.SubscriptionEvents.Add(new SubscriptionEvent { CompanyId = company.Id, Type = type, PlanId = plan.Id, PeriodStart = start, PeriodEnd = end, Amount = amount, Note = note, CreatedByPlatformUserId = _actor.Id, CreatedAt = now });
        _audit.Log("subscription.activate", nameof(Company), company.Id, before, new { company.PlanId, company.SubscriptionEndsAt, months, amount, note }, companyId: company.Id);
        // The staff notification is requested before the save, with the new end date shown as
        // yyyy-MM-dd.
        await _notifications.NotifyCompanyStaffAsync(company.Id, "subscription", "تم تفعيل الاشتراك",
            $"تم تفعيل باقة {plan.Name} حتى {end:yyyy-MM-dd}.", "/Admin/Subscription", ct);
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetStatusAsync(Guid companyId, CompanyStatus status, string? note, CancellationToken ct)
    {
        var company = await GetCompanyAsync(id: companyId, ct: ct);
        // Setting the current status again returns without an event or audit entry.
        if (company.Status == status) return;
        var before = company.Status;
        company.Status = status;
        company.UpdatedAt = Now;
        // Moving to Active records Resumed. Any other target status records Suspended.
        _db.SubscriptionEvents.Add(new SubscriptionEvent { CompanyId = company.Id, Type = status == CompanyStatus.Active ? SubscriptionEventType.Resumed : SubscriptionEventType.Suspended, Note = note, CreatedByPlatformUserId = _actor.Id, CreatedAt = Now });
        _audit.Log("company.status", nameof(Company), company.Id, new { before }, new { status, note }, companyId: company.Id);
        await _db.SaveChangesAsync(ct);
    }

    public async Task ExtendTrialAsync(Guid companyId, int days, CancellationToken ct)
    {
        // Accepts 1 to 90 days inclusive.
        if (days is < 1 or > 90) throw DomainException.Validation("عدد الأيام يجب أن يكون بين 1 و 90.");
        var company = await GetCompanyAsync(id: companyId, ct: ct);
        var before = company.TrialEndsAt;
        // An expired trial restarts from now. Example: a trial that ended 5 days ago plus 7 days
        // ends 7 days from now, not 2.
        var basis = company.TrialEndsAt > Now ? company.TrialEndsAt : Now;
        company.TrialEndsAt = basis.AddDays(days);
        company.UpdatedAt = Now;
        _audit.Log("subscription.extend_trial", nameof(Company), company.Id, new { TrialEndsAt = before }, new { company.TrialEndsAt }, companyId: company.Id);
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetGracePeriodAsync(Guid companyId, int days, CancellationToken ct)
    {
        // Accepts 0 to 60 days. The value replaces the old one, and the old value is not captured
        // in the audit entry.
        if (days is < 0 or > 60) throw DomainException.Validation("فترة السماح يجب أن تكون بين 0 و 60 يوماً.");
        var company = await GetCompanyAsync(id: companyId, ct: ct);
        company.GracePeriodDays = days;
        company.UpdatedAt = Now;
        _audit.Log("subscription.grace", nameof(Company), company.Id, null, new { days }, companyId: company.Id);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Resolves the earliest active admin user to impersonate and audits the start.</summary>
    public async Task<CompanyUser> ImpersonationTargetAsync(Guid companyId, CancellationToken ct)
    {
        // Picks the earliest-created active Admin and includes Company for the caller. Throws
        // NotFound if the company has no active admin.
        var user = await _db.CompanyUsers.Include(u => u.Company)
            .Where(u => u.CompanyId == companyId && u.IsActive && u.Role == CompanyUserRole.Admin)
            .OrderBy(u => u.CreatedAt).FirstOrDefaultAsync(ct)
            ?? throw DomainException.NotFound("مسؤول نشط للشركة");
        _audit.Log("impersonation.start", nameof(Company), companyId, null, new { user.Email }, companyId: companyId);
        await _db.SaveChangesAsync(ct);
        return user;
    }

    // ---- plans ---------------------------------------------------------------------------

    public async Task<List<Plan>> ListPlansAsync(CancellationToken ct) =>
        (await _db.Plans.ToListAsync(ct)).OrderBy(p => p.PriceMonthlyUsd).ToList();

    /// <summary>
    /// Creates a plan when id is null, otherwise updates it. The code is trimmed and lowercased
    /// before validation and the uniqueness check.
    /// </summary>
    public async Task<Plan> SavePlanAsync(Guid? id, PlanInput input, CancellationToken ct)
    {
        var code = (input.Code ?? "").Trim().ToLowerInvariant();
        if (code.Length is < 2 or > 30) throw DomainException.Validation("رمز الباقة يجب أن يكون بين 2 و 30 حرفاً.");
        var name = (input.Name ?? "").Trim();
        if (name.Length < 2) throw DomainException.Validation("اسم الباقة مطلوب.");
        if (input.MaxEmployees < 1 || input.MaxLocations < 1 || input.PhotoRetentionDays < 7)
            throw DomainException.Validation("حدود الباقة غير صالحة.");
        // With a null id, p.Id != id holds for every plan, so any plan already using the code
        // conflicts. On update the plan itself is excluded.
        if (await _db.Plans.AnyAsync(p => p.Code == code && p.Id != id, ct))
            throw DomainException.Conflict("duplicate", "رمز الباقة مستخدم.");

        Plan plan;
        if (id is { } pid)
            plan = await _db.Plans.FirstOrDefaultAsync(p => p.Id == pid, ct) ?? throw DomainException.NotFound("الباقة");
        else
        {
            plan = new Plan { CreatedAt = Now };
            _db.Plans.Add(plan);
        }
        // Clears the default-trial flag on every other plan first, so this plan is the only
        // default after the save.
        if (input.IsDefaultTrial)
            foreach (var other in await _db.Plans.Where(p => p.IsDefaultTrial && p.Id != plan.Id).ToListAsync(ct))
                other.IsDefaultTrial = false;
        plan.Code = code;
        plan.Name = name;
        plan.MaxEmployees = input.MaxEmployees;
        plan.MaxLocations = input.MaxLocations;
        plan.PhotoRetentionDays = input.PhotoRetentionDays;
        plan.PriceMonthlyUsd = input.PriceMonthlyUsd;
        plan.IsActive = input.IsActive;
        plan.IsDefaultTrial = input.IsDefaultTrial;
        plan.UpdatedAt = Now;
        // The audit entry records the raw input, not the normalized code and name.
        _audit.Log("plan.save", nameof(Plan), plan.Id, null, input);
        await _db.SaveChangesAsync(ct);
        return plan;
    }

    public Task<List<PlatformUser>> ListPlatformUsersAsync(CancellationToken ct)
        => _db.PlatformUsers.OrderBy(u => u.CreatedAt).ToListAsync(ct);

    /// <summary>
    /// take goes straight to Take. Newest emails first.
    /// </summary>
    public Task<List<OutboundEmail>> RecentEmailsAsync(int take, CancellationToken ct)
        => _db.OutboundEmails.OrderByDescending(e => e.CreatedAt).Take(take).ToListAsync(ct);

    public Task<List<AuditLog>> RecentAuditAsync(Guid? companyId, int take, CancellationToken ct)
    {
        var q = _db.AuditLogs.AsQueryable();
        // A null companyId returns entries from all companies.
        if (companyId is { } cid) q = q.Where(a => a.CompanyId == cid);
        return q.OrderByDescending(a => a.CreatedAt).Take(take).ToListAsync(ct);
    }

    public async Task<(int companies, int employees, int sessionsToday, int pendingEmails)> StatsAsync(CancellationToken ct)
    {
        // Today is the UTC date, so sessionsToday compares BusinessDate with the UTC calendar day.
        var today = DateOnly.FromDateTime(Now);
        var companies = await _db.Companies.CountAsync(ct);
        var employees = await _db.Employees.CountAsync(e => e.Status == EmployeeStatus.Active, ct);
        var sessions = await _db.AttendanceSessions.CountAsync(s => s.BusinessDate == today, ct);
        // Pending means neither sent nor failed with an error.
        var emails = await _db.OutboundEmails.CountAsync(e => e.SentAt == null && e.Error == null, ct);
        return (companies, employees, sessions, emails);
    }
}
