using LanleVan.Application.Abstractions;
using LanleVan.Domain.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LanleVan.Application.Services;

/// <summary>
/// Removes data past its retention window: one company's old photo files, plus expired tokens and
/// delivered sync items.
/// </summary>
public class RetentionService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    private readonly IFileStorage _storage;
    private readonly TimeProvider _clock;
    private readonly ILogger<RetentionService> _logger;
    private const int PurgeBatchSize = 500;
    private const int MaxPurgeBatches = 400;

    public RetentionService(IAppDbContext db, ICurrentTenant tenant, IFileStorage storage, TimeProvider clock, ILogger<RetentionService> logger)
    {
        _db = db;
        _tenant = tenant;
        _storage = storage;
        _clock = clock;
        _logger = logger;
    }

    public async Task<int> PurgePhotosForCurrentCompanyAsync(CancellationToken ct)
    {
        var companyId = _tenant.CompanyId ?? throw DomainException.Forbidden("لا توجد شركة محددة.");
        var company = await _db.Companies.Include(c => c.Plan).FirstAsync(c => c.Id == companyId, ct);
        // The plan's retention is floored at 7 days, so a plan value of 0 or 3 still keeps a week
        // of photos; with 30 the cutoff is now minus 30 days.
        var cutoff = _clock.GetUtcNow().UtcDateTime.AddDays(-Math.Max(7, company.Plan.PhotoRetentionDays));
        var removed = 0;
        // Walk the oldest expired photos in batches, keyset‑paginated by captured time, so a company
        // with a large history doesn't load every row at once and memory stays bounded. The batch cap
        // protects against an unbounded loop if a batch can't be deleted; whatever is left is picked
        // up on the next run. A file that can't be removed yet keeps its stored path and is retried next time.
        var after = DateTime.MinValue;
        for (var batch = 0; batch < MaxPurgeBatches; batch++)
        {
            // Checked per batch so a cancelled run stops between batches, after the previous
            // batch's changes were saved.
            ct.ThrowIfCancellationRequested();
            var from = after;
            var events = await _db.AttendanceEvents
                .Where(e => e.PhotoPath != null && e.ServerTime < cutoff && e.ServerTime >= from)
                .OrderBy(e => e.ServerTime)
                .Take(PurgeBatchSize)
                .ToListAsync(ct);
            if (events.Count == 0) break;
            var done = 0;
            foreach (var e in events)
            {
                try { await _storage.DeleteAsync(e.PhotoPath, ct); e.PhotoPath = null; done++; }
                catch (Exception ex) { _logger.LogWarning(ex, "Could not delete photo {Path}", e.PhotoPath); }
            }
            // Only saved when something changed, so a batch where every delete failed writes
            // nothing.
            if (done > 0) await _db.SaveChangesAsync(ct);
            removed += done;
            // A short batch means nothing older than the cutoff remains after this position, so
            // the walk ends.
            if (events.Count < PurgeBatchSize) break;
            // Files that could not be removed still have a path, so move past them to avoid looping.
            if (done < events.Count) after = events[^1].ServerTime.AddTicks(1);
        }
        return removed;
    }

    public async Task<int> PurgeExpiredTokensAsync(CancellationToken ct)
    {
        // Tokens are kept a week past expiry before being deleted in one statement without loading
        // them.
        var cutoff = _clock.GetUtcNow().UtcDateTime.AddDays(-7);
        return await _db.AuthTokens.Where(t => t.ExpiresAt < cutoff).ExecuteDeleteAsync(ct);
    }

    public async Task<int> PurgeDeliveredSyncItemsAsync(CancellationToken ct)
    {
        var cutoff = _clock.GetUtcNow().UtcDateTime.AddDays(-30);
        // Query filters are bypassed so delivered items of every company are deleted, not just the
        // current tenant's.
        return await _db.SyncQueue.IgnoreQueryFilters().Where(s => s.DeliveredAt != null && s.DeliveredAt < cutoff).ExecuteDeleteAsync(ct);
    }
}
