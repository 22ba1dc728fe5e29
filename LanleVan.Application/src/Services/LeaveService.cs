/*
 * Manages leave types, employee leaves and company holidays through the database context, stamping
 * each new record with the current tenant's company and the clock's UTC time. Every write method
 * validates its input first, then records an audit entry and any notifications, and finishes with
 * a single SaveChangesAsync call. Leaves move from Pending to Approved or Rejected, and any leave
 * can move to Cancelled. Manager-created leaves skip the Pending state. Leave types are
 * soft-deleted by setting DeletedAt, while holidays are removed outright.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>
/// Leave management — leave types, employee leaves, holidays.
/// </summary>
public class LeaveService
{
    /// <summary>
    /// Injected collaborators: the database context, the tenant and actor used to stamp records,
    /// the notification and audit services, and the clock that supplies every timestamp.
    /// </summary>
    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    private readonly ICurrentActor _actor;
    private readonly NotificationService _notifications;
    private readonly AuditService _audit;
    private readonly TimeProvider _clock;

    public LeaveService(IAppDbContext db, ICurrentTenant tenant, ICurrentActor actor,
        NotificationService notifications, AuditService audit, TimeProvider clock)
    {
        _db = db;
        _tenant = tenant;
        _actor = actor;
        _notifications = notifications;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>
    /// Read on each access, and it throws Forbidden when the tenant has no company. Callers
    /// therefore fail only when they reach the point where they build an entity.
    /// </summary>
    private Guid CompanyId => _tenant.CompanyId
        ?? throw DomainException.Forbidden("لا توجد شركة محددة.");

    /// <summary>
    /// Each read asks the clock again, so CreatedAt and ReviewedAt set in one initializer can
    /// differ by a few ticks.
    /// </summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    // ---- Leave types ----

    public Task<List<LeaveType>> ListTypesAsync(CancellationToken ct) =>
        _db.LeaveTypes.OrderBy(t => t.Name).ToListAsync(ct);

    public async Task<LeaveType> CreateTypeAsync(string name, bool isPaid, CancellationToken ct)
    {
        // A null name becomes empty, so it fails the length check below instead of throwing a
        // NullReferenceException. The length is measured after trimming, so "  a " counts as one
        // character and is rejected.
        name = (name ?? "").Trim();
        if (name.Length is < 2 or > 100)
            throw DomainException.Validation("اسم نوع الإجازة يجب أن يكون بين 2 و 100 حرف.");
        // The duplicate check compares the trimmed name. Whether "Sick" and "sick" count as
        // duplicates depends on the database collation.
        if (await _db.LeaveTypes.AnyAsync(t => t.Name == name, ct))
            throw DomainException.Conflict("duplicate", "يوجد نوع إجازة بنفس الاسم.");
        var type = new LeaveType { CompanyId = CompanyId, Name = name, IsPaid = isPaid, CreatedAt = Now };
        _db.LeaveTypes.Add(type);
        _audit.Log("leave_type.create", "LeaveType", type.Id, null, new { name, isPaid });
        await _db.SaveChangesAsync(ct);
        return type;
    }

    public async Task DeleteTypeAsync(Guid id, CancellationToken ct)
    {
        var type = await _db.LeaveTypes.FirstOrDefaultAsync(t => t.Id == id, ct)
            ?? throw DomainException.NotFound("نوع الإجازة");
        // Any leave that references the type blocks deletion, whatever its status, including
        // cancelled or rejected ones.
        if (await _db.Leaves.AnyAsync(l => l.LeaveTypeId == id, ct))
            throw DomainException.Validation("النوع مستخدم في إجازات مسجلة.");
        // A soft delete: the row stays, so existing leaves keep a valid LeaveTypeId.
        type.DeletedAt = Now;
        _audit.Log("leave_type.delete", "LeaveType", type.Id, null, null);
        await _db.SaveChangesAsync(ct);
    }

    // ---- Leaves ----

    public Task<List<Leave>> ListLeavesAsync(DateOnly from, DateOnly to, Guid? employeeId, LeaveStatus? status,
        CancellationToken ct)
    {
        // Both ends of the range are inclusive. For from 2024-03-01 and to 2024-03-31, a leave
        // running 2024-02-28..2024-03-02 is returned because it overlaps the window.
        var q = _db.Leaves.Include(l => l.Employee).Include(l => l.LeaveType)
            .Where(l => l.FromDate <= to && l.ToDate >= from);
        if (employeeId.HasValue)
            q = q.Where(l => l.EmployeeId == employeeId.Value);
        if (status.HasValue)
            q = q.Where(l => l.Status == status.Value);
        return q.OrderByDescending(l => l.FromDate).ToListAsync(ct);
    }

    /// <summary>Manager-side leave creation — recorded as approved immediately.</summary>
    public async Task<Leave> CreateLeaveAsync(Guid employeeId, Guid leaveTypeId, DateOnly from, DateOnly to,
        string? note, CancellationToken ct)
    {
        // Validation runs before anything is added, so a rejected request leaves no tracked
        // entity, audit entry or notification behind.
        await ValidateLeaveAsync(employeeId, leaveTypeId, from, to, null, ct);

        var leave = new Leave
        {
            CompanyId = CompanyId,
            EmployeeId = employeeId,
            LeaveTypeId = leaveTypeId,
            FromDate = from,
            ToDate = to,
            Status = LeaveStatus.Approved,
            Note = Trim(note),
            ReviewedByUserId = _actor.Id,
            ReviewedByName = _actor.Name,
            ReviewedAt = Now,
            CreatedAt = Now,
        };
        _db.Leaves.Add(leave);
        _audit.Log("leave.create", "Leave", leave.Id, null, new { employeeId, leaveTypeId, from, to });
        // Notify is called before SaveChangesAsync, so the notification is issued in the same unit
        // of work as the leave.
        _notifications.Notify(CompanyId, RecipientType.Employee, employeeId, "leave_added", "تم تسجيل إجازة",
            $"تم تسجيل إجازة لك من {from:yyyy-MM-dd} إلى {to:yyyy-MM-dd}.", "/Employee/Requests");
        await _db.SaveChangesAsync(ct);
        return leave;
    }

    /// <summary>Employee self-service leave request — pending until a manager decides.</summary>
    public async Task<Leave> RequestLeaveAsync(Guid employeeId, Guid leaveTypeId, DateOnly from, DateOnly to,
        string? note, CancellationToken ct)
    {
        await ValidateLeaveAsync(employeeId, leaveTypeId, from, to, null, ct);

        // FirstAsync cannot miss here because ValidateLeaveAsync has already confirmed the
        // employee exists. The entity is needed for the name and number in the message.
        var employee = await _db.Employees.FirstAsync(e => e.Id == employeeId, ct);
        var leave = new Leave
        {
            CompanyId = CompanyId,
            EmployeeId = employeeId,
            LeaveTypeId = leaveTypeId,
            FromDate = from,
            ToDate = to,
            Status = LeaveStatus.Pending,
            Note = Trim(note),
            RequestedByEmployeeId = employeeId,
            CreatedAt = Now,
        };
        _db.Leaves.Add(leave);
        _audit.Log("leave.request", "Leave", leave.Id, null, new { employeeId, leaveTypeId, from, to });
        // Two links are passed, which appear to be the admin queue link and the team page link.
        // The trailing "Leave" and leave.Id tie the notification to this request.
        await _notifications.NotifyRequestRecipientsAsync(CompanyId, employee, "leave_request", "طلب إجازة",
            $"{employee.FullName} (#{employee.EmployeeNumber}) طلب إجازة من {from:yyyy-MM-dd} إلى {to:yyyy-MM-dd}.",
            "/Admin/Leaves?status=Pending", "/Employee/Team", ct, "Leave", leave.Id);
        await _db.SaveChangesAsync(ct);
        return leave;
    }

    public async Task ReviewLeaveAsync(Guid leaveId, bool approve, string? note, CancellationToken ct)
    {
        var leave = await _db.Leaves.FirstOrDefaultAsync(l => l.Id == leaveId, ct)
            ?? throw DomainException.NotFound("الإجازة");
        // Only pending leaves can be reviewed. A second review of the same leave gets a
        // not_pending conflict instead of overwriting the first decision.
        if (leave.Status != LeaveStatus.Pending)
            throw DomainException.Conflict("not_pending", "تمت معالجة هذا الطلب مسبقاً.");

        // The overlap check is not repeated here because ValidateLeaveAsync already counts pending
        // leaves as overlapping.
        leave.Status = approve ? LeaveStatus.Approved : LeaveStatus.Rejected;
        leave.ReviewedByUserId = _actor.Id;
        leave.ReviewedByName = _actor.Name;
        leave.ReviewedAt = Now;
        leave.ReviewNote = Trim(note);
        leave.UpdatedAt = Now;

        _audit.Log(approve ? "leave.approve" : "leave.reject", "Leave", leave.Id, null, new { note });
        _notifications.Notify(CompanyId, RecipientType.Employee, leave.EmployeeId, "leave_request",
            approve ? "تمت الموافقة على إجازتك" : "تم رفض إجازتك",
            approve ? $"تمت الموافقة على طلب إجازتك من {leave.FromDate:yyyy-MM-dd} إلى {leave.ToDate:yyyy-MM-dd}."
                    : $"تم رفض طلب إجازتك من {leave.FromDate:yyyy-MM-dd}.",
            "/Employee/Requests");
        await _db.SaveChangesAsync(ct);
    }

    public async Task CancelLeaveAsync(Guid leaveId, CancellationToken ct)
    {
        var leave = await _db.Leaves.FirstOrDefaultAsync(l => l.Id == leaveId, ct)
            ?? throw DomainException.NotFound("الإجازة");
        // Cancelling twice is a silent no-op. Any other status, including Rejected, is moved to
        // Cancelled.
        if (leave.Status == LeaveStatus.Cancelled) return;
        leave.Status = LeaveStatus.Cancelled;
        leave.UpdatedAt = Now;
        _audit.Log("leave.cancel", "Leave", leave.Id, null, null);
        await _db.SaveChangesAsync(ct);
    }

    private async Task ValidateLeaveAsync(Guid employeeId, Guid leaveTypeId, DateOnly from, DateOnly to,
        Guid? excludeLeaveId, CancellationToken ct)
    {
        if (to < from)
            throw DomainException.Validation("تاريخ نهاية الإجازة قبل بدايتها.");
        // The limit is on the day difference, not the day count. 2024-01-01..2024-12-31 has a
        // difference of 365 and passes, even though it covers 366 calendar days.
        if (to.DayNumber - from.DayNumber > 365)
            throw DomainException.Validation("مدة الإجازة لا يمكن أن تتجاوز سنة.");
        if (!await _db.Employees.AnyAsync(e => e.Id == employeeId, ct))
            throw DomainException.NotFound("الموظف");
        if (!await _db.LeaveTypes.AnyAsync(t => t.Id == leaveTypeId, ct))
            throw DomainException.Validation("نوع الإجازة غير موجود.");
        // Only Approved and Pending leaves block a new one, so cancelled or rejected dates can be
        // booked again. When excludeLeaveId is null, no leave is excluded from the check.
        var overlap = await _db.Leaves.AnyAsync(l => l.EmployeeId == employeeId && l.Id != excludeLeaveId &&
            (l.Status == LeaveStatus.Approved || l.Status == LeaveStatus.Pending) &&
            l.FromDate <= to && l.ToDate >= from, ct);
        if (overlap)
            throw DomainException.Conflict("overlap", "تتداخل الإجازة مع إجازة أخرى مسجلة أو معلّقة.");
    }

    // ---- Holidays ----

    public Task<List<Holiday>> ListHolidaysAsync(int year, CancellationToken ct)
    {
        // The DateOnly constructor throws for a year outside 1..9999. The query keeps any holiday
        // that touches the year, including one spanning New Year.
        var from = new DateOnly(year, 1, 1);
        var to = new DateOnly(year, 12, 31);
        return _db.Holidays.Where(h => h.FromDate <= to && h.ToDate >= from)
            .OrderBy(h => h.FromDate).ToListAsync(ct);
    }

    public async Task<Holiday> CreateHolidayAsync(string name, DateOnly from, DateOnly to, CancellationToken ct)
    {
        name = (name ?? "").Trim();
        if (name.Length is < 2 or > 100)
            throw DomainException.Validation("اسم العطلة يجب أن يكون بين 2 و 100 حرف.");
        if (to < from)
            throw DomainException.Validation("تاريخ نهاية العطلة قبل بدايتها.");
        // As with leaves, this compares the day difference, so a 32-day holiday (difference 31) is
        // still allowed. Overlapping holidays are not checked.
        if (to.DayNumber - from.DayNumber > 31)
            throw DomainException.Validation("مدة العطلة لا يمكن أن تتجاوز 31 يوماً.");
        var holiday = new Holiday { CompanyId = CompanyId, Name = name, FromDate = from, ToDate = to, CreatedAt = Now };
        _db.Holidays.Add(holiday);
        _audit.Log("holiday.create", "Holiday", holiday.Id, null, new { name, from, to });
        await _db.SaveChangesAsync(ct);
        return holiday;
    }

    public async Task DeleteHolidayAsync(Guid id, CancellationToken ct)
    {
        var holiday = await _db.Holidays.FirstOrDefaultAsync(h => h.Id == id, ct)
            ?? throw DomainException.NotFound("العطلة");
        // A hard delete, unlike leave types. The removed values are passed to the audit log as the
        // "before" state so they are not lost.
        _db.Holidays.Remove(holiday);
        _audit.Log("holiday.delete", "Holiday", holiday.Id, new { holiday.Name, holiday.FromDate, holiday.ToDate }, null);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Whitespace-only or null notes are stored as null rather than as empty strings.
    /// </summary>
    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
