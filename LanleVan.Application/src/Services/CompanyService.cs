/*
 * Manages the current tenant's company record and its team of company users: profile, logo,
 * attendance policy, setup flag, notification switch, usage and dashboard figures, and the add,
 * edit, delete, reset and activate operations on users. Every operation resolves the company
 * through the tenant's CompanyId and loads it with GetCurrentAsync before changing it. Most
 * changes are recorded with AuditService and then persisted with one SaveChangesAsync. Only the
 * subscription's account holder (the company's PrimaryUserId) may edit, delete, reset or activate
 * another user; ManagedUserAsync enforces this.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

public class CompanyService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    private readonly IPasswordService _passwords;
    private readonly IEmailSender _email;
    private readonly IAppUrls _urls;
    private readonly AuditService _audit;
    private readonly TimeProvider _clock;

    public CompanyService(IAppDbContext db, ICurrentTenant tenant, IPasswordService passwords,
        IEmailSender email, IAppUrls urls, AuditService audit, TimeProvider clock)
    {
        _db = db; _tenant = tenant; _passwords = passwords; _email = email; _urls = urls;
        _audit = audit; _clock = clock;
    }

    /// <summary>
    /// Throws Forbidden instead of returning an empty Guid when the tenant has no company, so no
    /// query here runs without a company.
    /// </summary>
    private Guid CompanyId => _tenant.CompanyId ?? throw DomainException.Forbidden("لا توجد شركة محددة.");
    /// <summary>
    /// Current UTC time from the injected TimeProvider, so tests can fix the clock; each read
    /// returns a fresh value.
    /// </summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    public async Task<Company> GetCurrentAsync(CancellationToken ct)
    {
        // Read before the query: inside the expression EF would wrap the Forbidden refusal.
        var id = CompanyId;
        return await _db.Companies.Include(c => c.Plan).FirstOrDefaultAsync(c => c.Id == id, ct)
            ?? throw DomainException.NotFound("الشركة");
    }

    public async Task<CompanyUsage> GetUsageAsync(CancellationToken ct)
    {
        var company = await GetCurrentAsync(ct);
        // Counts only Active employees, so the number is comparable with the plan's MaxEmployees
        // limit returned next to it.
        var employees = await _db.Employees.CountAsync(e => e.Status == EmployeeStatus.Active, ct);
        var locations = await _db.Locations.CountAsync(ct);
        return new CompanyUsage(employees, company.Plan.MaxEmployees, locations, company.Plan.MaxLocations,
            company.Plan.PhotoRetentionDays, company.Plan.Name);
    }

    public async Task UpdateProfileAsync(string name, string timeZone, CancellationToken ct)
    {
        // A null name becomes empty and fails the two-character check, as does a name that is only
        // spaces.
        name = (name ?? "").Trim();
        if (name.Length < 2) throw DomainException.Validation("اسم الشركة قصير جداً.");
        if (!TimeZones.IsValid(timeZone)) throw DomainException.Validation("المنطقة الزمنية غير صالحة.");

        var c = await GetCurrentAsync(ct);
        // Captures the previous values before they are overwritten, so the audit entry can show
        // both the old and the new values.
        var old = new { c.Name, c.TimeZone };
        c.Name = name;
        c.TimeZone = timeZone;
        c.UpdatedAt = Now;
        _audit.Log("company.profile.update", "Company", c.Id, old, new { c.Name, c.TimeZone });
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetLogoAsync(string path, CancellationToken ct)
    {
        var c = await GetCurrentAsync(ct);
        // The path is stored as given, with no validation and no audit entry.
        c.LogoPath = path;
        c.UpdatedAt = Now;
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdatePolicyAsync(CompanyPolicy policy, CancellationToken ct)
    {
        // The bounds are inclusive: 10 and 5000 are accepted, while 9 or 5001 throw before the
        // company is loaded.
        if (policy.MaxGpsAccuracyMeters is < 10 or > 5000)
            throw DomainException.Validation("دقة GPS القصوى يجب أن تكون بين 10 و 5000 متر.");

        var c = await GetCurrentAsync(ct);
        // Must be taken before the assignments below; taken afterwards it would equal the new
        // snapshot and the audit entry would show no change.
        var old = Snapshot(c);

        c.GeofenceMode = policy.GeofenceMode;
        c.WeeklyOffDays = policy.WeeklyOffDays;
        c.RequirePhotoOnClockIn = policy.RequirePhotoOnClockIn;
        c.RequirePhotoOnClockOut = policy.RequirePhotoOnClockOut;
        c.AllowClockInWithoutAssignment = policy.AllowClockInWithoutAssignment;
        c.AllowClockInOutsideShiftWindow = policy.AllowClockInOutsideShiftWindow;
        c.MaxGpsAccuracyMeters = policy.MaxGpsAccuracyMeters;
        c.DeviceBindingEnabled = policy.DeviceBindingEnabled;
        c.UpdatedAt = Now;

        _audit.Log("company.policy.update", "Company", c.Id, old, Snapshot(c));
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Rebuilds a CompanyPolicy from the entity's current fields, in the same order the constructor
    /// expects, so the policy values logged before and after can be compared field by field.
    /// </summary>
    private static CompanyPolicy Snapshot(Company c) => new(c.GeofenceMode, c.WeeklyOffDays,
        c.RequirePhotoOnClockIn, c.RequirePhotoOnClockOut, c.AllowClockInWithoutAssignment,
        c.AllowClockInOutsideShiftWindow, c.MaxGpsAccuracyMeters, c.DeviceBindingEnabled);

    public async Task CompleteSetupAsync(CancellationToken ct)
    {
        var c = await GetCurrentAsync(ct);
        // A repeated call returns early, so completing setup twice writes no second audit entry
        // and no new UpdatedAt.
        if (c.SetupCompleted) return;
        c.SetupCompleted = true;
        c.UpdatedAt = Now;
        _audit.Log("company.setup.completed", "Company", c.Id);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<Dashboard> DashboardAsync(CancellationToken ct)
    {
        var company = await GetCurrentAsync(ct);
        // The business date is the calendar date in the company's own time zone, so shortly after
        // UTC midnight it can still be the previous day locally.
        var today = Common.TimeZones.LocalDate(Now, Common.TimeZones.Find(company.TimeZone));

        var sessionsToday = await _db.AttendanceSessions.Where(s => s.BusinessDate == today).ToListAsync(ct);
        var daysToday = await _db.AttendanceDays.Where(d => d.BusinessDate == today).ToListAsync(ct);
        // Session-based figures come from one in-memory list. For example, an employee with two
        // sessions today, one late and one still open, counts once in present, once in late and
        // once in onSite.
        var presentIds = sessionsToday.Select(s => s.EmployeeId).ToHashSet();

        var activeEmployees = await _db.Employees.CountAsync(e => e.Status == EmployeeStatus.Active, ct);

        // Counts open sessions, not distinct employees.
        var onSite = sessionsToday.Count(s => s.ClockOutAt is null);
        var present = presentIds.Count;
        var late = sessionsToday.Where(s => s.LateMinutes > 0).Select(s => s.EmployeeId).Distinct().Count();
        var absent = daysToday.Count(d => d.Status == DayStatus.Absent);
        var pendingCorrections = await _db.AttendanceCorrectionRequests.CountAsync(r => r.Status == CorrectionStatus.Pending, ct);
        var pendingLeaves = await _db.Leaves.CountAsync(l => l.Status == LeaveStatus.Pending, ct);
        // A session with both a geofence violation and an out-of-window flag counts once.
        var exceptions = sessionsToday.Count(s => s.HasGeofenceViolation || s.OutsideShiftWindow);

        var locations = await _db.Locations.CountAsync(ct);
        var shifts = await _db.Shifts.CountAsync(ct);
        var groups = await _db.AccessGroups.CountAsync(ct);
        var depts = await _db.Departments.CountAsync(ct);

        return new Dashboard(today, activeEmployees, onSite, present, late, absent,
            pendingCorrections, pendingLeaves, exceptions, locations, shifts, groups, depts);
    }

    public Task<List<AuditLog>> RecentAuditAsync(int take, CancellationToken ct) =>
        _db.AuditLogs.Where(a => a.CompanyId == CompanyId)
            .OrderByDescending(a => a.CreatedAt).Take(take).ToListAsync(ct);

    // ── Company users (team of the account) ───────────────────

    public Task<List<CompanyUser>> ListUsersAsync(CancellationToken ct) =>
        _db.CompanyUsers.OrderBy(u => u.CreatedAt).ToListAsync(ct);

    public async Task<(CompanyUser User, string TempPassword)> AddUserAsync(
        string fullName, string rawEmail, CompanyUserRole role, CancellationToken ct)
    {
        // The email is normalized before validation and the duplicate check, so two spellings that
        // normalize to the same address collide.
        var email = Normalize.Email(rawEmail);
        fullName = (fullName ?? "").Trim();
        if (fullName.Length < 2) throw DomainException.Validation("الاسم مطلوب.");
        if (!Normalize.EmailRegex().IsMatch(email)) throw DomainException.Validation("البريد الإلكتروني غير صالح.");

        // IgnoreQueryFilters bypasses the context's global filters, so the uniqueness check is not
        // limited by them; the explicit DeletedAt test keeps soft-deleted rows from blocking
        // reuse.
        var exists = await _db.CompanyUsers.IgnoreQueryFilters()
            .AnyAsync(u => u.Email == email && u.DeletedAt == null, ct);
        if (exists) throw DomainException.Conflict("email_taken", "البريد الإلكتروني مستخدم مسبقاً.");

        // Only the hash is stored. The plain temporary password is emailed and returned to the
        // caller, and MustChangePassword forces a change at first login.
        var tempPassword = _passwords.GenerateTemporary();
        var now = Now;
        var user = new CompanyUser
        {
            CompanyId = CompanyId,
            Email = email,
            FullName = fullName,
            Role = role,
            PasswordHash = _passwords.Hash(tempPassword),
            MustChangePassword = true,
            // The account owner vouches for this address; no confirmation round-trip needed.
            EmailVerifiedAt = now,
            CreatedAt = now,
        };
        _db.CompanyUsers.Add(user);
        // Logs only identity fields, never the password or its hash.
        _audit.Log("company_user.create", "CompanyUser", user.Id, null, new { user.Email, user.FullName, user.Role });
        await _db.SaveChangesAsync(ct);

        // Send the invitation with the temporary password only after the account
        // has been saved; if delivery fails the user row still exists.
        var company = await GetCurrentAsync(ct);
        // The company name is HTML-encoded in the body; the email address and temporary password
        // are inserted as they are.
        var loginUrl = $"{_urls.BaseUrl}/login";
        var html = $@"<div dir=""rtl"" style=""font-family:Segoe UI,Tahoma,sans-serif"">
  <p>تمت إضافتك كمستخدم في شركة <b>{System.Net.WebUtility.HtmlEncode(company.Name)}</b> على منصة String Workforce.</p>
  <p>البريد: {email}<br/>كلمة المرور المؤقتة: <b>{tempPassword}</b></p>
  <p>سجّل الدخول من <a href=""{loginUrl}"">{loginUrl}</a> وسيُطلب منك تغيير كلمة المرور.</p>
</div>";
        await _email.QueueAsync(new EmailMessage(email, "دعوة للانضمام إلى " + company.Name, html,
            $"تمت إضافتك في {company.Name}. البريد: {email} كلمة المرور المؤقتة: {tempPassword}. سجّل الدخول من {loginUrl}"), ct);

        // The caller receives the temporary password as well, for example to show it when email
        // delivery is delayed.
        return (user, tempPassword);
    }

    /// <summary>True when the given company user is the subscription's account owner.</summary>
    public async Task<bool> IsAccountHolderAsync(Guid userId, CancellationToken ct) =>
        await _db.Companies.AnyAsync(c => c.Id == CompanyId && c.PrimaryUserId == userId, ct);

    /// <summary>
    /// The account-holder check runs before the lookup, so a caller who is not the holder gets
    /// Forbidden even for an unknown user id; a holder asking for a missing user gets NotFound.
    /// </summary>
    private async Task<CompanyUser> ManagedUserAsync(Guid userId, Guid actingUserId, CancellationToken ct)
    {
        if (!await IsAccountHolderAsync(actingUserId, ct))
            throw DomainException.Forbidden("هذا الإجراء متاح لصاحب حساب الشركة فقط.");
        return await _db.CompanyUsers.FirstOrDefaultAsync(u => u.Id == userId, ct)
            ?? throw DomainException.NotFound("المستخدم");
    }

    public async Task UpdateUserAsync(Guid userId, string fullName, CompanyUserRole role,
        Guid actingUserId, CancellationToken ct)
    {
        var user = await ManagedUserAsync(userId, actingUserId, ct);
        fullName = (fullName ?? "").Trim();
        if (fullName.Length < 2) throw DomainException.Validation("الاسم مطلوب.");

        // Because ManagedUserAsync already proved the acting user is the account holder, editing
        // oneself may change the name but must keep the Admin role.
        if (userId == actingUserId && role != CompanyUserRole.Admin)
            throw DomainException.Validation("صاحب الحساب يبقى مسؤولاً. انقل الحساب إلى مستخدم آخر أولاً.");
        // Blocks demoting an active admin when no other active admin exists. For example, with
        // admins A (active) and B (inactive), demoting A throws; demoting B, or A once B is
        // active, succeeds.
        if (user.Role == CompanyUserRole.Admin && role != CompanyUserRole.Admin && user.IsActive
            && await _db.CompanyUsers.CountAsync(u => u.Role == CompanyUserRole.Admin && u.IsActive && u.Id != userId, ct) == 0)
            throw DomainException.Validation("يجب أن يبقى مسؤول واحد نشط على الأقل.");

        var old = new { user.FullName, user.Role };
        user.FullName = fullName;
        // The security stamp is rotated only when the role actually changes, so a name-only edit
        // keeps the user's sessions.
        if (user.Role != role)
        {
            user.Role = role;
            user.SecurityStamp = Guid.NewGuid().ToString("N"); // re-login with the new role
        }
        user.UpdatedAt = Now;
        _audit.Log("company_user.update", "CompanyUser", user.Id, old, new { user.FullName, user.Role });
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteUserAsync(Guid userId, Guid actingUserId, CancellationToken ct)
    {
        var user = await ManagedUserAsync(userId, actingUserId, ct);
        // The account holder cannot delete their own account; deletion is soft, and the row stays
        // with DeletedAt set.
        if (userId == actingUserId) throw DomainException.Validation("لا يمكنك حذف حسابك الحالي.");
        var oldEmail = user.Email;
        user.DeletedAt = Now;
        user.IsActive = false;
        user.SecurityStamp = Guid.NewGuid().ToString("N");
        // Release the unique email and anonymize soft-deleted identity data.
        var tombEmail = $"deleted-{user.Id:N}-{oldEmail}";
        user.Email = tombEmail.Length > 200 ? tombEmail[..200] : tombEmail;
        user.UpdatedAt = Now;
        // The old email is logged explicitly because the entity now holds the tombstone address.
        _audit.Log("company_user.delete", "CompanyUser", user.Id, new { Email = oldEmail, user.FullName, user.Role }, null);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<string> ResetUserPasswordAsync(Guid userId, Guid actingUserId, CancellationToken ct)
    {
        var user = await ManagedUserAsync(userId, actingUserId, ct);
        // The holder's own password is refused here and must be changed through the
        // password-change flow.
        if (userId == actingUserId) throw DomainException.Validation("غيّر كلمة مرورك من صفحة تغيير كلمة المرور.");
        var temp = _passwords.GenerateTemporary();
        user.PasswordHash = _passwords.Hash(temp);
        user.MustChangePassword = true;
        // Rotating the stamp together with the new hash and MustChangePassword signs the user out,
        // so the old password's sessions end.
        user.SecurityStamp = Guid.NewGuid().ToString("N");
        user.UpdatedAt = Now;
        _audit.Log("company_user.reset_password", "CompanyUser", user.Id, null, null);
        var loginUrl = $"{_urls.BaseUrl}/login";
        var html = $@"<div dir=""rtl"" style=""font-family:Segoe UI,Tahoma,sans-serif"">
  <p>أُعيد تعيين كلمة مرورك في String Workforce من قبل صاحب حساب الشركة.</p>
  <p>كلمة المرور المؤقتة: <b>{temp}</b></p>
  <p>سجّل الدخول من <a href=""{loginUrl}"">{loginUrl}</a> وسيُطلب منك تغيير كلمة المرور.</p>
</div>";
        // Unlike AddUserAsync, the message is enqueued before SaveChangesAsync and carries the
        // user's Language.
        _email.Enqueue(new EmailMessage(user.Email, "كلمة مرور مؤقتة جديدة", html,
            $"كلمة المرور المؤقتة: {temp}. سجّل الدخول من {loginUrl}", user.Language));
        await _db.SaveChangesAsync(ct);
        return temp;
    }

    public async Task SetEmailNotificationsAsync(bool enabled, CancellationToken ct)
    {
        var c = await GetCurrentAsync(ct);
        // Setting the current value again is a no-op and writes no audit entry.
        if (c.EmailNotifications == enabled) return;
        c.EmailNotifications = enabled;
        c.UpdatedAt = Now;
        _audit.Log("company.email_notifications", "Company", c.Id, null, new { Enabled = enabled });
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetUserActiveAsync(Guid userId, bool active, Guid actingUserId, CancellationToken ct)
    {
        // The self check runs before ManagedUserAsync, so a user targeting themselves gets this
        // validation error before any account-holder check.
        if (userId == actingUserId) throw DomainException.Validation("لا يمكنك تعطيل حسابك الحالي.");
        var user = await ManagedUserAsync(userId, actingUserId, ct);
        // The account holder's access can only change by handing the responsibility to someone else first.
        if (!active && await _db.Companies.AnyAsync(c => c.Id == user.CompanyId && c.PrimaryUserId == userId, ct))
            throw DomainException.Forbidden("هذا هو صاحب حساب الشركة؛ لا يمكن إيقافه. انقل الحساب إلى مستخدم آخر أولاً.");
        // Only deactivation of an admin needs the last-admin guard; activating someone never
        // reduces the admin count.
        if (!active && user.Role == CompanyUserRole.Admin)
        {
            var otherAdmins = await _db.CompanyUsers.CountAsync(u => u.Role == CompanyUserRole.Admin && u.IsActive && u.Id != userId, ct);
            if (otherAdmins == 0) throw DomainException.Validation("يجب أن يبقى مسؤول واحد نشط على الأقل.");
        }
        user.IsActive = active;
        // Only deactivation rotates the stamp; reactivating leaves existing stamps unchanged.
        if (!active) user.SecurityStamp = Guid.NewGuid().ToString("N"); // sign out immediately
        user.UpdatedAt = Now;
        _audit.Log(active ? "company_user.activate" : "company_user.deactivate", "CompanyUser", user.Id);
        await _db.SaveChangesAsync(ct);
    }
}
