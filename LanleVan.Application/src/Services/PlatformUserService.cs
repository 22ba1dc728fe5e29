/*
 * Manages the platform panel's login accounts: listing, creating, updating, resetting passwords,
 * deleting, and moving the primary-owner flag. Each mutating method except the primary transfer
 * first loads the acting user through RequireOwnerAsync, which requires an active Owner. It then
 * loads the target, applies rules that protect the primary account and the caller's own account,
 * writes an audit entry and saves. Temporary passwords are generated and hashed by the password
 * service and handed back in plain form only to the caller. The static EnsurePrimaryAsync restores
 * a primary account when none exists.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Application.Services;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>
/// إدارة حسابات دخول لوحة المنصة (فقط المالك الرئيسي / المالك العام).
/// </summary>
public class PlatformUserService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    private readonly IPasswordService _passwords;
    private readonly AuditService _audit;
    private readonly TimeProvider _clock;

    public PlatformUserService(IAppDbContext db, ICurrentTenant tenant, IPasswordService passwords, AuditService audit, TimeProvider clock)
    {
        _db = db;
        _tenant = tenant;
        _passwords = passwords;
        _audit = audit;
        _clock = clock;
        // The constructor sets bypass once, so every query this instance makes runs with the
        // tenant bypass switched on.
        _tenant.SetBypass(true);
    }

    /// <summary>
    /// Timestamps come from the injected TimeProvider in UTC, which lets callers substitute the
    /// clock.
    /// </summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Descending on the boolean puts the primary account first. The rest follow the Role enum's
    /// order and then creation time.
    /// </summary>
    public Task<List<PlatformUser>> ListAsync(CancellationToken ct) =>
        _db.PlatformUsers.OrderByDescending(u => u.IsPrimary).ThenBy(u => u.Role).ThenBy(u => u.CreatedAt).ToListAsync(ct);

    /// <summary>
    /// A missing acting user raises Forbidden, and so does a non-owner or inactive one. The loaded
    /// entity is returned so callers can compare its id with the target's.
    /// </summary>
    private async Task<PlatformUser> RequireOwnerAsync(Guid actingUserId, CancellationToken ct)
    {
        var me = await _db.PlatformUsers.FirstOrDefaultAsync(u => u.Id == actingUserId, ct)
            ?? throw DomainException.Forbidden("غير مصرح لك بهذا الإجراء.");
        if (me.Role != PlatformRole.Owner || !me.IsActive)
            throw DomainException.Forbidden("إدارة فريق المنصة متاحة للمالكين فقط.");
        return me;
    }

    /// <summary>ينشئ حساباً بكلمة مرور مؤقتة تُعاد مرة واحدة فقط.</summary>
    public async Task<(PlatformUser User, string TemporaryPassword)> CreateAsync(
        Guid actingUserId, string email, string fullName, PlatformRole role, CancellationToken ct)
    {
        await RequireOwnerAsync(actingUserId, ct);

        email = Normalize.Email(email);
        if (!Normalize.EmailRegex().IsMatch(email))
            throw DomainException.Validation("البريد الإلكتروني غير صالح.");
        // A null name becomes empty and fails with length 0, so the later fullName.Trim() never
        // sees null. For example, "  Al " trims to "Al" and passes at length 2.
        if ((fullName ?? "").Trim().Length is < 2 or > 150)
            throw DomainException.Validation("الاسم يجب أن يكون بين 2 و 150 حرفاً.");
        // Uniqueness is checked against the normalized email, so this must run after
        // normalization.
        if (await _db.PlatformUsers.AnyAsync(u => u.Email == email, ct))
            throw DomainException.Conflict("email_taken", "هذا البريد مستخدم بالفعل.");

        // The plain temporary password lives only in the return value. Only its hash is stored on
        // the entity.
        var temp = _passwords.GenerateTemporary();
        var user = new PlatformUser
        {
            Email = email,
            FullName = fullName.Trim(),
            Role = role,
            PasswordHash = _passwords.Hash(temp),
            CreatedAt = Now,
        };
        _db.PlatformUsers.Add(user);
        _audit.Log("platform_user.create", "PlatformUser", user.Id, null, new { email, role });
        await _db.SaveChangesAsync(ct);
        return (user, temp);
    }

    public async Task UpdateAsync(Guid actingUserId, Guid id, string fullName, PlatformRole role, bool isActive, CancellationToken ct)
    {
        var me = await RequireOwnerAsync(actingUserId, ct);
        var user = await _db.PlatformUsers.FirstOrDefaultAsync(u => u.Id == id, ct)
            ?? throw DomainException.NotFound("المستخدم");

        // الحساب الرئيسي لا يعدّله إلا صاحبه، ولا يُغيَّر دوره ولا يُوقَف.
        if (user.IsPrimary && (user.Id != me.Id || role != PlatformRole.Owner || !isActive))
            throw DomainException.Forbidden("الحساب الرئيسي للمالك غير قابل للتعديل.");
        // This runs after the primary check. Anyone other than the primary who targets the primary
        // gets Forbidden, while a non-primary owner deactivating or demoting their own account
        // gets Validation.
        if (user.Id == me.Id && (!isActive || role != PlatformRole.Owner))
            throw DomainException.Validation("لا يمكنك إيقاف حسابك أو تغيير دورك بنفسك.");
        if ((fullName ?? "").Trim().Length is < 2 or > 150)
            throw DomainException.Validation("الاسم يجب أن يكون بين 2 و 150 حرفاً.");

        // The old values are captured before mutation so the audit entry records a before/after
        // pair.
        var oldName = user.FullName;
        var oldRole = user.Role;
        var oldActive = user.IsActive;
        user.FullName = fullName.Trim();
        user.Role = role;
        // The stamp is rotated only on an active-to-inactive transition. Saving an already
        // inactive user again leaves the stamp unchanged.
        if (user.IsActive && !isActive) user.SecurityStamp = Guid.NewGuid().ToString("N"); // يُسجَّل خروجه
        user.IsActive = isActive;

        _audit.Log("platform_user.update", "PlatformUser", user.Id, new { fullName = oldName, role = oldRole, active = oldActive }, new { fullName = user.FullName, role, isActive });
        await _db.SaveChangesAsync(ct);
    }

    public async Task<string> ResetPasswordAsync(Guid actingUserId, Guid id, CancellationToken ct)
    {
        var me = await RequireOwnerAsync(actingUserId, ct);
        var user = await _db.PlatformUsers.FirstOrDefaultAsync(u => u.Id == id, ct)
            ?? throw DomainException.NotFound("المستخدم");
        // المالك الرئيسي لا يُعاد ضبط كلمة مروره من الخارج — يغيّرها بنفسه فقط.
        if (user.IsPrimary && user.Id != me.Id)
            throw DomainException.Forbidden("الحساب الرئيسي للمالك غير قابل للتعديل.");

        // The primary owner may reset their own password here. Every reset rotates the stamp and
        // clears all two-factor data, so two-factor stays off until it is set up again.
        var temp = _passwords.GenerateTemporary();
        user.PasswordHash = _passwords.Hash(temp);
        user.SecurityStamp = Guid.NewGuid().ToString("N"); // إبطال الجلسات القائمة
        user.TwoFactorEnabled = false; // يضع كلمة مرور مؤقتة: نُسقط 2FA احتياطياً
        user.TwoFactorSecret = null;
        user.TwoFactorRecoveryCodes = null;
        _audit.Log("platform_user.reset_password", "PlatformUser", user.Id);
        await _db.SaveChangesAsync(ct);
        return temp;
    }

    public async Task DeleteAsync(Guid actingUserId, Guid id, CancellationToken ct)
    {
        var me = await RequireOwnerAsync(actingUserId, ct);
        var user = await _db.PlatformUsers.FirstOrDefaultAsync(u => u.Id == id, ct)
            ?? throw DomainException.NotFound("المستخدم");
        // The primary check comes before the self check, so a primary owner deleting their own
        // account gets Forbidden rather than Validation.
        if (user.IsPrimary) throw DomainException.Forbidden("الحساب الرئيسي للمالك غير قابل للحذف.");
        if (user.Id == me.Id) throw DomainException.Validation("لا يمكنك حذف حسابك.");

        _db.PlatformUsers.Remove(user);
        _audit.Log("platform_user.delete", "PlatformUser", user.Id, new { user.Email, user.Role });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>ينقل تمييز المالك الرئيسي من المستخدم الحالي إلى متحكم آخر (بعد تأكيد كلمة المرور). يبقى الحساب السابق «مالكاً».</summary>
    public async Task TransferPrimaryAsync(Guid actingUserId, Guid targetId, string password, CancellationToken ct)
    {
        // RequireOwnerAsync is not used here. Only IsPrimary is checked, plus the current
        // password, where a null password is verified as an empty string.
        var me = await _db.PlatformUsers.FirstOrDefaultAsync(u => u.Id == actingUserId, ct)
            ?? throw DomainException.Forbidden("غير مصرح لك بهذا الإجراء.");
        if (!me.IsPrimary)
            throw DomainException.Forbidden("فقط المالك الرئيسي يستطيع نقل الحساب الرئيسي.");
        if (!_passwords.Verify(me.PasswordHash, password ?? ""))
            throw DomainException.Validation("كلمة المرور الحالية غير صحيحة.");

        var target = await _db.PlatformUsers.FirstOrDefaultAsync(u => u.Id == targetId, ct)
            ?? throw DomainException.NotFound("المستخدم");
        if (target.Id == me.Id) throw DomainException.Validation("اختر مستخدماً آخر.");
        if (!target.IsActive) throw DomainException.Validation("المستخدم الهدف موقوف.");

        // The target becomes Owner whatever its earlier role. The previous primary keeps its role
        // and active state. Both changes are written by the single SaveChangesAsync below.
        target.Role = PlatformRole.Owner;
        target.IsPrimary = true;
        me.IsPrimary = false;

        _audit.Log("platform_user.transfer_primary", "PlatformUser", target.Id, new { me.Email }, new { target.Email });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>ضمان وجود مالك رئيسي واحد على الأقل: إن لم يوجد، يُرقّى أقدم مالك نشط.</summary>
    public static async Task EnsurePrimaryAsync(IAppDbContext db, CancellationToken ct)
    {
        // Returns early if any primary exists, even an inactive one.
        if (await db.PlatformUsers.AnyAsync(u => u.IsPrimary, ct)) return;
        // Picks the oldest active user of any role and promotes it to Owner along with the primary
        // flag.
        var oldest = await db.PlatformUsers
            .Where(u => u.IsActive)
            .OrderBy(u => u.CreatedAt)
            .FirstOrDefaultAsync(ct);
        // With no active users nothing changes and nothing is saved.
        if (oldest is null) return;
        oldest.IsPrimary = true;
        oldest.Role = PlatformRole.Owner;
        await db.SaveChangesAsync(ct);
    }
}
