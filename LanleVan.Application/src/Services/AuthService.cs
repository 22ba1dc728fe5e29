/*
 * Authenticates three kinds of actors: company users by e-mail, employees by company code plus
 * employee number, and platform users by e-mail. It also handles password reset, password change,
 * admin reset of employee passwords, privacy consent and purging of old login attempts. Each login
 * builds a subject string, checks a time-windowed lockout against stored LoginAttempt rows, loads
 * the account, records the attempt and returns a LoginResult carrying an AuthPrincipal built by
 * one of the ToPrincipal overloads. Password changes and resets replace the account's
 * SecurityStamp, which GetPrincipalAsync reads back when it rebuilds a principal from an actor
 * type and id. Employee logins can also pass through device binding, which stores Device rows and
 * notifies company users when a new device awaits approval.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace LanleVan.Application.Services;

/// <summary>
/// تسجيل الدخول لمستخدم الشركة والموظف ومستخدم المنصة، وإعادة تعيين كلمة المرور
/// وتغييرها، والموافقة على الخصوصية.
/// </summary>
public class AuthService(
    IAppDbContext db, IPasswordService passwords, IEmailSender email, IAppUrls urls,
    TimeProvider clock, AuditService audit, IOptions<AuthOptions> options, ISmsSender sms,
    NotificationService notifications)
{
    private readonly IAppDbContext _db = db;
    private readonly IPasswordService _passwords = passwords;
    private readonly IEmailSender _email = email;
    private readonly IAppUrls _urls = urls;
    private readonly TimeProvider _clock = clock;
    private readonly AuditService _audit = audit;
    /// <summary>
    /// Value is read once at construction, so the lockout, token lifetime and retention settings
    /// stay fixed for the lifetime of this instance.
    /// </summary>
    private readonly AuthOptions _options = options.Value;
    private readonly ISmsSender _sms = sms;
    private readonly NotificationService _notifications = notifications;

    /// <summary>
    /// Every timestamp in this class comes from the injected TimeProvider, in UTC. Substituting the
    /// provider therefore moves lockout windows, token expiry and stored times together.
    /// </summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    #region تسجيل الدخول (المستخدم والموظف)

    /// <summary>
    /// يعالج LoginCompanyUserAsync.
    /// </summary>
    public async Task<LoginResult> LoginCompanyUserAsync(string rawEmail, string password,
        string? ip, string? userAgent, CancellationToken ct)
    {
        var email = Normalize.Email(rawEmail);
        var subject = $"email:{email}";
        // Lockout is checked before the lookup and before the password is verified. A locked
        // subject therefore gets "locked" even when it supplies the correct password.
        if (await IsLockedOutAsync(subject, ip, ct))
            return LoginResult.Fail("locked", "تم إيقاف تسجيل الدخول مؤقتاً بسبب محاولات فاشلة متكررة. " +
                                              $"حاول بعد {_options.LockoutMinutes} دقيقة.");

        // Any global query filters on the context are bypassed here, so soft-deleted users are
        // excluded by the explicit DeletedAt condition instead.
        var user = await _db.CompanyUsers.IgnoreQueryFilters()
            .Include(u => u.Company)
            .FirstOrDefaultAsync(u => u.Email == email && u.DeletedAt == null, ct);

        // An unknown e-mail and a wrong password produce the same "invalid" code and message. When
        // no user matched, the failure is recorded with a null company id.
        if (user == null || !_passwords.Verify(user.PasswordHash, password))
        {
            await RecordAttemptAsync(user?.CompanyId, subject, ip, false, userAgent, ct);
            return LoginResult.Fail("invalid", "البريد الإلكتروني أو كلمة المرور غير صحيحة.");
        }
        // The inactive, closed and unverified checks run only after the password has matched. They
        // return without recording an attempt, so they neither add to the lockout count nor appear
        // as successes.
        if (!user.IsActive)
            return LoginResult.Fail("inactive", "الحساب موقوف. تواصل مع مسؤول الشركة.");
        if (user.Company.DeletedAt != null || user.Company.Status == CompanyStatus.Closed)
            return LoginResult.Fail("closed", "حساب الشركة مغلق.");
        if (user.EmailVerifiedAt == null)
            return LoginResult.Fail("unverified", "لم يتم تفعيل البريد الإلكتروني بعد. افتح رابط التفعيل المرسل إليك.");

        // The new LastLoginAt is only set in memory here. It is persisted by the SaveChangesAsync
        // inside RecordAttemptAsync on the next line.
        user.LastLoginAt = Now;
        await RecordAttemptAsync(user.CompanyId, subject, ip, true, userAgent, ct);
        // The user's TwoFactorEnabled flag is passed along with the principal, so the caller
        // learns whether a second step is still due.
        return LoginResult.Ok(ToPrincipal(user), user.TwoFactorEnabled);
    }

    /// <summary>يحوّل ToPrincipal.</summary>
    public static AuthPrincipal ToPrincipal(CompanyUser user) => new(
        ActorType.CompanyUser, user.Id, user.CompanyId, user.FullName, user.Role.ToString(),
        user.SecurityStamp, user.MustChangePassword, NeedsPrivacyConsent: false,
        user.Company?.SetupCompleted ?? false, user.Company?.Code);

    /// <summary>
    /// يعالج LoginEmployeeAsync.
    /// </summary>
    public async Task<LoginResult> LoginEmployeeAsync(string rawCompanyCode, int employeeNumber,
        string password, string? ip, string? userAgent, CancellationToken ct,
        string? deviceFingerprint = null, string? devicePlatform = null)
    {
        var code = Normalize.CompanyCode(rawCompanyCode);
        // Example: code "ABC" and number 17 give the subject "emp:ABC:17". Inputs that normalize
        // to the same code share one lockout counter.
        var subject = $"emp:{code}:{employeeNumber}";
        if (await IsLockedOutAsync(subject, ip, ct))
            return LoginResult.Fail("locked", $"تم إيقاف تسجيل الدخول مؤقتاً بسبب محاولات فاشلة متكررة. حاول بعد {_options.LockoutMinutes} دقيقة.");

        // The company is resolved first. If it does not exist, the employee query is skipped and
        // employee stays null, which falls into the same "invalid" path as a wrong password.
        var company = await _db.Companies.IgnoreQueryFilters().FirstOrDefaultAsync(c => c.Code == code && c.DeletedAt == null, ct);
        var employee = company == null ? null
            : await _db.Employees.IgnoreQueryFilters()
                .FirstOrDefaultAsync(e => e.CompanyId == company.Id && e.EmployeeNumber == employeeNumber && e.DeletedAt == null, ct);

        // The failure is recorded against the company id whenever the company was found, even if
        // the employee was not.
        if (company == null || employee == null || !_passwords.Verify(employee.PasswordHash, password))
        {
            await RecordAttemptAsync(company?.Id, subject, ip, false, userAgent, ct);
            return LoginResult.Fail("invalid", "رمز الشركة أو رقم الموظف أو كلمة المرور غير صحيحة.");
        }
        if (employee.Status != EmployeeStatus.Active)
            return LoginResult.Fail("inactive", "حسابك موقوف. راجع إدارة الشركة.");

        // Company access is evaluated at the current time. Only Suspended and Expired block the
        // login; any other state lets it continue.
        var access = company.GetAccessState(Now);
        if (access == AccessState.Suspended)
            return LoginResult.Fail("suspended", "حساب الشركة موقوف.");
        if (access == AccessState.Expired)
            return LoginResult.Fail("expired", "انتهى اشتراك الشركة. راجع إدارة الشركة.");

        // Device binding (optional, opt-in per company).
        if (company.DeviceBindingEnabled &&
            await CheckDeviceBindingAsync(company, employee, deviceFingerprint, devicePlatform, userAgent, ct) is { } blocked)
        {
            // A device rejection comes after correct credentials, so it is recorded as a
            // successful attempt and does not count toward lockout. The same save also persists
            // the Device row that CheckDeviceBindingAsync added or updated.
            await RecordAttemptAsync(company.Id, subject, ip, true, userAgent, ct);
            return blocked;
        }

        employee.LastLoginAt = Now;
        // This save also persists the LastLoginAt set above and any device changes made during
        // binding.
        await RecordAttemptAsync(company.Id, subject, ip, true, userAgent, ct);
        return LoginResult.Ok(ToPrincipal(employee, company), employee.TwoFactorEnabled);
    }

    /// <summary>
    /// التحقق من الجهاز. يُرجع نتيجة فشل عند المنع، أو null عند السماح، مع تسجيل
    /// الجهاز (وإشعار الإدارة بطلب الاعتماد عند الحاجة).
    /// </summary>
    private async Task<LoginResult?> CheckDeviceBindingAsync(Company company, Employee employee,
        string? fingerprint, string? platform, string? userAgent, CancellationToken ct)
    {
        // With binding enabled, a missing or all-whitespace fingerprint is refused before any
        // device lookup.
        var fp = (fingerprint ?? "").Trim();
        if (fp.Length == 0)
            return LoginResult.Fail("device_required",
                "تعذر التعرف على هذا الجهاز. فعّل تخزين المتصفح (ليس وضع التصفح الخاص) وحاول مجدداً.");
        // The fingerprint is cut to 128 characters before both lookup and storage. Two
        // fingerprints that share their first 128 characters therefore resolve to the same device.
        if (fp.Length > 128) fp = fp[..128];

        var now = Now;
        var device = await _db.Devices.IgnoreQueryFilters()
            .FirstOrDefaultAsync(d => d.CompanyId == company.Id && d.Fingerprint == fp, ct);

        // For an existing device the checks run in a fixed order: bound to another employee, then
        // blocked or rejected, then pending. The first one that matches decides the result.
        if (device != null)
        {
            // Device already bound to another employee → never shared.
            if (device.EmployeeId is { } boundEmp && boundEmp != employee.Id)
                return LoginResult.Fail("device_other", "هذا الجهاز مسجّل لموظف آخر. راجع الإدارة.");
            // A blocked or rejected device is refused even when it is bound to this same employee.
            if (device.IsBlocked || device.Approval == DeviceApproval.Rejected)
                return LoginResult.Fail("device_blocked", "هذا الجهاز غير مسموح له بالدخول. راجع الإدارة.");
            if (device.Approval == DeviceApproval.Pending)
                return LoginResult.Fail("device_pending",
                    "طلب اعتماد هذا الجهاز ما زال بانتظار موافقة الإدارة.");
            // Reaching this point means the device is not bound to anyone else and is not blocked,
            // rejected or pending. An unbound device is claimed by this employee here.
            device.EmployeeId = employee.Id;
            device.LastSeenAt = now;
            return null; // allowed
        }

        // New device for this employee → provisional row, awaiting admin approval.
        var already = await _db.Devices.IgnoreQueryFilters().AnyAsync(
            d => d.CompanyId == company.Id && d.EmployeeId == employee.Id
                 && d.Approval == DeviceApproval.Approved && !d.IsBlocked, ct);

        // A new device is stored as Pending when the employee already has an approved, unblocked
        // device, and as Approved otherwise. Platform is cut to 50 characters and the user agent
        // to 300.
        var newDevice = new Device
        {
            CompanyId = company.Id,
            Fingerprint = fp,
            EmployeeId = employee.Id,
            Platform = platform is { Length: > 50 } ? platform[..50] : platform,
            UserAgent = userAgent == null ? null : userAgent[..Math.Min(userAgent.Length, 300)],
            FirstSeenAt = now,
            LastSeenAt = now,
            CreatedAt = now,
            Approval = already ? DeviceApproval.Pending : DeviceApproval.Approved,
        };
        // The device is only added to the change tracker here. The caller's RecordAttemptAsync
        // saves it, so a pending row exists even though this login fails.
        _db.Devices.Add(newDevice);

        // The first device for an employee returns null, which lets the login proceed without any
        // notification.
        if (!already)
            return null; // first device for this employee → approved automatically

        // Notify admins of the pending request.
        var recipients = await _db.CompanyUsers.IgnoreQueryFilters()
            .Where(u => u.CompanyId == company.Id && u.IsActive && u.DeletedAt == null)
            .Select(u => u.Id).ToListAsync(ct);
        // One group id is shared by every notification for this request, tying them together as a
        // single activity.
        var activityGroup = Guid.NewGuid();
        foreach (var uid in recipients)
            _notifications.Notify(company.Id, RecipientType.CompanyUser, uid, "device_change",
                "طلب اعتماد جهاز جديد",
                $"{employee.FullName} (#{employee.EmployeeNumber}) يحاول الدخول من جهاز جديد وينتظر موافقتكم.",
                "/Admin/Devices", "Device", newDevice.Id, activityGroup);

        // Every active, non-deleted company user of the company is notified, whatever their role,
        // before the employee is told the device is pending.
        return LoginResult.Fail("device_pending",
            "هذا جهاز جديد. أُرسل طلب اعتماده إلى الإدارة، وستتمكن من الدخول بعد الموافقة.");
    }

    /// <summary>يحوّل ToPrincipal.</summary>
    public static AuthPrincipal ToPrincipal(Employee employee, Company company) => new(
        ActorType.Employee, employee.Id, employee.CompanyId, employee.FullName, employee.Role.ToString(),
        employee.SecurityStamp, employee.MustChangePassword,
        NeedsPrivacyConsent: employee.PrivacyConsentAt == null, company.SetupCompleted, company.Code);

    /// <summary>
    /// يعالج LoginPlatformAsync.
    /// </summary>
    public async Task<LoginResult> LoginPlatformAsync(string rawEmail, string password, string? ip, string? userAgent, CancellationToken ct)
    {
        var email = Normalize.Email(rawEmail);
        // The "platform:" prefix keeps these failures in a counter separate from company users who
        // have the same address.
        var subject = "platform:" + email;
        if (await IsLockedOutAsync(subject, ip, ct))
            return LoginResult.Fail("locked", "تم إيقاف تسجيل الدخول مؤقتاً. حاول لاحقاً.");

        var user = await _db.PlatformUsers
            .FirstOrDefaultAsync(u => u.Email == email, ct);
        // An inactive platform user gets the generic "invalid" result, unlike company users, who
        // get a separate "inactive" code. The failure is recorded in both cases.
        if (user == null || !user.IsActive || !_passwords.Verify(user.PasswordHash, password))
        {
            await RecordAttemptAsync(null, subject, ip, false, userAgent, ct);
            return LoginResult.Fail("invalid", "بيانات الدخول غير صحيحة.");
        }

        user.LastLoginAt = Now;
        // Platform attempts carry no company id, whether they fail or succeed.
        await RecordAttemptAsync(null, subject, ip, true, userAgent, ct);
        return LoginResult.Ok(ToPrincipal(user), user.TwoFactorEnabled);
    }

    /// <summary>يحوّل ToPrincipal.</summary>
    public static AuthPrincipal ToPrincipal(PlatformUser user) => new(
        ActorType.PlatformUser, user.Id, null, user.FullName, user.Role.ToString(),
        user.SecurityStamp, false, false, true, null);

    /// <summary>
    /// يعالج GetPrincipalAsync.
    /// </summary>
    public async Task<AuthPrincipal?> GetPrincipalAsync(ActorType type, Guid id, CancellationToken ct)
    {
        // The principal is rebuilt from the stored row each time, so it carries the current
        // SecurityStamp. A stamp replaced by a password change or reset shows up here. Null means
        // the account no longer qualifies or the actor type is unknown.
        switch (type)
        {
            case ActorType.CompanyUser:
                // Company is included because ToPrincipal reads SetupCompleted and Code from it.
                // If Company were not loaded, the null-conditional fallbacks false and null would
                // apply.
                var u = await _db.CompanyUsers.IgnoreQueryFilters().Include(x => x.Company)
                    .FirstOrDefaultAsync(x => x.Id == id && x.DeletedAt == null && x.IsActive, ct);
                return u == null ? null : ToPrincipal(u);
            case ActorType.Employee:
                var e = await _db.Employees.IgnoreQueryFilters()
                    .FirstOrDefaultAsync(x => x.Id == id && x.DeletedAt == null && x.Status == EmployeeStatus.Active, ct);
                if (e == null) return null;
                // This lookup places no DeletedAt or access-state condition on the company; the
                // company only has to exist.
                var comp = await _db.Companies.IgnoreQueryFilters().FirstOrDefaultAsync(c => c.Id == e.CompanyId, ct);
                return comp == null ? null : ToPrincipal(e, comp);
            case ActorType.PlatformUser:
                var pu = await _db.PlatformUsers.FirstOrDefaultAsync(x => x.Id == id && x.IsActive, ct);
                return pu == null ? null : ToPrincipal(pu);
            default:
                return null;
        }
    }

    #endregion

    #region القفل والمحاولات

    private async Task<bool> IsLockedOutAsync(string subject, string? ip, CancellationToken ct)
    {
        // Example: with LockoutMinutes 15 and Now at 10:00, since is 09:45, and failures created
        // at or after 09:45 count.
        var since = Now.AddMinutes(-_options.LockoutMinutes);
        var bySubject = await _db.LoginAttempts.CountAsync(a => a.Subject == subject && !a.Success && a.CreatedAt >= since, ct);
        // Only failures inside the window are counted, and a later success does not clear them.
        // Example: with MaxFailedAttempts 5, once five failures fall inside the window, further
        // attempts for that subject are refused as locked.
        if (bySubject >= _options.MaxFailedAttempts) return true;
        // This second check counts failures from the same address across all subjects, against its
        // own limit. When ip is null, EF Core's null semantics make this count every failure
        // stored with a null address.
        var byIp = await _db.LoginAttempts.CountAsync(a => a.IpAddress == ip && !a.Success && a.CreatedAt >= since, ct);
        return byIp >= _options.MaxFailedAttemptsPerIp;
    }

    private async Task RecordAttemptAsync(Guid? companyId, string subject, string? ip, bool success, string? userAgent, CancellationToken ct)
    {
        // The user agent is cut to 300 characters, the same limit used for Device rows.
        _db.LoginAttempts.Add(new LoginAttempt
        {
            CompanyId = companyId,
            Subject = subject,
            IpAddress = ip,
            Success = success,
            UserAgent = userAgent == null ? null : userAgent[..Math.Min(userAgent.Length, 300)],
            CreatedAt = Now,
        });
        // The save happens immediately, which also flushes any other changes tracked on the
        // context, such as LastLoginAt or Device rows set by the caller.
        await _db.SaveChangesAsync(ct);
    }

    #endregion

    #region إعادة تعيين كلمة المرور

    /// <summary>أمر ForgotPassword — يعالج ForgotPasswordAsync.</summary>
    public async Task ForgotPasswordAsync(string rawEmail, CancellationToken ct)
    {
        var email = Normalize.Email(rawEmail);
        // The sort key is false for a primary-address match, and false sorts before true. A
        // primary match therefore wins over a recovery-only match.
        var companyUser = await _db.CompanyUsers.IgnoreQueryFilters()
            .OrderBy(u => u.Email != email)
            .FirstOrDefaultAsync(u => (u.Email == email || u.RecoveryEmail == email)
                                      && u.DeletedAt == null && u.IsActive, ct);
        // Company users are searched first. A platform user is looked up only when no company user
        // matches, by either the primary or the recovery e-mail. In each, the account whose login
        // is the address comes before one that only lists it for recovery.
        var platformUser = companyUser == null
            ? await _db.PlatformUsers.OrderBy(u => u.Email != email).FirstOrDefaultAsync(u => (u.Email == email || u.RecoveryEmail == email)
                                                               && u.IsActive, ct)
            : null;
        // When nothing matches, the method returns quietly without a token or a message, so the
        // caller sees no difference between known and unknown addresses.
        if (companyUser == null && platformUser == null) return;

        var now = Now;
        // Only the SHA-256 hash of the raw token is stored. The raw value travels only in the
        // link, and ResetPasswordAsync hashes the presented token the same way to find the row.
        var raw = Tokens.Generate();
        _db.AuthTokens.Add(new AuthToken
        {
            Purpose = AuthTokenPurpose.PasswordReset,
            SubjectType = companyUser != null ? ActorType.CompanyUser : ActorType.PlatformUser,
            SubjectId = companyUser?.Id ?? platformUser!.Id,
            TokenHash = Tokens.Sha256(raw),
            ExpiresAt = now.AddMinutes(_options.PasswordResetTokenMinutes),
            CreatedAt = now,
        });
        // The token is saved before any message is queued, so no link goes out for a token that
        // was not stored.
        await _db.SaveChangesAsync(ct);

        // الرابط يُرسل دائماً إلى البريد الإلكتروني
        var emailAddr = companyUser?.Email ?? platformUser!.Email;
        var recoveryEmail = companyUser?.RecoveryEmail ?? platformUser?.RecoveryEmail;
        // The phone is used only when the matched account's phone is verified. For example, a null
        // PhoneVerifiedAt leaves phone null, so no SMS is sent.
        var phone = (companyUser?.PhoneVerifiedAt ?? platformUser?.PhoneVerifiedAt) == null
            ? null
            : companyUser?.RecoveryPhone ?? platformUser?.RecoveryPhone;

        // The raw token is escaped so that it survives as a single query-string value.
        var link = $"{_urls.BaseUrl}/reset-password?token={Uri.EscapeDataString(raw)}";
        var body = $"""
            <div dir="rtl" style="font-family:Segoe UI,Tahoma,sans-serif">
              <p>لإعادة تعيين كلمة المرور اضغط الرابط التالي (صالح لمدة {_options.PasswordResetTokenMinutes} دقيقة):</p>
              <p><a href="{link}">{link}</a></p>
              <p>إذا لم تطلب ذلك، تجاهل هذه الرسالة.</p>
            </div>
            """;

        // الإرسال عبر البريد الإلكتروني (رابط فعّال)
        await _email.QueueAsync(new EmailMessage(emailAddr, "إعادة تعيين كلمة المرور", body,
            $"لإعادة تعيين كلمة المرور افتح الرابط:\n{link}"), ct);

        // الإرسال إلى البريد الاحتياطي إن وُجد
        if (!string.IsNullOrEmpty(recoveryEmail))
        {
            // The same link also goes to the recovery address, so either inbox can complete the
            // reset.
            await _email.QueueAsync(new EmailMessage(recoveryEmail, "إعادة تعيين كلمة المرور", body,
                $"لإعادة تعيين كلمة المرور افتح الرابط:\n{link}"), ct);
        }

        // الإرسال عبر SMS إذا كان الحساب مرتبط برقم هاتف مؤكد
        if (!string.IsNullOrEmpty(phone) && _sms.IsConfigured)
        {
            // An SMS is sent only when the sender reports it is configured, and it carries the
            // full link.
            await _sms.SendAsync(phone, "String Workforce: " + link, ct);
        }
    }

    /// <summary>أمر ResetPassword — يعالج ResetPasswordAsync.</summary>
    public async Task ResetPasswordAsync(string rawToken, string newPassword, CancellationToken ct)
    {
        // The new password is validated before the token is looked up, so a rejected password
        // leaves the token unused.
        var error = _passwords.Validate(newPassword);
        if (error != null) throw DomainException.Validation(error);

        var now = Now;
        // A null token is hashed as an empty string instead of throwing.
        var hash = Tokens.Sha256(rawToken ?? "");
        var token = await _db.AuthTokens.FirstOrDefaultAsync(
            t => t.TokenHash == hash && t.Purpose == AuthTokenPurpose.PasswordReset, ct);
        // Each token is single-use and time-limited. Example: with ExpiresAt at 10:30, a request
        // at 10:31 is refused, while one at exactly 10:30 passes because the comparison is strict.
        if (token == null || token.UsedAt != null || token.ExpiresAt < now)
            throw new DomainException("invalid_token", "رابط إعادة التعيين غير صالح أو منتهي.", 400);

        // Any subject type other than PlatformUser goes to the company-user branch.
        // ForgotPasswordAsync issues tokens for only these two types.
        if (token.SubjectType == ActorType.PlatformUser)
        {
            var pu = await _db.PlatformUsers.FirstOrDefaultAsync(u => u.Id == token.SubjectId, ct)
                     ?? throw DomainException.NotFound("المستخدم");
            // The token is marked used in the same SaveChangesAsync as the new hash, so both
            // changes are persisted together.
            token.UsedAt = now;
            pu.PasswordHash = _passwords.Hash(newPassword);
            pu.SecurityStamp = Guid.NewGuid().ToString("N");
            _audit.Log("password.reset", "PlatformUser", pu.Id);
        }
        else
        {
            var user = await _db.CompanyUsers.IgnoreQueryFilters()
                           .FirstOrDefaultAsync(u => u.Id == token.SubjectId && u.DeletedAt == null, ct)
                       ?? throw DomainException.NotFound("المستخدم");
            token.UsedAt = now;
            user.PasswordHash = _passwords.Hash(newPassword);
            user.SecurityStamp = Guid.NewGuid().ToString("N"); // invalidates every other session
            // Clearing MustChangePassword means a reset by link also satisfies a pending forced
            // change.
            user.MustChangePassword = false;
            user.EmailVerifiedAt ??= now; // the recovery e-mail doubles as verification
            user.UpdatedAt = now;
            _audit.Log("password.reset", "CompanyUser", user.Id, companyId: user.CompanyId);
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>أمر ChangePassword — يعالج ChangePasswordAsync.</summary>
    public async Task<string> ChangePasswordAsync(ActorType type, Guid id, string currentPassword,
        string newPassword, CancellationToken ct)
    {
        var error = _passwords.Validate(newPassword);
        if (error != null) throw DomainException.Validation(error);
        // The check compares the raw strings, so only an exact repeat of the current password is
        // refused.
        if (currentPassword == newPassword)
            throw DomainException.Validation("كلمة المرور الجديدة يجب أن تختلف عن الحالية.");

        var now = Now;
        // One new stamp serves every branch and is returned after saving. It is then the only
        // value matching the account's stored SecurityStamp.
        var stamp = Guid.NewGuid().ToString("N");
        switch (type)
        {
            case ActorType.CompanyUser:
                // Unlike the login queries, these lookups keep the context's query filters and add
                // no DeletedAt or active-status condition.
                var user = await _db.CompanyUsers.FirstOrDefaultAsync(u => u.Id == id, ct)
                           ?? throw DomainException.NotFound("المستخدم");
                // A wrong current password throws before any field is changed, so nothing is
                // saved.
                if (!_passwords.Verify(user.PasswordHash, currentPassword))
                    throw DomainException.Validation("كلمة المرور الحالية غير صحيحة.");
                user.PasswordHash = _passwords.Hash(newPassword);
                user.SecurityStamp = stamp;
                user.MustChangePassword = false;
                user.UpdatedAt = now;
                _audit.Log("password.change", "CompanyUser", user.Id);
                break;
            case ActorType.Employee:
                var employee = await _db.Employees.FirstOrDefaultAsync(e => e.Id == id, ct)
                               ?? throw DomainException.NotFound("الموظف");
                if (!_passwords.Verify(employee.PasswordHash, currentPassword))
                    throw DomainException.Validation("كلمة المرور الحالية غير صحيحة.");
                employee.PasswordHash = _passwords.Hash(newPassword);
                employee.SecurityStamp = stamp;
                employee.MustChangePassword = false;
                employee.UpdatedAt = now;
                _audit.Log("password.change", "Employee", employee.Id);
                break;
            case ActorType.PlatformUser:
                var pu = await _db.PlatformUsers.FirstOrDefaultAsync(u => u.Id == id, ct)
                         ?? throw DomainException.NotFound("المستخدم");
                if (!_passwords.Verify(pu.PasswordHash, currentPassword))
                    throw DomainException.Validation("كلمة المرور الحالية غير صحيحة.");
                pu.PasswordHash = _passwords.Hash(newPassword);
                pu.SecurityStamp = stamp;
                pu.UpdatedAt = now;
                _audit.Log("password.change", "PlatformUser", pu.Id);
                break;
            default:
                // Actor types outside the three handled here throw Forbidden instead of returning.
                throw DomainException.Forbidden();
        }
        await _db.SaveChangesAsync(ct);
        return stamp;
    }

    /// <summary>
    /// يعيد تعيين كلمة مرور موظف (من قبل الإدارة) ويُرجع كلمة مؤقتة.
    /// </summary>
    public async Task<string> AdminResetEmployeePasswordAsync(Guid employeeId, CancellationToken ct)
    {
        var employee = await _db.Employees.FirstOrDefaultAsync(e => e.Id == employeeId, ct)
                       ?? throw DomainException.NotFound("الموظف");
        // The temporary password is returned in plain text, while only its hash is stored.
        var temp = _passwords.GenerateTemporary();
        employee.PasswordHash = _passwords.Hash(temp);
        // The new stamp separates the employee's earlier sessions from the current stored value.
        employee.SecurityStamp = Guid.NewGuid().ToString("N");
        // MustChangePassword travels into the employee's principal through ToPrincipal on the next
        // login.
        employee.MustChangePassword = true;
        employee.UpdatedAt = Now;
        _audit.Log("password.admin_reset", "Employee", employee.Id);
        await _db.SaveChangesAsync(ct);
        return temp;
    }

    /// <summary>
    /// يعالج RecordPrivacyConsentAsync.
    /// </summary>
    public async Task RecordPrivacyConsentAsync(Guid employeeId, CancellationToken ct)
    {
        var employee = await _db.Employees.FirstOrDefaultAsync(e => e.Id == employeeId, ct)
                       ?? throw DomainException.NotFound("الموظف");
        // Consent is recorded once. Repeat calls keep the first time and write no audit entry.
        if (employee.PrivacyConsentAt == null)
        {
            employee.PrivacyConsentAt = Now;
            _audit.Log("privacy.consent", "Employee", employee.Id);
            await _db.SaveChangesAsync(ct);
        }
    }

    #endregion

    #region التنظيف

    /// <summary>يحذف محاولات تسجيل الدخول القديمة.</summary>
    public async Task<int> PurgeOldLoginAttemptsAsync(CancellationToken ct)
    {
        // Example: with LoginAttemptRetentionDays 30, rows created more than 30 days before now
        // are removed.
        var cutoff = Now.AddDays(-_options.LoginAttemptRetentionDays);
        // ExecuteDeleteAsync runs a single set-based DELETE in the database, bypasses the change
        // tracker and returns the number of rows removed.
        return await _db.LoginAttempts.Where(a => a.CreatedAt < cutoff).ExecuteDeleteAsync(ct);
    }

    #endregion
}
