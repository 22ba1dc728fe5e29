/*
 * Exposes one Entity Framework Core DbSet per domain entity, plus save, transaction, reload and
 * tracking-reset operations. Application code queries and writes through this interface while
 * another layer supplies the concrete context. Because the sets are DbSet<T>, callers get LINQ
 * queries and change tracking, and nothing is persisted until SaveChangesAsync runs.
 */
using LanleVan.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Abstractions;

/// <summary>Narrow database abstraction so Application can query while Infrastructure implements.</summary>
public interface IAppDbContext
{
    DbSet<Plan> Plans { get; }
    DbSet<Company> Companies { get; }
    DbSet<CompanyCounter> CompanyCounters { get; }
    DbSet<SubscriptionEvent> SubscriptionEvents { get; }
    DbSet<PlatformUser> PlatformUsers { get; }
    DbSet<CompanyUser> CompanyUsers { get; }
    DbSet<AuthToken> AuthTokens { get; }
    DbSet<LoginAttempt> LoginAttempts { get; }
    DbSet<Department> Departments { get; }
    DbSet<Location> Locations { get; }
    DbSet<Shift> Shifts { get; }
    DbSet<AccessGroup> AccessGroups { get; }
    DbSet<Employee> Employees { get; }
    DbSet<EmployeeAssignment> EmployeeAssignments { get; }
    DbSet<EmployeeReferencePhoto> EmployeeReferencePhotos { get; }
    DbSet<Device> Devices { get; }
    DbSet<Holiday> Holidays { get; }
    DbSet<LeaveType> LeaveTypes { get; }
    DbSet<Leave> Leaves { get; }
    DbSet<Departure> Departures { get; }
    DbSet<PolicyDocument> PolicyDocuments { get; }
    DbSet<AttendanceSession> AttendanceSessions { get; }
    DbSet<AttendanceEvent> AttendanceEvents { get; }
    DbSet<AttendanceDay> AttendanceDays { get; }
    DbSet<AttendanceCorrectionRequest> AttendanceCorrectionRequests { get; }
    DbSet<Notification> Notifications { get; }
    DbSet<AuditLog> AuditLogs { get; }
    DbSet<SyncQueueItem> SyncQueue { get; }
    DbSet<OutboundEmail> OutboundEmails { get; }
    DbSet<SupportMessage> SupportMessages { get; }
    DbSet<PlatformDocument> PlatformDocuments { get; }
    DbSet<LicenseKey> LicenseKeys { get; }
    DbSet<ApiKey> ApiKeys { get; }
    DbSet<LocalSetting> LocalSettings { get; }
    /// <summary>
    /// This is a settable instance property, so a value assigned by one caller stays in effect for
    /// every later use of the same context until it is set back.
    /// </summary>
    bool SuppressTimestamps { get; set; }

    Task<int> SaveChangesAsync(CancellationToken ct = default);
    /// <summary>
    /// The work is passed as a delegate returning a task, so the implementation decides when it
    /// starts and can hand its result back to the caller.
    /// </summary>
    Task<T> InTransactionAsync<T>(Func<Task<T>> work, CancellationToken ct = default);
    Task ReloadAsync(object entity, CancellationToken ct = default);
    void ClearTracking();
}
