/*
 * Maps every entity to a table and enforces three rules around the data. Company-owned rows are
 * filtered to the current tenant, rows with DeletedAt set are hidden, and saves stamp CreatedAt
 * and UpdatedAt. The model is built from the sets and the limits and indexes in OnModelCreating,
 * and then a filter is added to each entity type by reflection. Every DateTime passes through a
 * converter that marks it UTC, no foreign key cascades, and InTransactionAsync wraps work in a
 * transaction that an execution strategy may retry.
 */
using System.Reflection;
using LanleVan.Application.Abstractions;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace LanleVan.Infrastructure.Persistence;

/// <summary>
/// The application's database. A company-owned row is visible only to its company (or when the
/// tenant bypasses the filter), and soft-deleted rows are hidden; IgnoreQueryFilters lifts both.
/// </summary>
public class AppDbContext : DbContext, IAppDbContext
{
    /// <summary>
    /// The tenant is never read in the constructor, so a tenant set on ICurrentTenant after the
    /// context is built still applies to later queries.
    /// </summary>
    private readonly ICurrentTenant _tenant;

    /// <summary>
    /// Dependency injection resolves the public constructor. It passes the typed options on to the
    /// protected one, which takes untyped options so a derived context can pass options built for
    /// its own type.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options, ICurrentTenant tenant) : this((DbContextOptions)options, tenant) { }

    protected AppDbContext(DbContextOptions options, ICurrentTenant tenant) : base(options)
    {
        _tenant = tenant;
    }

    /// <summary>
    /// Whether unique indexes may carry a WHERE filter; providers without partial indexes turn it off.
    /// </summary>
    protected virtual bool SupportsFilteredIndexes => true;

    /// <summary>
    /// When true, Stamp leaves CreatedAt and UpdatedAt exactly as the caller set them, including a
    /// default CreatedAt on a new row.
    /// </summary>
    public bool SuppressTimestamps { get; set; }

    // Read by the query filters for each query, so they follow the tenant of this context.
    private Guid? TenantCompanyId => _tenant.CompanyId;
    private bool TenantBypass => _tenant.BypassFilter;

    /// <summary>
    /// EF takes the table names from these property names, which is why SyncQueueItem rows live in
    /// the SyncQueue table.
    /// </summary>
    public DbSet<Plan> Plans => Set<Plan>();
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<CompanyCounter> CompanyCounters => Set<CompanyCounter>();
    public DbSet<SubscriptionEvent> SubscriptionEvents => Set<SubscriptionEvent>();
    public DbSet<PlatformUser> PlatformUsers => Set<PlatformUser>();
    public DbSet<CompanyUser> CompanyUsers => Set<CompanyUser>();
    public DbSet<AuthToken> AuthTokens => Set<AuthToken>();
    public DbSet<LoginAttempt> LoginAttempts => Set<LoginAttempt>();
    public DbSet<Department> Departments => Set<Department>();
    public DbSet<Location> Locations => Set<Location>();
    public DbSet<Shift> Shifts => Set<Shift>();
    public DbSet<AccessGroup> AccessGroups => Set<AccessGroup>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<EmployeeAssignment> EmployeeAssignments => Set<EmployeeAssignment>();
    public DbSet<EmployeeReferencePhoto> EmployeeReferencePhotos => Set<EmployeeReferencePhoto>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<Holiday> Holidays => Set<Holiday>();
    public DbSet<LeaveType> LeaveTypes => Set<LeaveType>();
    public DbSet<Leave> Leaves => Set<Leave>();
    public DbSet<Departure> Departures => Set<Departure>();
    public DbSet<PolicyDocument> PolicyDocuments => Set<PolicyDocument>();
    public DbSet<AttendanceSession> AttendanceSessions => Set<AttendanceSession>();
    public DbSet<AttendanceEvent> AttendanceEvents => Set<AttendanceEvent>();
    public DbSet<AttendanceDay> AttendanceDays => Set<AttendanceDay>();
    public DbSet<AttendanceCorrectionRequest> AttendanceCorrectionRequests => Set<AttendanceCorrectionRequest>();
    public DbSet<Notification> Notifications => Set<Notification>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<SyncQueueItem> SyncQueue => Set<SyncQueueItem>();
    public DbSet<OutboundEmail> OutboundEmails => Set<OutboundEmail>();
    public DbSet<SupportMessage> SupportMessages => Set<SupportMessage>();
    public DbSet<PlatformDocument> PlatformDocuments => Set<PlatformDocument>();
    public DbSet<LicenseKey> LicenseKeys => Set<LicenseKey>();
    public DbSet<ApiKey> ApiKeys => Set<ApiKey>();
    public DbSet<LocalSetting> LocalSettings => Set<LocalSetting>();

    protected override void ConfigureConventions(ModelConfigurationBuilder builder)
    {
        // Every decimal, such as Plans.PriceMonthlyUsd and SubscriptionEvents.Amount, is stored
        // with 18 digits, 2 of them after the point.
        builder.Properties<decimal>().HavePrecision(18, 2);
        // Every time is UTC; values read back (SQLite keeps no kind) are marked so.
        builder.Properties<DateTime>().HaveConversion<UtcConverter>();
        // The nullable type needs its own registration. EF passes only non-null values through the
        // converter.
        builder.Properties<DateTime?>().HaveConversion<UtcConverter>();
    }

