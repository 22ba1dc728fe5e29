namespace LanleVan.Infrastructure.Sync;

using System.Reflection;
using System.Text.Json;
using LanleVan.Application.Abstractions;
using LanleVan.Application.Services;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Interfaces;
using LanleVan.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

/// <summary>Exports and imports one company's rows, each identified by table and id and stamped with
/// UpdatedAt ?? CreatedAt. Soft-deleted rows travel too, so deletions reach the other side.</summary>
public class SyncEngine : ISyncEngine
{
    // What an on-site installation records. Both lists put referenced rows before the rows that
    // reference them, and import applies them in this order.
    private static readonly string[] Push =
    [
        "Devices", "EmployeeReferencePhotos", "AttendanceSessions", "AttendanceEvents", "AttendanceDays",
        "AttendanceCorrectionRequests", "Leaves", "Departures", "Notifications",
    ];

    // The company's setup and people, with its own company and plan rows, which other rows reference.
    private static readonly string[] Pull =
    [
        "Plans", "Companies", "Departments", "Locations", "Shifts", "AccessGroups", "LeaveTypes", "Holidays",
        "PolicyDocuments", "Employees", "EmployeeAssignments", "CompanyUsers", .. Push,
    ];

    private static readonly JsonSerializerOptions Json = new();

