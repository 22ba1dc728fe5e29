/*
 * Settles recent attendance for the current tenant's company in one pass. First it force-closes
 * open sessions that have run past their allowed length. For each one it records a system
 * clock-out event, recomputes that day, and notifies the employee and company staff. Then it walks
 * each active employee over the last few local dates and adds a finalized day row wherever the
 * date has no day row and no session. Both steps only stage changes on the shared context, and the
 * single save at the end persists them together.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LanleVan.Application.Services;

/// <summary>
/// The day's machinery runs itself. For the current company:
/// 1. Open sessions whose clock-out window is long past get a marked automatic clock-out
///    (at shift end, capped at the session's max hours after clock-in) + recompute.
/// 2. Every (non-pending) day without a finalized attendance row gets one written:
///    holiday / approved leave / weekly off / absent.
/// Repeated runs write nothing more — the day is only ever finalized once.
/// </summary>
public class DayCloserService
{
    /// <summary>
    /// The number of days scanned before today. A run whose local date is the 10th considers the
    /// 7th through the 10th inclusive, so four dates per employee.
    /// </summary>
    private const int LookBackDays = 3;

    /// <summary>
    /// Absences are settled only once the shift's working window has closed, plus a grace
    /// delay: the shift window is computed in the location's own time zone, so a day is never
    /// finalized while it may still be in progress there.
    /// </summary>
    private static readonly TimeSpan AbsenceSettleDelay = TimeSpan.FromHours(1);

    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    private readonly AttendanceService _attendance;
    private readonly NotificationService _notifications;
    private readonly TimeProvider _clock;
    private readonly ILogger<DayCloserService> _logger;

    public DayCloserService(IAppDbContext db, ICurrentTenant tenant, AttendanceService attendance,
        NotificationService notifications, TimeProvider clock, ILogger<DayCloserService> logger)
    {
        _db = db; _tenant = tenant; _attendance = attendance; _notifications = notifications;
        _clock = clock; _logger = logger;
    }

    public async Task<RunSummary> RunForCurrentCompanyAsync(CancellationToken ct)
    {
        // Fails with a forbidden domain error when no company is resolved, before any data is
        // read.
        var companyId = _tenant.CompanyId ?? throw DomainException.Forbidden("لا توجد شركة محددة.");
        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
        // A single UTC instant is captured and shared by both steps, so every deadline check and
        // CreatedAt stamp in a run uses the same time.
        var now = _clock.GetUtcNow().UtcDateTime;

        var autoClosed = await AutoCloseStaleSessionsAsync(company, now, ct);
        var written = await WriteMissingDaysAsync(company, now, ct);
        // A run that closed nothing and wrote nothing issues no save.
        if (autoClosed + written > 0) await _db.SaveChangesAsync(ct);
        return new RunSummary(autoClosed, written);
    }

    public record RunSummary(int AutoClosed, int DaysWritten);

    private async Task<int> AutoCloseStaleSessionsAsync(Company company, DateTime now, CancellationToken ct)
    {
        // The employee is loaded with each session because the staff notification needs the name
        // and employee number.
        var open = await _db.AttendanceSessions.Include(s => s.Employee)
            .Where(s => s.ClockOutAt == null).ToListAsync(ct);
        var closed = 0;
        foreach (var session in open)
        {
            // MaxSessionHours is clamped to 1..24, so 0 becomes 1 and 30 becomes 24. A session
            // clocked in at 08:00 with 10 hours gets a deadline of 18:00, and it is closed only
            // once now reaches that time.
            var deadline = session.ClockInAt.AddHours(Math.Clamp(session.MaxSessionHours, 1, 24));
            if (deadline > now) continue;   // still within the allowed window
            // The closing time is the scheduled end only when it falls strictly between clock-in
            // and the deadline. Otherwise the deadline is used. Example: clock-in at 08:00 with a
            // deadline of 18:00 gives 17:00 for a 17:00 end, and 18:00 for a 19:00 end or for no
            // end at all.
            var at = session.ScheduledEndUtc is { } end && end > session.ClockInAt && end < deadline
                ? end : deadline;
            AttendanceService.CloseSession(session, at, SessionStatus.AutoClosed);
            // ServerTime carries the chosen closing time, while CreatedAt carries the run time.
            _db.AttendanceEvents.Add(new AttendanceEvent
            {
                CompanyId = company.Id, SessionId = session.Id, Session = session, EmployeeId = session.EmployeeId,
                Type = AttendanceEventType.ClockOut, ServerTime = at,
                GeofenceResult = GeofenceResult.NotApplicable, Source = EventSource.System,
                Reason = "إغلاق تلقائي: لم يتم تسجيل الخروج", CreatedAt = now
            });
            await _attendance.RecomputeDayAsync(session.EmployeeId, session.BusinessDate, ct);
            _notifications.Notify(company.Id, RecipientType.Employee, session.EmployeeId,
                "missing_clock_out", "لم يتم تسجيل الخروج",
                $"تم إغلاق جلسة يوم {session.BusinessDate:yyyy-MM-dd} تلقائياً. يمكنك طلب تصحيح إذا لزم.",
                "/Employee/Requests");
            await _notifications.NotifyCompanyStaffAsync(company.Id, "missing_clock_out",
                "جلسة بدون تسجيل خروج",
                $"{session.Employee.FullName} (#{session.Employee.EmployeeNumber}) لم يسجّل الخروج ليوم {session.BusinessDate:yyyy-MM-dd}؛ تم الإغلاق تلقائياً.",
                "/Admin/Attendance/Daily", ct);
            closed++;
        }
        return closed;
    }

    private async Task<int> WriteMissingDaysAsync(Company company, DateTime now, CancellationToken ct)
    {
        var tz = TimeZones.Find(company.TimeZone);
        var today = TimeZones.LocalDate(now, tz);
        var from = today.AddDays(-LookBackDays);

        // Returns 0 early when there are no active employees, so the batch queries below never run
        // with an empty id list.
        var employees = await _db.Employees.Where(e => e.Status == EmployeeStatus.Active).ToListAsync(ct);
        if (employees.Count == 0) return 0;
        var employeeIds = employees.Select(e => e.Id).ToList();

        // Prefetches every assignment overlapping from..today. Whether it applies to a specific
        // date is decided later by IsEffectiveOn.
        var assignments = await _db.EmployeeAssignments.Include(a => a.AccessGroup).ThenInclude(g => g.Shift)
            .Include(a => a.AccessGroup).ThenInclude(g => g.Location)
            .Where(a => employeeIds.Contains(a.EmployeeId) && a.EffectiveFrom <= today
                     && (a.EffectiveTo == null || a.EffectiveTo >= from)).ToListAsync(ct);

        var existing = (await _db.AttendanceDays
                .Where(d => d.BusinessDate >= from && d.BusinessDate <= today && employeeIds.Contains(d.EmployeeId))
                .Select(d => new { d.EmployeeId, d.BusinessDate }).ToListAsync(ct))
            .Select(d => (d.EmployeeId, d.BusinessDate)).ToHashSet();
        // Any session on a date, open or closed, excludes that date here, so days tracked through
        // sessions are never overwritten by this step.
        var pending = (await _db.AttendanceSessions
                .Where(s => s.BusinessDate >= from && s.BusinessDate <= today && employeeIds.Contains(s.EmployeeId))
                .Select(s => new { s.EmployeeId, s.BusinessDate }).ToListAsync(ct))
            .Select(d => (d.EmployeeId, d.BusinessDate)).ToHashSet();
        // Holidays are not filtered by employee, so each one applies to all employees.
        var holidays = await _db.Holidays.Where(h => h.FromDate <= today && h.ToDate >= from).ToListAsync(ct);
        var leaves = await _db.Leaves.Where(l => l.Status == LeaveStatus.Approved && l.FromDate <= today
                                              && l.ToDate >= from && employeeIds.Contains(l.EmployeeId)).ToListAsync(ct);

        var written = 0;
        foreach (var employee in employees)
        {
            for (var date = from; date <= today; date = date.AddDays(1))
            {
                if (existing.Contains((employee.Id, date)) || pending.Contains((employee.Id, date))) continue;

                // If several assignments are effective on a date, the first one found is used. A
                // date with no shift is skipped and stays unwritten.
                var assignment = assignments.FirstOrDefault(a => a.EmployeeId == employee.Id && a.IsEffectiveOn(date));
                var shift = assignment?.AccessGroup?.Shift;
                if (shift is null) continue;
                // The location's time zone takes precedence over the company's time zone.
                var zone = TimeZones.Find(assignment!.AccessGroup.Location?.TimeZone ?? company.TimeZone);
                var w = ShiftWindow.For(shift, date, zone);
                // Example: for a shift ending 17:00 local, nothing is written for that date until
                // 18:00 local.
                if (now < w.EndUtc + AbsenceSettleDelay) continue;  // this zone's day is still in progress somewhere

                var hasHoliday = holidays.Any(h => h.FromDate <= date && h.ToDate >= date);
                var leave = leaves.FirstOrDefault(l => l.EmployeeId == employee.Id && l.FromDate <= date && l.ToDate >= date);
                var offDays = employee.WeeklyOffDaysOverride ?? company.WeeklyOffDays;

                // Precedence is holiday, then approved leave, then weekly off, then absent.
                // LeaveId below is still set when a leave covers a holiday date.
                var status = hasHoliday ? DayStatus.Holiday
                    : leave is not null ? DayStatus.OnLeave
                    : offDays.Contains(date.DayOfWeek) ? DayStatus.WeeklyOff
                    : DayStatus.Absent;

                _db.AttendanceDays.Add(new AttendanceDay
                {
                    CompanyId = company.Id, EmployeeId = employee.Id, BusinessDate = date, Status = status,
                    LeaveId = leave?.Id,
                    ScheduledMinutes = status == DayStatus.Absent ? (int)(w.EndUtc - w.StartUtc).TotalMinutes : 0,
                    IsFinalized = true, CreatedAt = now
                });
                // Keeps the lookup set in step with the rows staged in this run.
                existing.Add((employee.Id, date));
                written++;

                // Only absences trigger an employee notification.
                if (status == DayStatus.Absent)
                    _notifications.Notify(company.Id, RecipientType.Employee, employee.Id,
                        "absent", "تم تسجيلك غائباً", $"لم يُسجَّل لك دوام يوم {date:yyyy-MM-dd}. إن كان هناك خطأ، قدّم طلب تصحيح.",
                        "/Employee/Requests");
            }
        }

        // Logs only when at least one row was staged.
        if (written > 0) _logger.LogInformation("Company {Company}: wrote {Count} attendance day rows", company.Code, written);
        return written;
    }
}
