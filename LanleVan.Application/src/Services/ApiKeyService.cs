/*
 * Creates, lists, revokes and authenticates API keys, storing only a hash from Tokens.Sha256 and a
 * short plain prefix. CreateAsync hands back the raw key once with the saved entity; afterwards
 * only hash and prefix remain. AuthenticateAsync hashes an incoming key, matches it across all
 * companies and throttles last-use writes.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>
/// مفاتيح API لربط Windows Service: CRUD + إبطال + مصادقة العملية (بناءً على hash).
/// المفتاح الخام يُولَّد ويُعاد مرّة واحدة فقط.
/// </summary>
public class ApiKeyService(
    IAppDbContext db,
    ICurrentTenant tenant,
    ICurrentActor actor,
    AuditService audit,
    TimeProvider clock)
{
    public const string KeyPrefix = "swf_";

    private Guid CompanyId => tenant.CompanyId ?? throw DomainException.Forbidden("لا توجد شركة محددة.");
    private DateTime Now => clock.GetUtcNow().UtcDateTime;

    public Task<List<ApiKey>> ListAsync(CancellationToken ct) =>
        db.ApiKeys.OrderByDescending(k => k.CreatedAt).ToListAsync(ct);

    public async Task<(ApiKey Key, string RawKey)> CreateAsync(string name, CancellationToken ct)
    {
        name = (name ?? "").Trim();
        if (name.Length < 2 || name.Length > 100)
            throw DomainException.Validation("اسم المفتاح يجب أن يكون بين 2 و 100 حرف.");
        // Counts keys with no RevokedAt under the context's query filters; with 10 active keys
        // another create fails, while revoked keys don't count.
        if (await db.ApiKeys.CountAsync(k => k.RevokedAt == null, ct) >= 10)
            throw DomainException.Validation("الحد الأقصى 10 مفاتيح فعّالة.");

        var raw = KeyPrefix + Tokens.Generate();
        // The prefix stays unhashed so keys can be told apart in lists.
        var key = new ApiKey
        {
            CompanyId = CompanyId,
            Name = name,
            Prefix = raw[..12],
            KeyHash = Tokens.Sha256(raw),
            CreatedByUserId = actor.Id,
            CreatedAt = Now
        };
        db.ApiKeys.Add(key);
        audit.Log("api_key.create", "ApiKey", key.Id, null, new { name });
        await db.SaveChangesAsync(ct);
        return (key, raw);
    }

    public async Task RevokeAsync(Guid id, CancellationToken ct)
    {
        var key = await db.ApiKeys.FirstOrDefaultAsync(k => k.Id == id, ct)
                  ?? throw DomainException.NotFound("المفتاح");
        // Revoking twice is a no-op: no new timestamp, audit entry or save.
        if (key.RevokedAt != null) return;
        key.RevokedAt = Now;
        audit.Log("api_key.revoke", "ApiKey", key.Id, new { key.Name }, null);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>مصادقة عملية بمفتاحها الخام: hash ثم تحديث آخر استخدام (بتجاوز فلتر الشركة وضبط المعرّف).</summary>
    public async Task<ApiKey?> AuthenticateAsync(string raw, CancellationToken ct)
    {
        // The prefix check runs on the untrimmed value, so leading whitespace is rejected, while
        // trailing whitespace is trimmed before hashing.
        if (string.IsNullOrWhiteSpace(raw) || !raw.StartsWith(KeyPrefix, StringComparison.Ordinal))
            return null;
        var hash = Tokens.Sha256(raw.Trim());
        var key = await db.ApiKeys.IgnoreQueryFilters().FirstOrDefaultAsync(k => k.KeyHash == hash, ct);
        if (key is null || key.RevokedAt != null) return null;
        // A key used 3 minutes ago returns without saving; one used 6 minutes ago, or never, gets
        // LastUsedAt updated.
        if (key.LastUsedAt is null || Now - key.LastUsedAt.Value > TimeSpan.FromMinutes(5))
        {
            tenant.SetCompany(key.CompanyId);
            key.LastUsedAt = Now;
            await db.SaveChangesAsync(ct);
        }
        return key;
    }
}
