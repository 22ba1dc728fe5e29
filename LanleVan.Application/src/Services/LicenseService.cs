/*
 * Issues, revokes and checks company licences against the database, and records contact from
 * client machines. IssueAsync builds a LicensePayload from the company and its plan, has the
 * signer sign it, and stores the signed key under the same id as the payload's LicenseId.
 * AuthenticateAsync verifies a submitted key with the signer's public key, then looks up that
 * stored row by id and judges it by the row's current revocation, expiry, grace and company status
 * rather than by the signed terms. TouchAsync updates that row's contact and sync fields.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Licensing;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>
/// ترخيص الشركة — إصداره وإلغاؤه من المنصة، والتحقق منه وقت المزامنة.
/// </summary>
public class LicenseService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    private readonly ICurrentActor _actor;
    private readonly ILicenseSigner _signer;
    private readonly AuditService _audit;
    private readonly IAppUrls _urls;
    private readonly TimeProvider _clock;

    public LicenseService(
        IAppDbContext db,
        ICurrentTenant tenant,
        ICurrentActor actor,
        ILicenseSigner signer,
        AuditService audit,
        IAppUrls urls,
        TimeProvider clock)
    {
        _db = db;
        _tenant = tenant;
        _actor = actor;
        _signer = signer;
        _audit = audit;
        _urls = urls;
        _clock = clock;
        // Bypass is switched on at construction, before any method can run, so every query in this
        // class runs with it already set.
        _tenant.SetBypass(true);
    }

    /// <summary>
    /// A single UTC instant from the injected TimeProvider, so tests can control the time used for
    /// issue, revoke and expiry checks.
    /// </summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    public Task<List<LicenseKey>> ListAsync(Guid companyId, CancellationToken ct) =>
        _db.LicenseKeys.Where(l => l.CompanyId == companyId).OrderByDescending(l => l.CreatedAt).ToListAsync(ct);

    // ------------------------------------------------------------------ إصدار

    public async Task<LicenseKey> IssueAsync(Guid companyId, int months, int graceDays, string? note, CancellationToken ct)
    {
        // Both limits are inclusive: 1 and 36 months are accepted, while 0 or 37 are rejected
        // before any database work.
        if (months < 1 || months > 36) throw DomainException.Validation("عدد الأشهر يجب أن يكون بين 1 و 36.");
        if (graceDays < 0 || graceDays > 60) throw DomainException.Validation("فترة السماح يجب أن تكون بين 0 و 60 يوماً.");

        var company = await _db.Companies.Include(c => c.Plan).FirstOrDefaultAsync(c => c.Id == companyId, ct)
            ?? throw DomainException.NotFound("الشركة");

        var now = Now;
        // AddMonths clamps to the month's last day, e.g. issued on 31 January with months = 1
        // expires on 28 or 29 February at the same time of day.
        var expiresAt = now.AddMonths(months);
        // One id serves both the signed payload and the stored row; AuthenticateAsync relies on
        // this to find the row from payload.LicenseId.
        var licenseId = Guid.CreateVersion7();

        // البنود تُختم عند الإصدار.
        var payload = new LicensePayload
        {
            LicenseId = licenseId,
            CompanyId = company.Id,
            CompanyCode = company.Code,
            CompanyName = company.Name,
            PlanCode = company.Plan.Code,
            MaxEmployees = company.Plan.MaxEmployees,
            IssuedAt = now,
            ExpiresAt = expiresAt,
            GraceDays = graceDays,
            CentralUrl = _urls.BaseUrl,
        };

        // The signed text is what the client receives; its fingerprint is computed from that same
        // text and stored beside it.
        var key = _signer.Sign(payload);
        var license = new LicenseKey
        {
            Id = licenseId,
            CompanyId = company.Id,
            Key = key,
            Fingerprint = LicenseCodec.Fingerprint(key),
            PlanCode = payload.PlanCode,
            MaxEmployees = payload.MaxEmployees,
            ExpiresAt = expiresAt,
            GraceDays = graceDays,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            IssuedByPlatformUserId = _actor.Id,
            CreatedAt = now,
        };
        _db.LicenseKeys.Add(license);
        // The audit entry records the requested months and grace and the computed expiry, and is
        // written before the save.
        _audit.Log("license.issue", "LicenseKey", license.Id, null, new { months, expiresAt, graceDays, note }, company.Id);
        await _db.SaveChangesAsync(ct);
        return license;
    }

    public async Task RevokeAsync(Guid licenseId, CancellationToken ct)
    {
        var license = await _db.LicenseKeys.FirstOrDefaultAsync(l => l.Id == licenseId, ct)
            ?? throw DomainException.NotFound("الترخيص");
        // Revoking twice is a no-op: the first RevokedAt stays and no second audit entry is
        // written.
        if (license.RevokedAt != null) return;
        license.RevokedAt = Now;
        license.UpdatedAt = license.RevokedAt;
        _audit.Log("license.revoke", "LicenseKey", license.Id, null, null, license.CompanyId);
        await _db.SaveChangesAsync(ct);
    }

    // --------------------------------------------------------- التحقق المركزي

    /// <summary>
    /// يتحقق من الترخيص الذي أرسله الزبون وقت المزامنة، ويُرجع السجل المعروف
    /// في وحدة التحكم — الذي هو مصدر الحالة الحالي (قد يكون أُلغي أو تغيّر).
    /// </summary>
    public async Task<LicenseKey> AuthenticateAsync(string text, CancellationToken ct)
    {
        // A fresh ECDsa instance is loaded from the signer's public PEM on each call and disposed
        // when the method returns.
        using var key = System.Security.Cryptography.ECDsa.Create();
        key.ImportFromPem(_signer.PublicKeyPem);
        var (payload, failure) = LicenseCodec.Verify(text, key);
        // A null payload means verification failed; the codec's own message is used when it gives
        // one, otherwise a generic message.
        if (payload == null)
            throw new DomainException("license_invalid", failure ?? "الترخيص غير صالح.", 401);

        var license = await _db.LicenseKeys.FirstOrDefaultAsync(l => l.Id == payload.LicenseId, ct)
            ?? throw new DomainException("license_unknown", "الترخيص غير معروف لدى المنصة.", 401);

        // لا يُقبل ترخيص وُقِّع لشركة أخرى — منع نسخ رقم ترخيص بين شركتين.
        if (license.CompanyId != payload.CompanyId)
            throw new DomainException("license_invalid", "الترخيص لا يطابق الشركة.", 401);

        if (license.RevokedAt != null)
            throw new DomainException("license_revoked", "تم إلغاء هذا الترخيص.", 403);

        // نُثبت الحقيقة من السجل لا من البنود الموقّعة التي سلّمها الزبون:
        // قد أُلغي الترخيص أو مُدّد بعد إصداره. نتحقق عند الخادم:
        if (Now > license.ExpiresAt.AddDays(license.GraceDays))
            throw new DomainException("license_expired", "انتهت صلاحية الترخيص وفترة السماح.", 403);

        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == license.CompanyId, ct)
            ?? throw new DomainException("license_invalid", "الشركة غير موجودة.", 401);
        if (company.Status == CompanyStatus.Suspended)
            throw new DomainException("company_suspended", "حساب الشركة موقوف.", 403);

        return license;
    }

    /// <summary>
    /// يسجّل آخر اتصال ومزامنة من جهاز العميل.
    /// </summary>
    public async Task TouchAsync(Guid licenseId, string? machine, string? version,
        int? pushed, int? pulled, string? error, bool synced, CancellationToken ct)
    {
        var license = await _db.LicenseKeys.FirstOrDefaultAsync(l => l.Id == licenseId, ct);
        // An unknown licence id is ignored silently rather than raising an error.
        if (license == null) return;
        license.LastSeenAt = Now;
        // LastSyncAt gets exactly the same instant as LastSeenAt, and only when the contact was a
        // sync.
        if (synced) license.LastSyncAt = license.LastSeenAt;
        if (machine != null) license.MachineName = machine.Length > 100 ? machine[..100] : machine;
        if (version != null) license.AppVersion = version.Length > 40 ? version[..40] : version;
        // A null count leaves the previous value in place.
        if (pushed is int pushedRows) license.LastPushedRows = pushedRows;
        if (pulled is int pulledRows) license.LastPulledRows = pulledRows;
        // Unlike the other fields, the error is always overwritten, so a call without an error
        // clears the last one; text is cut to 500 characters.
        license.LastSyncError = error == null ? null : (error.Length > 500 ? error[..500] : error);
        await _db.SaveChangesAsync(ct);
    }
}
