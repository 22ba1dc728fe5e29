/*
 * Handles self-service sign-up of a company and its first admin, plus email verification.
 * RegisterAsync validates input, checks that the code and email are free, picks a plan, and stages
 * the company, its counter, the admin user, a trial event, three leave types and a hashed
 * verification token. It saves once and then queues the email. VerifyEmailAsync consumes a token
 * by its hash and, on the first verification, records an internal support message and notifies
 * platform owners. ResendVerificationAsync issues a fresh token. Both token paths go through
 * CreateVerificationTokenAsync, which hands the raw value back only for mailing.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace LanleVan.Application.Services;

public class RegistrationService
{
    private readonly IAppDbContext _db;
    private readonly IPasswordService _passwords;
    private readonly IEmailSender _email;
    private readonly IAppUrls _urls;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Supplies TrialDays, DefaultGracePeriodDays and VerificationTokenHours, read once at
    /// construction through options.Value.
    /// </summary>
    private readonly RegistrationOptions _options;
    /// <summary>
    /// Used only by VerifyEmailAsync, to email platform owners after a company's first
    /// verification.
    /// </summary>
    private readonly PlatformNotifier _owners;

    public RegistrationService(IAppDbContext db, IPasswordService passwords, IEmailSender email,
        IAppUrls urls, TimeProvider clock, IOptions<RegistrationOptions> options, PlatformNotifier owners)
    {
        _owners = owners;
        _db = db; _passwords = passwords; _email = email; _urls = urls; _clock = clock;
        _options = options.Value;
    }

    /// <summary>Returns null if valid, otherwise the Arabic reason.</summary>
    public static string? ValidateCompanyCode(string code)
    {
        // Expects an already normalized code, as RegisterAsync passes it. The format check runs
        // first, so a code is reported as reserved only when it also matches the pattern.
        if (!Normalize.CompanyCodeRegex().IsMatch(code))
            return "رمز الشركة يجب أن يكون 3–30 حرفاً: أحرف إنجليزية صغيرة، أرقام، أو شرطة (-) ولا يبدأ بشرطة.";
        if (Normalize.ReservedCompanyCodes.Contains(code))
            return "هذا الرمز محجوز، اختر رمزاً آخر.";
        return null;
    }

    public async Task<RegisterResult> RegisterAsync(RegisterRequest request, CancellationToken ct)
    {
        var email = Normalize.Email(request.Email);
        var code = Normalize.CompanyCode(request.CompanyCode);
        // Null names become empty strings and so fail the length checks below with a validation
        // error.
        var name = (request.CompanyName ?? "").Trim();
        var adminName = (request.AdminFullName ?? "").Trim();

        if (name.Length < 2) throw DomainException.Validation("اسم الشركة قصير جداً.");
        if (adminName.Length < 2) throw DomainException.Validation("اسم المسؤول مطلوب.");
        if (!Normalize.EmailRegex().IsMatch(email)) throw DomainException.Validation("البريد الإلكتروني غير صالح.");

        var codeReason = ValidateCompanyCode(code);
        if (codeReason != null) throw DomainException.Validation(codeReason);

        var pwReason = _passwords.Validate(request.Password);
        if (pwReason != null) throw DomainException.Validation(pwReason);

        if (!TimeZones.IsValid(request.TimeZone)) throw DomainException.Validation("المنطقة الزمنية غير صالحة.");

        // IgnoreQueryFilters lets the code check see every company row regardless of global
        // filters, so a code in any stored company is refused. The email check instead excludes
        // rows with DeletedAt, so an address freed by deleting its user can register again.
        if (await _db.Companies.IgnoreQueryFilters().AnyAsync(c => c.Code == code, ct))
            throw DomainException.Conflict("code_taken", "رمز الشركة مستخدم مسبقاً.");
        if (await _db.CompanyUsers.IgnoreQueryFilters().AnyAsync(u => u.Email == email && u.DeletedAt == null, ct))
            throw DomainException.Conflict("email_taken", "البريد الإلكتروني مسجّل مسبقاً.");

        // Active plans are loaded and sorted in memory: a default-trial plan wins, then the lowest
        // monthly price. For example, active plans A (trial, 20) and B (not trial, 0) yield A;
        // with no trial plan, B. No active plan ends registration with a 500-status error.
        var defaultPlan = (await _db.Plans.Where(p => p.IsActive).ToListAsync(ct))
            .OrderByDescending(p => p.IsDefaultTrial).ThenBy(p => p.PriceMonthlyUsd).FirstOrDefault()
            ?? throw new DomainException("no_plan", "لا توجد باقات معرّفة. تواصل مع الدعم.", 500);

        // One timestamp is shared by every row created here, so CreatedAt values and the trial
        // event period agree. With TrialDays 14, TrialEndsAt and PeriodEnd are both now plus 14
        // days.
        var now = _clock.GetUtcNow().UtcDateTime;
        var company = new Company
        {
            Name = name,
            Code = code,
            TimeZone = request.TimeZone,
            PlanId = defaultPlan.Id,
            TrialEndsAt = now.AddDays(_options.TrialDays),
            GracePeriodDays = _options.DefaultGracePeriodDays,
            CreatedAt = now
        };
        // The admin, counter, trial event and leave types take company.Id, and the company takes
        // admin.Id, before anything is saved, so these links depend on both Ids being set when the
        // objects are built.
        var admin = new CompanyUser
        {
            CompanyId = company.Id,
            Email = email,
            FullName = adminName,
            PasswordHash = _passwords.Hash(request.Password),
            Role = CompanyUserRole.Admin,
            CreatedAt = now
        };
        company.PrimaryUserId = admin.Id;

        _db.Companies.Add(company);
        _db.CompanyCounters.Add(new CompanyCounter { CompanyId = company.Id });
        _db.CompanyUsers.Add(admin);
        _db.SubscriptionEvents.Add(new SubscriptionEvent
        {
            CompanyId = company.Id, Type = SubscriptionEventType.TrialStarted, PlanId = defaultPlan.Id,
            PeriodStart = now, PeriodEnd = company.TrialEndsAt, CreatedAt = now
        });

        // Seed the three default leave types.
        foreach (var (leaveName, paid) in new[] { ("إجازة سنوية", true), ("إجازة مرضية", true), ("إجازة بدون راتب", false) })
            _db.LeaveTypes.Add(new LeaveType { CompanyId = company.Id, Name = leaveName, IsPaid = paid, CreatedAt = now });

        // The token is staged in the same change set, so one SaveChangesAsync commits everything
        // together. The email is queued only after that save returns, so a failing save sends no
        // link.
        var rawToken = await CreateVerificationTokenAsync(admin.Id, now, ct);
        await _db.SaveChangesAsync(ct);

        await SendVerificationEmailAsync(admin, rawToken, ct);
        return new RegisterResult(company.Id, admin.Id);
    }

    /// <summary>توثيق الإيميل + إشعار مالكي المنصة (رسالة داخل المنصة + بريد) عند التفعيل الأول.</summary>
    public async Task<CompanyUser> VerifyEmailAsync(string rawToken, CancellationToken ct)
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        // Only hashes are stored, so the incoming token is hashed the same way for lookup; null is
        // hashed as an empty string rather than throwing.
        var hash = Tokens.Sha256(rawToken ?? "");
        var token = await _db.AuthTokens.FirstOrDefaultAsync(
            t => t.TokenHash == hash && t.Purpose == AuthTokenPurpose.EmailVerification, ct)
            ?? throw new DomainException("invalid_token", "رابط التفعيل غير صالح.", 400);
        // The used check comes before the expiry check, so a consumed link reports token_used even
        // if also expired. Tokens retired by CreateVerificationTokenAsync fail here too.
        if (token.UsedAt != null) throw new DomainException("token_used", "تم استخدام رابط التفعيل مسبقاً. يمكنك تسجيل الدخول.", 400);
        if (token.ExpiresAt < now) throw new DomainException("token_expired", "انتهت صلاحية رابط التفعيل. اطلب رابطاً جديداً.", 400);

        // Query filters are bypassed so the user loads without an ambient tenant, while
        // soft-deleted users are still rejected.
        var user = await _db.CompanyUsers.IgnoreQueryFilters().Include(u => u.Company)
                       .FirstOrDefaultAsync(u => u.Id == token.SubjectId && u.DeletedAt == null, ct)
                   ?? throw DomainException.NotFound("المستخدم");
        token.UsedAt = now;

        // firstTime is read before the ??= assignment. A user verified earlier keeps the original
        // EmailVerifiedAt and triggers no owner notification, though the token is still consumed.
        var firstTime = user.EmailVerifiedAt == null;
        user.EmailVerifiedAt ??= now;
        user.UpdatedAt = now;

        if (firstTime)
        {
            var details = new[]
            {
                $"الشركة: {user.Company.Name}",
                $"رمز الشركة: {user.Company.Code}",
                $"المسؤول: {user.FullName} ({user.Email})",
                $"الفترة التجريبية حتى {user.Company.TrialEndsAt:yyyy-MM-dd}",
            };
            // Internal support message in the platform ...
            _db.SupportMessages.Add(new SupportMessage
            {
                CompanyId = user.CompanyId, CompanyName = user.Company.Name, CompanyCode = user.Company.Code,
                SenderUserId = user.Id, SenderName = user.FullName, SenderEmail = user.Email,
                Subject = "شركة جديدة فعّلت حسابها", Body = string.Join("\n", details), CreatedAt = now
            });
            // ... and email to the platform owners.
            await _owners.NotifyOwnersAsync("شركة جديدة: " + user.Company.Name, details, null, "/Platform/Companies", ct);
        }
        // The consumed token, the verification timestamp and any support message are written in
        // this single save, after the owner notification above has been awaited.
        await _db.SaveChangesAsync(ct);
        return user;
    }

    public async Task ResendVerificationAsync(string rawEmail, CancellationToken ct)
    {
        var email = Normalize.Email(rawEmail);
        // Only unverified, undeleted users match, so already verified addresses also take the
        // silent return below.
        var user = await _db.CompanyUsers.IgnoreQueryFilters()
            .FirstOrDefaultAsync(u => u.Email == email && u.DeletedAt == null && u.EmailVerifiedAt == null, ct);
        if (user == null) return; // silent (no user enumeration)

        var now = _clock.GetUtcNow().UtcDateTime;
        var raw = await CreateVerificationTokenAsync(user.Id, now, ct);
        await _db.SaveChangesAsync(ct);
        await SendVerificationEmailAsync(user, raw, ct);
    }

    /// <summary>
    /// Marks each earlier unused verification token of the user as used at now, so only the newest
    /// link works. These changes are only staged, and the caller's SaveChangesAsync persists them
    /// with the new token.
    /// </summary>
    private async Task<string> CreateVerificationTokenAsync(Guid userId, DateTime now, CancellationToken ct)
    {
        // Invalidate previous verification tokens.
        foreach (var old in await _db.AuthTokens
                     .Where(t => t.SubjectId == userId && t.Purpose == AuthTokenPurpose.EmailVerification && t.UsedAt == null)
                     .ToListAsync(ct))
            old.UsedAt = now;

        // The raw value is returned only for the email; the stored row keeps its SHA-256 hash.
        // With VerificationTokenHours 24, it expires 24 hours after now.
        var raw = Tokens.Generate();
        _db.AuthTokens.Add(new AuthToken
        {
            Purpose = AuthTokenPurpose.EmailVerification,
            SubjectType = ActorType.CompanyUser,
            SubjectId = userId,
            TokenHash = Tokens.Sha256(raw),
            ExpiresAt = now.AddHours(_options.VerificationTokenHours),
            CreatedAt = now
        });
        return raw;
    }

    private Task SendVerificationEmailAsync(CompanyUser user, string rawToken, CancellationToken ct)
    {
        // The token is escaped for the query string, and the same link is used in both the
        // plain-text and HTML bodies.
        var link = $"{_urls.BaseUrl}/verify-email?token={Uri.EscapeDataString(rawToken)}";
        var text = $"مرحباً {user.FullName}\nلتفعيل حسابك افتح الرابط:\n{link}\nالرابط صالح لمدة {_options.VerificationTokenHours} ساعة.";
        // The user's name is HTML-encoded in the HTML body, while the plain-text body uses it as
        // entered.
        var html = $"""
            <div dir="rtl" style="font-family:Segoe UI,Tahoma,sans-serif">
              <h2>مرحباً {System.Net.WebUtility.HtmlEncode(user.FullName)}</h2>
              <p>شكراً لتسجيلك في String Workforce. اضغط الرابط التالي لتفعيل حسابك:</p>
              <p><a href="{link}">{link}</a></p>
              <p>الرابط صالح لمدة {_options.VerificationTokenHours} ساعة.</p>
            </div>
            """;
        // Queues the message with both HTML and plain-text bodies rather than sending it inline.
        return _email.QueueAsync(new EmailMessage(user.Email, "تفعيل حسابك في String Workforce", html, text, null), ct);
    }
}