    private static readonly MethodInfo QueryMethod = typeof(SyncEngine).GetMethod(nameof(Query), BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly MethodInfo ImportMethod = typeof(SyncEngine).GetMethod(nameof(ImportTableAsync), BindingFlags.Instance | BindingFlags.NonPublic)!;

    private readonly AppDbContext _db;
    private readonly IOptions<LocalOptions> _local;

    public SyncEngine(AppDbContext db, IOptions<LocalOptions> local)
    {
        _db = db;
        _local = local;
    }

    public IReadOnlyList<string> PullTables => Pull;
    public IReadOnlyList<string> PushTables => Push;

    private static Type EntityType(string table) =>
        typeof(IAppDbContext).GetProperty(table)!.PropertyType.GetGenericArguments()[0];

    private static DateTime Stamp(Entity e) => e.UpdatedAt ?? e.CreatedAt;

    private static Guid? CompanyOf(Entity e) => e switch
    {
        ICompanyOwned owned => owned.CompanyId,
        Company company => company.Id,
        _ => null,
    };

    /// <summary>The company's rows of one table, filters lifted; for Plans, only the company's plan.</summary>
    private IQueryable<Entity> Query<T>(Guid companyId) where T : Entity
    {
        var rows = _db.Set<T>().IgnoreQueryFilters().AsNoTracking();
        if (typeof(ICompanyOwned).IsAssignableFrom(typeof(T))) return rows.Where(e => EF.Property<Guid>(e, "CompanyId") == companyId);
        if (typeof(T) == typeof(Company)) return rows.Where(e => e.Id == companyId);
        var plan = _db.Companies.IgnoreQueryFilters().Where(c => c.Id == companyId).Select(c => c.PlanId);
        return rows.Where(e => plan.Contains(e.Id));
    }

    public async Task<SyncExport> ExportAsync(Guid companyId, IEnumerable<string>? tables,
        DateTime? since, int limit, CancellationToken ct)
    {
        limit = Math.Max(1, limit);
        var queries = (tables ?? Pull).Where(Pull.Contains).Distinct()
            .Select(t => (Table: t, Rows: ((IQueryable<Entity>)QueryMethod.MakeGenericMethod(EntityType(t)).Invoke(this, [companyId])!)
                .Where(e => since == null || (e.UpdatedAt ?? e.CreatedAt) > since)))
            .ToList();

        var stamps = new List<DateTime>();
        foreach (var (_, rows) in queries)
            stamps.AddRange(await rows.OrderBy(e => e.UpdatedAt ?? e.CreatedAt).Select(e => e.UpdatedAt ?? e.CreatedAt)
                .Take(limit + 1).ToListAsync(ct));
        stamps.Sort();
        // The portion ends at the limit-th oldest stamp but takes every row sharing it: the caller
        // next asks for stamps above the newest one sent, and rows saved together share one stamp.
        DateTime? until = stamps.Count > limit ? stamps[limit - 1] : null;

        var result = new List<SyncRow>();
        foreach (var (table, rows) in queries)
            foreach (var e in await rows.Where(e => until == null || (e.UpdatedAt ?? e.CreatedAt) <= until).ToListAsync(ct))
                result.Add(new SyncRow(table, e.Id, Stamp(e), JsonSerializer.SerializeToElement(e, e.GetType(), Json)));
        // A stable sort keeps parents before children among equal stamps.
        return new SyncExport(result.OrderBy(r => r.Stamp).ToList(), stamps.Count > limit);
    }

    public async Task<SyncImportResult> ImportAsync(Guid companyId, IReadOnlyList<SyncRow> rows, CancellationToken ct)
    {
        // The local edition takes what the central side sends; the central side takes only what an
        // installation records, never the company, plan or setup rows.
        var accepted = _local.Value.Enabled ? Pull : Push;
        var errors = rows.Where(r => !accepted.Contains(r.Table)).Select(r => $"{r.Table} {r.Id}: unknown table").ToList();
        var files = new List<string>();
        var applied = 0;
        var suppress = _db.SuppressTimestamps;
        _db.SuppressTimestamps = true;
        try
        {
            foreach (var table in accepted)
            {
                var batch = rows.Where(r => r.Table == table).ToList();
                if (batch.Count > 0)
                    applied += await (Task<int>)ImportMethod.MakeGenericMethod(EntityType(table))
                        .Invoke(this, [companyId, batch, errors, files, ct])!;
            }
        }
        finally
        {
            _db.SuppressTimestamps = suppress;
            _db.ChangeTracker.Clear();
        }
        return new SyncImportResult(applied, errors, files);
    }

    private async Task<int> ImportTableAsync<T>(Guid companyId, List<SyncRow> rows, List<string> errors,
        List<string> files, CancellationToken ct) where T : Entity, new()
    {
        var ids = rows.Select(r => r.Id).Distinct().ToList();
        var stored = await _db.Set<T>().IgnoreQueryFilters().Where(e => ids.Contains(e.Id)).ToDictionaryAsync(e => e.Id, ct);
        var applied = new HashSet<T>();
        foreach (var row in rows)
        {
            T? incoming;
            try { incoming = row.Data.Deserialize<T>(Json); }
            catch (JsonException ex) { errors.Add($"{row.Table} {row.Id}: {ex.Message}"); continue; }
            stored.TryGetValue(row.Id, out var current);
            if (incoming == null || incoming.Id != row.Id || CompanyOf(incoming) is { } owner && owner != companyId
                || current != null && CompanyOf(current) is { } holder && holder != companyId)
            {
                errors.Add($"{row.Table} {row.Id}: not a row of this company");
                continue;
            }
            // An older or equal stamp never overwrites what is stored.
            if (current != null && Stamp(incoming) <= Stamp(current)) continue;
            var entity = current ?? new T { Id = row.Id };
            // Scalar values only: a navigation sent along (another table's row) is never saved with it.
            _db.Entry(entity).CurrentValues.SetValues(incoming);
            if (current == null)
            {
                _db.Set<T>().Add(entity);
                stored[row.Id] = entity;
            }
            applied.Add(entity);
        }

        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException)
        {
            // One row in conflict (say a unique key another row holds) must not hold back the rest:
            // retry them one by one and drop the ones that fail.
            var pending = _db.ChangeTracker.Entries<T>().Where(e => e.State is EntityState.Added or EntityState.Modified)
                .Select(e => (Entry: e, e.State)).ToList();
            foreach (var (entry, _) in pending) entry.State = EntityState.Unchanged;
            foreach (var (entry, state) in pending)
            {
                entry.State = state;
                try { await _db.SaveChangesAsync(ct); }
                catch (DbUpdateException ex)
                {
                    entry.State = EntityState.Detached;
                    applied.Remove(entry.Entity);
                    errors.Add($"{rows[0].Table} {entry.Entity.Id}: {ex.InnerException?.Message ?? ex.Message}");
                }
            }
        }

        files.AddRange(applied.Select(e => e switch
        {
            AttendanceEvent a => a.PhotoPath,
            EmployeeReferencePhoto p => p.StoragePath,
            Company c => c.LogoPath,
            _ => null,
        }).OfType<string>().Where(p => p.Length > 0));
        return applied.Count;
    }
}
