using System.Linq.Expressions;
using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Application.Security;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;

namespace LanleVan.Application.Services;

/// <summary>
/// Centralised 2FA + recovery + email-change for the three account types
/// (platform users, company users, employees). Per-type behaviour is
/// captured at load time via small delegate lambdas so the rest of the
/// service never depends on the concrete row type.
///
/// Enabling 2FA happens ONLY here, after a verified code.
/// </summary>
public class AccountSecurityService(
    IAppDbContext db, ISecretProtector protector, IPasswordService passwords,
    IEmailSender email, ISmsSender sms, IAppUrls urls, AuditService audit, TimeProvider clock)
{
    public const string Issuer = "String Workforce";

    private DateTime Now => clock.GetUtcNow().UtcDateTime;

    public bool SmsConfigured => sms.IsConfigured;

    /// <summary>
    /// Per-user delegates keep this service oblivious to the row type.
    /// Optional members are null where the account type lacks the column.
    /// </summary>
    private sealed class Account
    {
        public required ActorType Type;
        public required Guid Id;
        public required string Name;
        public required string Login;
        public string? Email;
        public required string PasswordHash;
        public Guid? CompanyId;
        public required Func<string?> GetSecret;
        public required Action<string?> SetSecret;
        public required Func<bool> GetEnabled;
        public required Action<bool> SetEnabled;
        public required Func<string?> GetCodes;
        public required Action<string?> SetCodes;
        public Func<string?>? GetRecoveryEmail, GetRecoveryPhone;
        public Action<string?>? SetRecoveryEmail, SetRecoveryPhone;
        public Func<DateTime?>? GetPhoneVerified;
        public Action<DateTime?>? SetPhoneVerified;
        public required Action RotateStamp;
        public Action<string>? SetEmail;
        public bool IsPrimary;
    }

    private async Task<Account> LoadAsync(ActorType type, Guid id, CancellationToken ct) =>
        type switch
        {
            ActorType.PlatformUser => await LoadPlatformAsync(id, ct),
            ActorType.CompanyUser => await LoadCompanyAsync(id, ct),
            ActorType.Employee => await LoadEmployeeAsync(id, ct),
            _ => throw DomainException.Forbidden("غير مصرح لك بهذا الإجراء."),
        };

    private async Task<Account> LoadPlatformAsync(Guid id, CancellationToken ct)
    {
        var u = await db.PlatformUsers.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw DomainException.NotFound("المستخدم");
        return new()
        {
            Type = ActorType.PlatformUser, Id = id, Name = u.FullName, Login = u.Email, Email = u.Email,
            PasswordHash = u.PasswordHash, IsPrimary = u.IsPrimary,
            GetSecret = () => u.TwoFactorSecret, SetSecret = v => u.TwoFactorSecret = v,
            GetEnabled = () => u.TwoFactorEnabled, SetEnabled = v => u.TwoFactorEnabled = v,
            GetCodes = () => u.TwoFactorRecoveryCodes, SetCodes = v => u.TwoFactorRecoveryCodes = v,
            GetRecoveryEmail = () => u.RecoveryEmail, SetRecoveryEmail = v => u.RecoveryEmail = v,
            GetRecoveryPhone = () => u.RecoveryPhone, SetRecoveryPhone = v => u.RecoveryPhone = v,
            GetPhoneVerified = () => u.PhoneVerifiedAt, SetPhoneVerified = v => u.PhoneVerifiedAt = v,
            RotateStamp = () => u.SecurityStamp = Guid.NewGuid().ToString("N"),
            SetEmail = v => u.Email = v,
        };
    }

    private async Task<Account> LoadCompanyAsync(Guid id, CancellationToken ct)
    {
        // Query filters are bypassed, so the soft-delete check has to be written here by hand.
        // Company is included because IsPrimary reads it.
        var u = await db.CompanyUsers.IgnoreQueryFilters().Include(x => x.Company)
            .FirstOrDefaultAsync(x => x.Id == id && x.DeletedAt == null, ct)
            ?? throw DomainException.NotFound("المستخدم");
        return new()
        {
            Type = ActorType.CompanyUser, Id = id, Name = u.FullName, Login = u.Email, Email = u.Email,
            PasswordHash = u.PasswordHash, CompanyId = u.CompanyId,
            IsPrimary = u.Company.PrimaryUserId == u.Id,
            GetSecret = () => u.TwoFactorSecret, SetSecret = v => u.TwoFactorSecret = v,
            GetEnabled = () => u.TwoFactorEnabled, SetEnabled = v => u.TwoFactorEnabled = v,
            GetCodes = () => u.TwoFactorRecoveryCodes, SetCodes = v => u.TwoFactorRecoveryCodes = v,
            GetRecoveryEmail = () => u.RecoveryEmail, SetRecoveryEmail = v => u.RecoveryEmail = v,
            GetRecoveryPhone = () => u.RecoveryPhone, SetRecoveryPhone = v => u.RecoveryPhone = v,
            GetPhoneVerified = () => u.PhoneVerifiedAt, SetPhoneVerified = v => u.PhoneVerifiedAt = v,
            RotateStamp = () => u.SecurityStamp = Guid.NewGuid().ToString("N"),
            SetEmail = v => u.Email = v,
        };
    }

    /// <summary>
    /// An employee's login is the EmployeeNumber, not the email. Employees
    /// have no recovery contact and no email change here.
    /// </summary>
    private async Task<Account> LoadEmployeeAsync(Guid id, CancellationToken ct)
    {
        var e = await db.Employees.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == id && x.DeletedAt == null, ct)
            ?? throw DomainException.NotFound("الموظف");
        return new()
        {
            Type = ActorType.Employee, Id = id, Name = e.FullName, Login = "#" + e.EmployeeNumber,
            Email = e.Email, PasswordHash = e.PasswordHash, CompanyId = e.CompanyId,
            GetSecret = () => e.TwoFactorSecret, SetSecret = v => e.TwoFactorSecret = v,
            GetEnabled = () => e.TwoFactorEnabled, SetEnabled = v => e.TwoFactorEnabled = v,
            GetCodes = () => e.TwoFactorRecoveryCodes, SetCodes = v => e.TwoFactorRecoveryCodes = v,
            RotateStamp = () => e.SecurityStamp = Guid.NewGuid().ToString("N"),
        };
    }

    // ── shared profile view ─────────────────────────────────────────────────

    public async Task<SecurityProfile> GetAsync(ActorType type, Guid id, CancellationToken ct)
    {
        var a = await LoadAsync(type, id, ct);
        return new(
            type, id, a.Name, a.Login, a.Email, a.GetEnabled(),
            RecoveryCodesLeft: (a.GetCodes() ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Length,
            IsPrimary: a.IsPrimary,
            CanTransfer: type == ActorType.CompanyUser && a.IsPrimary,
            // A recovery EMAIL is offered only where the control exists.
            RecoveryEmail: a.GetRecoveryEmail?.Invoke(),
            RecoveryPhone: a.GetRecoveryPhone?.Invoke(),
            PhoneVerified: a.GetPhoneVerified?.Invoke() is not null,
            CanChangeEmail: type == ActorType.PlatformUser);
    }

    /// <summary>Has this person enabled 2FA?</summary>
    public async Task<bool> IsTwoFactorEnabledAsync(ActorType type, Guid id, CancellationToken ct) =>
        (await LoadAsync(type, id, ct)).GetEnabled();

    public async Task<TwoFactorSetup> BeginTwoFactorAsync(ActorType type, Guid id, CancellationToken ct)
    {
        var a = await LoadAsync(type, id, ct);
        // Once enabled, a new secret is refused here, so an active authenticator is only replaced
        // by disabling first.
        if (a.GetEnabled()) throw DomainException.Validation("المصادقة الثنائية مفعّلة بالفعل.");

        var secret = Totp.NewSecret();
        a.SetSecret(protector.Protect(secret));
        // Saving the protected secret with the enabled flag still false lets PendingSetupAsync
        // show the same secret again until a code confirms it. Calling this again before
        // confirming replaces the stored secret.
        await db.SaveChangesAsync(ct);          // secret stored, but NOT enabled until confirmed
        return new(secret, Totp.Uri(Issuer, a.Login, secret));
    }

    /// <summary>
    /// The setup currently waiting for confirmation, for re-display after
    /// scanning. Null if none in progress. Never re-generates, so leaving
    /// the page and coming back can't invalidate a phone that's already
    /// half-enrolled.
    /// </summary>
    public async Task<TwoFactorSetup?> PendingSetupAsync(ActorType type, Guid id, CancellationToken ct)
    {
        var a = await LoadAsync(type, id, ct);
        // Once enabled, the secret is never handed back out through this method.
        if (a.GetEnabled()) return null;
        var secret = protector.Unprotect(a.GetSecret());
        return secret is null ? null : new TwoFactorSetup(secret, Totp.Uri(Issuer, a.Login, secret));
    }

    /// <summary>
    /// Turns 2FA on — and returns the recovery codes, which are shown ONCE.
    /// Only their hashes are stored, so they can never be looked up again;
    /// the user is told to copy them.
    /// </summary>
    public async Task<List<string>> EnableTwoFactorAsync(ActorType type, Guid id, string code, CancellationToken ct)
    {
        var a = await LoadAsync(type, id, ct);
        // A null secret means setup was never started or 2FA was disabled; enabling requires a
        // secret from BeginTwoFactorAsync.
        var secret = protector.Unprotect(a.GetSecret()) ?? throw DomainException.Validation("ابدأ الإعداد أولاً.");
        if (!Totp.Verify(secret, code, Now))
            throw DomainException.Validation("الرمز غير صحيح. تأكد من ساعة الهاتف وأعد المحاولة.");

        var codes = Totp.NewRecoveryCodes();
        // Only hashes are persisted, joined with ';'; the plaintext list is returned once and
        // never stored.
        a.SetCodes(string.Join(';', codes.Select(Totp.HashRecoveryCode)));
        a.SetEnabled(true);
        audit.Log("2fa.enable", type.ToString(), id, companyId: a.CompanyId);
        await db.SaveChangesAsync(ct);
        return codes;
    }

    /// <summary>
    /// Removing 2FA requires the CURRENT password, same as changing it.
    /// Costing nothing to be cautious here, and 2FA-over-a-stolen-session
    /// should not be enough to also remove 2FA.
    /// </summary>
    public async Task DisableTwoFactorAsync(ActorType type, Guid id, string? password, CancellationToken ct)
    {
        var a = await LoadAsync(type, id, ct);
        // A null password is checked as an empty string, so a missing password fails verification
        // rather than throwing.
        if (!passwords.Verify(a.PasswordHash, password ?? ""))
            throw DomainException.Validation("كلمة المرور الحالية غير صحيحة.");
        a.SetEnabled(false);
        // Clearing the secret and codes together means a later BeginTwoFactorAsync starts from
        // nothing.
        a.SetSecret(null);
        a.SetCodes(null);
        audit.Log("2fa.disable", type.ToString(), id, companyId: a.CompanyId);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Second login step: a 6-digit TOTP, or a one-shot recovery code. A
    /// recovery code is consumed on use and audited with how many remain.
    /// </summary>
    public async Task<bool> VerifyLoginCodeAsync(ActorType type, Guid id, string code, CancellationToken ct)
    {
        var a = await LoadAsync(type, id, ct);
        // Accounts without 2FA pass the second step unconditionally, so callers must only treat
        // true as "verified" together with this enabled check.
        if (!a.GetEnabled()) return true;     // not enrolled — nothing to verify

        var secret = protector.Unprotect(a.GetSecret());
        if (secret is not null && Totp.Verify(secret, code, Now)) return true;

        // Null code is hashed as an empty string so the lookup never throws; it matches nothing
        // unless an empty hash was stored.
        var hash = Totp.HashRecoveryCode(code ?? "");
        // Recovery hashes are stored as one ';'-joined string, so an absent or empty column gives
        // an empty pool and any code fails here. Remove drops only the first match, so each code
        // can be spent once even if a hash were duplicated.
        var pool = (a.GetCodes() ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (!pool.Remove(hash)) return false;

        // The shortened list is written back before saving, which is what makes the code one-shot.
        // A TOTP success above returns without touching the pool or saving.
        a.SetCodes(string.Join(';', pool));
        audit.Log("2fa.recovery_code_used", type.ToString(), id,
            null, new { remaining = pool.Count }, companyId: a.CompanyId);
        await db.SaveChangesAsync(ct);
        return true;
    }

    // ── recovery contact ────────────────────────────────────────────────────

    public async Task SetRecoveryAsync(ActorType type, Guid id, string? email, string? phone, CancellationToken ct)
    {
        var a = await LoadAsync(type, id, ct);
        if (a.SetRecoveryEmail is null) throw DomainException.Validation("غير متاح لهذا النوع من الحسابات.");

        // Whitespace or null clears the recovery email. Comparison with the primary email runs
        // after normalization, so case or spacing differences do not slip past it.
        email = string.IsNullOrWhiteSpace(email) ? null : Normalize.Email(email);
        if (email is not null && !Normalize.EmailRegex().IsMatch(email))
            throw DomainException.Validation("بريد الاسترداد غير صالح.");
        if (email is not null && email == a.Email)
            throw DomainException.Validation("بريد الاسترداد يجب أن يختلف عن البريد الأساسي.");

        phone = NormalizePhone(phone);
        a.SetRecoveryEmail(email);
        // A new number is unverified until it proves itself by answering a text.
        if (phone != a.GetRecoveryPhone!())
        {
            a.SetRecoveryPhone!(phone);
            a.SetPhoneVerified!(null);
        }
        audit.Log("recovery.update", type.ToString(), id, null, new { email, phone }, companyId: a.CompanyId);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Texts a confirmation code to the recovery number.</summary>
    public async Task SendPhoneCodeAsync(ActorType type, Guid id, CancellationToken ct)
    {
        var a = await LoadAsync(type, id, ct);
        var phone = a.GetRecoveryPhone?.Invoke()
            ?? throw DomainException.Validation("أضف رقم الهاتف أولاً.");
        if (!sms.IsConfigured)
            throw DomainException.Validation("خدمة الرسائل النصية غير مفعّلة على المنصة بعد.");

        // GetInt32 excludes the upper bound, giving 0 to 999999; "D6" pads with zeros, so 42
        // becomes "000042".
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        db.AuthTokens.Add(new AuthToken
        {
            Purpose = AuthTokenPurpose.PhoneVerification, SubjectType = type, SubjectId = id,
            TokenHash = Tokens.Sha256(id + ":" + code),
            ExpiresAt = Now.AddMinutes(10), CreatedAt = Now, Data = phone,
        });
        // The token is saved before the text is sent, so a failed send still leaves a stored,
        // unused token that expires after ten minutes.
        await db.SaveChangesAsync(ct);

        if (!await sms.SendAsync(phone, $"String Workforce: {code}", ct))
            throw DomainException.Validation("تعذر إرسال الرسالة النصية. تحقق من الرقم.");
    }

    public async Task ConfirmPhoneAsync(ActorType type, Guid id, string code, CancellationToken ct)
    {
        var a = await LoadAsync(type, id, ct);
        // The hash binds the code to this account id, so a six-digit code texted to one account
        // does not match another account's token.
        var hash = Tokens.Sha256(id + ":" + (code ?? "").Trim());
        var token = await db.AuthTokens.FirstOrDefaultAsync(t =>
            t.TokenHash == hash && t.Purpose == AuthTokenPurpose.PhoneVerification && t.SubjectId == id, ct);
        // The token's Data must still equal the current recovery number; if the number was changed
        // after sending, the old code no longer confirms it.
        if (token is null || token.UsedAt is not null || token.ExpiresAt < Now
            || token.Data != a.GetRecoveryPhone?.Invoke())
            throw DomainException.Validation("رمز التحقق غير صحيح أو منتهي.");

        token.UsedAt = Now;
        a.SetPhoneVerified!(Now);
        await db.SaveChangesAsync(ct);
    }

    // ── email change ────────────────────────────────────────────────────────

    /// <summary>
    /// Password required, and the change only takes effect once the link emailed
    /// to the NEW address is followed. Email is the recovery channel for the
    /// password and for 2FA: a silent email change is an account-takeover
    /// primitive, and the old address keeps working until it's confirmed.
    /// </summary>
    public async Task RequestEmailChangeAsync(ActorType type, Guid id, string newEmail, string? password, CancellationToken ct)
    {
        var a = await LoadAsync(type, id, ct);
        if (a.SetEmail is null) throw DomainException.Validation("غير متاح لهذا النوع من الحسابات.");
        if (!passwords.Verify(a.PasswordHash, password ?? ""))
            throw DomainException.Validation("كلمة المرور الحالية غير صحيحة.");
        newEmail = Normalize.Email(newEmail);
        if (!Normalize.EmailRegex().IsMatch(newEmail)) throw DomainException.Validation("البريد الإلكتروني غير صالح.");
        if (newEmail == a.Email) throw DomainException.Validation("هذا هو البريد الحالي.");

        // Uniqueness is checked only within the table of the same account type; deleted company
        // users are ignored, so their addresses may be reused.
        bool taken = type == ActorType.PlatformUser
            ? await db.PlatformUsers.AnyAsync(u => u.Email == newEmail, ct)
            : await db.CompanyUsers.IgnoreQueryFilters().AnyAsync(u => u.Email == newEmail && u.DeletedAt == null, ct);
        if (taken) throw DomainException.Conflict("email_taken", "هذا البريد مستخدم في حساب آخر.");

        var raw = Tokens.Generate();
        db.AuthTokens.Add(new AuthToken
        {
            Purpose = AuthTokenPurpose.EmailChange, SubjectType = type, SubjectId = id,
            TokenHash = Tokens.Sha256(raw),
            ExpiresAt = Now.AddHours(24), CreatedAt = Now, Data = newEmail,
        });
        audit.Log("email.change_requested", type.ToString(), id, null, new { to = newEmail }, companyId: a.CompanyId);
        await db.SaveChangesAsync(ct);

        // The raw token appears only in the link; the database holds its SHA-256, so the link
        // cannot be rebuilt from stored data.
        var link = urls.BaseUrl + "/Account/ConfirmEmail?token=" + Uri.EscapeDataString(raw);
        var body = $"<div dir=\"rtl\" style=\"font-family:Segoe UI,Tahoma,sans-serif\"><p>لتأكيد استخدام هذا البريد لحسابك في {Issuer} اضغط الرابط (صالح 24 ساعة):</p>"
                 + $"<p><a href=\"{link}\">{link}</a></p><p>إذا لم تطلب ذلك تجاهل الرسالة.</p></div>";
        await email.QueueAsync(new EmailMessage(newEmail, "تأكيد تغيير البريد الإلكتروني", body,
            "لتأكيد تغيير البريد افتح الرابط:\n" + link), ct);
        // Also heads-up to the OLD inbox: a changed primary email is the
        // earliest signal something went wrong.
        if (a.Email is not null)
        {
            await email.QueueAsync(new EmailMessage(a.Email, "طلب تغيير البريد الإلكتروني",
                "<div dir=\"rtl\" style=\"font-family:Segoe UI,Tahoma,sans-serif\"><p>طُلب تغيير بريد حسابك إلى <strong>"
                + System.Net.WebUtility.HtmlEncode(newEmail) + "</strong>. إن لم تكن أنت، غيّر كلمة المرور فوراً.</p></div>",
                "طُلب تغيير بريد حسابك إلى " + newEmail + ". إن لم تكن أنت، غيّر كلمة المرور فوراً."), ct);
        }
    }

    /// <returns>the account type, so the endpoint knows which flag to refresh.</returns>
    public async Task<ActorType> ConfirmEmailChangeAsync(string? rawToken, CancellationToken ct)
    {
        var hash = Tokens.Sha256(rawToken ?? "");
        var t = await db.AuthTokens.FirstOrDefaultAsync(x => x.TokenHash == hash && x.Purpose == AuthTokenPurpose.EmailChange, ct);
        // A token with no Data cannot carry a target address, so it is rejected along with used
        // and expired tokens.
        if (t is null || t.UsedAt is not null || t.ExpiresAt < Now || string.IsNullOrEmpty(t.Data))
            throw new DomainException("invalid_token", "رابط التأكيد غير صالح أو منتهي.", 400);

        var a = await LoadAsync(t.SubjectType, t.SubjectId, ct);
        var newEmail = t.Data;
        // Re-checked at confirm time: another account may have claimed it during
        // the 24h window. The token stays unused in that case.
        bool taken = t.SubjectType == ActorType.PlatformUser
            ? await db.PlatformUsers.AnyAsync(u => u.Email == newEmail && u.Id != a.Id, ct)
            : await db.CompanyUsers.IgnoreQueryFilters().AnyAsync(u => u.Email == newEmail && u.DeletedAt == null && u.Id != a.Id, ct);
        if (taken) throw DomainException.Conflict("email_taken", "هذا البريد مستخدم في حساب آخر.");

        var old = a.Email;
        // The null-forgiving call holds because only tokens issued by RequestEmailChangeAsync
        // reach here, and that method refuses accounts whose SetEmail is null.
        a.SetEmail!(newEmail);
        // Rotating the stamp after the email changes lets sessions tied to the old stamp be told
        // apart from new ones.
        a.RotateStamp();
        t.UsedAt = Now;
        audit.Log("email.changed", t.SubjectType.ToString(), a.Id, new { email = old }, new { email = newEmail }, companyId: a.CompanyId);
        await db.SaveChangesAsync(ct);
        return t.SubjectType;
    }

    /// <summary>
    /// Hands a company's sole primary-admin role to another active user of
    /// the SAME company whose email is verified. Requires the owner's own
    /// password (re-authentication for a sensitive change). The new owner's
    /// security stamp is rotated so their open sessions pick up the new role.
    /// </summary>
    public async Task TransferCompanyAccountAsync(Guid currentUserId, Guid targetUserId, string? password, CancellationToken ct)
    {
        var current = await db.CompanyUsers.IgnoreQueryFilters().Include(u => u.Company)
            .FirstOrDefaultAsync(u => u.Id == currentUserId && u.DeletedAt == null, ct)
            ?? throw DomainException.NotFound("المستخدم");
        // Only the current primary user may hand the role over; a regular Admin of the same
        // company is forbidden.
        if (current.Company.PrimaryUserId != current.Id) throw DomainException.Forbidden("فقط صاحب الحساب يستطيع نقله.");
        if (!passwords.Verify(current.PasswordHash, password ?? "")) throw DomainException.Validation("كلمة المرور الحالية غير صحيحة.");

        // The target is looked up inside the owner's company, so an id from another company reads
        // as not found.
        var target = await db.CompanyUsers.IgnoreQueryFilters()
            .FirstOrDefaultAsync(u => u.Id == targetUserId && u.CompanyId == current.CompanyId && u.DeletedAt == null, ct)
            ?? throw DomainException.NotFound("المستخدم الهدف");
        // Checked after the lookup because the owner's own row also satisfies the company filter
        // above.
        if (target.Id == current.Id) throw DomainException.Validation("اختر مستخدماً آخر.");
        if (!target.IsActive || target.EmailVerifiedAt is null)
            throw DomainException.Validation("المستخدم الهدف يجب أن يكون نشطاً وبريده مفعّلاً.");

        // The new primary is made Admin and has their stamp rotated. The former owner's role and
        // stamp are not changed here.
        target.Role = CompanyUserRole.Admin;
        target.SecurityStamp = Guid.NewGuid().ToString("N");

        // Changing PrimaryUserId is what makes the transfer; IsPrimary in LoadCompanyAsync is
        // derived from it.
        current.Company.PrimaryUserId = target.Id;
        audit.Log("account.transfer", "Company", current.CompanyId,
            new { PrimaryEmail = current.Email }, new { PrimaryEmail = target.Email },
            current.CompanyId);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>E.164-ish sanitising. Null/empty clears; anything else must contain a plausible number.</summary>
    private static string? NormalizePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        // Keeps only digits and '+', so "+1 (555) 123-4567" becomes "+15551234567".
        var p = new string(phone.Where(c => char.IsDigit(c) || c == '+').ToArray());
        // An international "00" prefix becomes "+", so "00962..." turns into "+962...".
        if (p.StartsWith("00")) p = "+" + p[2..];
        // The length bounds count the '+' as well, so 8 to 16 characters, taken after stripping.
        if (p.Length is < 8 or > 16) throw DomainException.Validation("رقم الهاتف غير صالح. اكتبه بالصيغة الدولية مثل +9627xxxxxxxx.");
        return p;
    }
}