    /// <summary>
    /// When writing, a Utc value passes through unchanged, and any other kind is relabelled Utc
    /// with the same clock reading: 08:00 Local is stored as 08:00. Callers must therefore pass UTC
    /// times already. When reading, every value is tagged Utc.
    /// </summary>
    internal sealed class UtcConverter() : ValueConverter<DateTime, DateTime>(
        v => v.Kind == DateTimeKind.Utc ? v : DateTime.SpecifyKind(v, DateTimeKind.Utc),
        v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

    /// <summary>
    /// EF builds the model once per context type and caches it, so nothing here may depend on the
    /// tenant of the instance that builds it. The filters refer only to tenant properties, which EF
    /// reads at query time.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Plan>().HasIndex(x => x.Code).IsUnique();
        b.Entity<Plan>().Property(x => x.Code).HasMaxLength(50);
        b.Entity<Company>().HasIndex(x => x.Code).IsUnique();
        b.Entity<Company>().Property(x => x.Code).HasMaxLength(50);
        b.Entity<Company>().Property(x => x.TimeZone).HasMaxLength(100);
        b.Entity<CompanyCounter>().HasIndex(x => x.CompanyId).IsUnique();
        // EF adds the original Version to the UPDATE's condition. If another writer changed the
        // row after it was read, the save affects no row and throws DbUpdateConcurrencyException.
        b.Entity<CompanyCounter>().Property(x => x.Version).IsConcurrencyToken();
        b.Entity<PlatformUser>().HasIndex(x => x.Email).IsUnique();
        b.Entity<PlatformUser>().Property(x => x.Email).HasMaxLength(200);
        b.Entity<CompanyUser>().Property(x => x.Email).HasMaxLength(200);
        // The index covers Email alone, across all companies, and only rows without DeletedAt. So
        // one address can belong to only one live company user in the whole system.
        Unique(b.Entity<CompanyUser>().HasIndex(x => x.Email), "\"DeletedAt\" IS NULL");
        b.Entity<AuthToken>().HasIndex(x => x.TokenHash);
        b.Entity<AuthToken>().Property(x => x.TokenHash).HasMaxLength(64);
        b.Entity<LoginAttempt>().HasIndex(x => new { x.Subject, x.CreatedAt });
        b.Entity<LoginAttempt>().Property(x => x.Subject).HasMaxLength(300);
        b.Entity<LoginAttempt>().Property(x => x.IpAddress).HasMaxLength(64);
        b.Entity<LoginAttempt>().HasIndex(x => new { x.IpAddress, x.CreatedAt });
        b.Entity<LoginAttempt>().Property(x => x.UserAgent).HasMaxLength(300);
        b.Entity<Employee>().HasIndex(x => new { x.CompanyId, x.EmployeeNumber }).IsUnique();
        b.Entity<Device>().HasIndex(x => new { x.CompanyId, x.Fingerprint }).IsUnique();
        b.Entity<Device>().Property(x => x.Fingerprint).HasMaxLength(128);
        b.Entity<Device>().Property(x => x.Platform).HasMaxLength(50);
        b.Entity<Device>().Property(x => x.UserAgent).HasMaxLength(300);
        b.Entity<AttendanceSession>().HasIndex(x => new { x.EmployeeId, x.BusinessDate });
        b.Entity<AttendanceSession>().Property(x => x.OpenSessionKey).HasMaxLength(64);
        // One open session per employee: the key is the employee id while open, null once closed.
        Unique(b.Entity<AttendanceSession>().HasIndex(x => x.OpenSessionKey), "\"OpenSessionKey\" IS NOT NULL");
        b.Entity<AttendanceEvent>().HasIndex(x => new { x.EmployeeId, x.IdempotencyKey });
        b.Entity<AttendanceEvent>().Property(x => x.IdempotencyKey).HasMaxLength(100);
        b.Entity<AttendanceDay>().HasIndex(x => new { x.EmployeeId, x.BusinessDate }).IsUnique();
        b.Entity<Notification>().HasIndex(x => new { x.EntityType, x.EntityId });
        b.Entity<Notification>().Property(x => x.EntityType).HasMaxLength(50);
        b.Entity<PlatformDocument>().HasIndex(x => new { x.Key, x.Language }).IsUnique();
        b.Entity<PlatformDocument>().Property(x => x.Key).HasMaxLength(100);
        b.Entity<PlatformDocument>().Property(x => x.Language).HasMaxLength(10);
        b.Entity<LicenseKey>().Property(x => x.MachineName).HasMaxLength(100);
        b.Entity<LicenseKey>().Property(x => x.AppVersion).HasMaxLength(40);
        b.Entity<LicenseKey>().Property(x => x.LastSyncError).HasMaxLength(500);
        b.Entity<ApiKey>().HasIndex(x => x.KeyHash).IsUnique();
        b.Entity<ApiKey>().Property(x => x.KeyHash).HasMaxLength(64);
        b.Entity<LocalSetting>().HasIndex(x => x.Key).IsUnique();
        b.Entity<LocalSetting>().Property(x => x.Key).HasMaxLength(100);

        // Rows are soft-deleted or kept for history, so nothing cascades.
        foreach (var fk in b.Model.GetEntityTypes().SelectMany(e => e.GetForeignKeys()))
            fk.DeleteBehavior = DeleteBehavior.Restrict;

        // The method is found by name because a generic method has to be closed over each CLR type
        // at run time. The binding flags match its private instance declaration.
        var filter = typeof(AppDbContext).GetMethod(nameof(AddQueryFilter), BindingFlags.Instance | BindingFlags.NonPublic)!;
        // ToList snapshots the entity types before the loop configures them. Invoking on this
        // makes each filter refer to this context's members, which EF replaces with the context
        // that runs each query.
        foreach (var type in b.Model.GetEntityTypes().Select(e => e.ClrType).ToList())
            filter.MakeGenericMethod(type).Invoke(this, [b]);
    }

    /// <summary>
    /// With SupportsFilteredIndexes turned off, the index is unique over every row. A soft-deleted
    /// user's email would then still block a new user from taking that address.
    /// </summary>
    private void Unique(Microsoft.EntityFrameworkCore.Metadata.Builders.IndexBuilder index, string filter)
    {
        index.IsUnique();
        if (SupportsFilteredIndexes) index.HasFilter(filter);
    }

    /// <summary>
    /// The branch is chosen by interface, not by the columns present. CompanyId and DeletedAt are
    /// read through EF.Property so one method works for every type, and a type with neither
    /// interface gets no filter. Without bypass and with a null tenant, no CompanyId can equal
    /// null, so no company-owned row is returned. An entity can hold only one filter, which is why
    /// the owned-and-deletable case is a single combined expression.
    /// </summary>
    private void AddQueryFilter<T>(ModelBuilder b) where T : class
    {
        var owned = typeof(ICompanyOwned).IsAssignableFrom(typeof(T));
        var deletable = typeof(ISoftDeletable).IsAssignableFrom(typeof(T));
        if (owned && deletable)
            b.Entity<T>().HasQueryFilter(e => (TenantBypass || EF.Property<Guid>(e, "CompanyId") == TenantCompanyId)
                                              && EF.Property<DateTime?>(e, "DeletedAt") == null);
        else if (owned)
            b.Entity<T>().HasQueryFilter(e => TenantBypass || EF.Property<Guid>(e, "CompanyId") == TenantCompanyId);
        else if (deletable)
            b.Entity<T>().HasQueryFilter(e => EF.Property<DateTime?>(e, "DeletedAt") == null);
    }

    /// <summary>
    /// SaveChanges() and SaveChangesAsync(ct) both route through these overloads, so every save is
    /// stamped before it is written.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        Stamp();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken ct = default)
    {
        Stamp();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, ct);
    }

    /// <summary>
    /// CreatedAt on added rows and UpdatedAt on modified rows, unless the caller set them itself.
    /// </summary>
    private void Stamp()
    {
        if (SuppressTimestamps) return;
        // One timestamp serves the whole save, so rows added together get the same CreatedAt.
        // Entries<Entity>() covers only types derived from Entity.
        var now = DateTime.UtcNow;
        foreach (var entry in ChangeTracker.Entries<Entity>())
        {
            // An added row keeps a CreatedAt the caller already set. A modified row keeps an
            // UpdatedAt the caller marked as modified, and otherwise gets now. Deleted and
            // unchanged rows are left alone.
            if (entry.State == EntityState.Added && entry.Entity.CreatedAt == default) entry.Entity.CreatedAt = now;
            else if (entry.State == EntityState.Modified && !entry.Property(x => x.UpdatedAt).IsModified) entry.Entity.UpdatedAt = now;
        }
    }

    /// <summary>
    /// Inside an existing transaction the work just runs, so nested calls share one commit.
    /// Otherwise the strategy may run the whole lambda again after a transient failure, so the work
    /// must be safe to repeat. If the work throws, CommitAsync is skipped and disposing tx rolls
    /// the transaction back.
    /// </summary>
    public async Task<T> InTransactionAsync<T>(Func<Task<T>> work, CancellationToken ct = default)
    {
        if (Database.CurrentTransaction != null) return await work();
        // Through the execution strategy, so a retrying strategy (MySQL) accepts a user transaction.
        return await Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var tx = await Database.BeginTransactionAsync(ct);
            var result = await work();
            await tx.CommitAsync(ct);
            return result;
        });
    }

    /// <summary>
    /// Overwrites the tracked entity's current values with its row from the database.
    /// </summary>
    public Task ReloadAsync(object entity, CancellationToken ct = default) => Entry(entity).ReloadAsync(ct);

    /// <summary>
    /// Detaches every tracked entity, so changes made to them earlier are left out of the next
    /// save.
    /// </summary>
    public void ClearTracking() => ChangeTracker.Clear();
}
