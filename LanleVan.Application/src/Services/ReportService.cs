/*
 * Builds attendance reports for the current tenant's company from settled day records, sessions,
 * events, assignments, holidays and leaves. Every query is read-only. Daily and monthly reports
 * start from the same list of active employees. Each method loads whole sets once and then matches
 * rows per employee in memory.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>Attendance read models: the day's rows, the month's totals and the violations.</summary>
public class ReportService
{
    /// <summary>
    /// The data context that every report query reads from.
    /// </summary>
    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    private readonly TimeProvider _clock;

    public ReportService(IAppDbContext db, ICurrentTenant tenant, TimeProvider clock)
    {
        _db = db; _tenant = tenant; _clock = clock;
    }

    /// <summary>
    /// Every report needs a tenant. Without one, this property throws a Forbidden domain error.
    /// </summary>
    private Guid CompanyId => _tenant.CompanyId ?? throw DomainException.Forbidden("لا توجد شركة محددة.");
    /// <summary>
    /// Reads the current time in UTC from the injected clock.
    /// </summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// One row per active employee. Without a day record the status is OpenShift with an open
    /// session, else derived like the day closer: holiday, approved leave, weekly off, otherwise
    /// Absent (on the live day that means "not clocked in yet").
    /// </summary>
    public async Task<List<DailyRow>> DailyAsync(DateOnly date, Guid? departmentId, CancellationToken ct)
    {
        // FirstAsync throws if the tenant's company row is missing. The company supplies the time
        // zone and the default weekly off days.
        var company = await _db.Companies.AsNoTracking().FirstAsync(c => c.Id == CompanyId, ct);
        // The report is "live" only when the date equals today in the company's own time zone.
        var isLive = date == TimeZones.LocalDate(Now, TimeZones.Find(company.TimeZone));
        var employees = await Employees(departmentId).ToListAsync(ct);
        // Sessions are sorted by clock-in time, so the first match per employee is that day's
        // earliest session.
        var sessions = await _db.AttendanceSessions.AsNoTracking().Where(s => s.BusinessDate == date)
            .OrderBy(s => s.ClockInAt).ToListAsync(ct);
        var days = await _db.AttendanceDays.AsNoTracking().Where(d => d.BusinessDate == date).ToListAsync(ct);
        // Loads assignments in force on the date, where a null EffectiveTo means open-ended. The
        // newest EffectiveFrom comes first, so the first match is the latest-starting assignment.
        var shifts = await _db.EmployeeAssignments.AsNoTracking().Include(a => a.AccessGroup).ThenInclude(g => g.Shift)
            .Where(a => a.EffectiveFrom <= date && (a.EffectiveTo == null || a.EffectiveTo >= date))
            .OrderByDescending(a => a.EffectiveFrom).Select(a => new { a.EmployeeId, a.AccessGroup.Shift.Name }).ToListAsync(ct);
        // A holiday covering the date, with inclusive bounds, applies to every employee.
        var holiday = await _db.Holidays.AnyAsync(h => h.FromDate <= date && h.ToDate >= date, ct);
        // Only approved leaves count. The employee ids go into a set for fast lookups per row.
        var onLeave = (await _db.Leaves.Where(l => l.Status == LeaveStatus.Approved && l.FromDate <= date && l.ToDate >= date)
            .Select(l => l.EmployeeId).ToListAsync(ct)).ToHashSet();

        return employees.Select(e =>
        {
            var day = days.FirstOrDefault(d => d.EmployeeId == e.Id);
            var open = sessions.FirstOrDefault(s => s.EmployeeId == e.Id && s.IsOpen);
            // Takes the shift name from the earliest session. When there is no session, or the
            // session has no ShiftName, it falls back to the assignment's shift.
            var shift = sessions.FirstOrDefault(s => s.EmployeeId == e.Id)?.ShiftName ?? shifts.FirstOrDefault(a => a.EmployeeId == e.Id)?.Name;
            // A stored day record always wins. Otherwise the checks run in a fixed order: an open
            // session, then a holiday, then leave, then weekly off, and finally Absent. A holiday
            // therefore beats approved leave.
            var status = day?.Status ?? (open != null ? DayStatus.OpenShift
                : holiday ? DayStatus.Holiday
                : onLeave.Contains(e.Id) ? DayStatus.OnLeave
                : (e.WeeklyOffDaysOverride ?? company.WeeklyOffDays).Contains(date.DayOfWeek) ? DayStatus.WeeklyOff
                : DayStatus.Absent);
            // An employee without a department gets an empty department name, and a missing shift
            // gives an empty shift.
            return new DailyRow(e, e.Department?.Name ?? "", shift ?? "", day, open, status, isLive);
        }).ToList();
    }

    /// <summary>
    /// A month's totals per active employee: present counts days worked (present, partial, open or
    /// missing clock-out), missing clock-outs, violations and manual edits count sessions.
    /// </summary>
    public async Task<List<MonthlyRow>> MonthlyAsync(int year, int month, Guid? departmentId, CancellationToken ct)
    {
        // Rejects years outside 2000–2100 and months outside 1–12 before any query runs.
        if (year is < 2000 or > 2100 || month is < 1 or > 12) throw DomainException.Validation("الشهر غير صالح.");
        var from = new DateOnly(year, month, 1);
        // Finds the last day of the month. For February 2024, the first day plus one month is
        // March 1, and one day less gives February 29.
        var to = from.AddMonths(1).AddDays(-1);
        var employees = await Employees(departmentId).ToListAsync(ct);
        var days = await _db.AttendanceDays.AsNoTracking().Where(d => d.BusinessDate >= from && d.BusinessDate <= to).ToListAsync(ct);
        // Only four session fields are projected, because the totals need nothing else.
        var sessions = await _db.AttendanceSessions.AsNoTracking().Where(s => s.BusinessDate >= from && s.BusinessDate <= to)
            .Select(s => new { s.EmployeeId, s.Status, s.HasGeofenceViolation, s.HasManualEdit }).ToListAsync(ct);

        return employees.Select(e =>
        {
            var d = days.Where(x => x.EmployeeId == e.Id).ToList();
            var s = sessions.Where(x => x.EmployeeId == e.Id).ToList();
            // Counts only stored day records. A day with no record adds nothing to any total,
            // including Absent.
            int Days(params DayStatus[] statuses) => d.Count(x => statuses.Contains(x.Status));
            return new MonthlyRow(e, e.Department?.Name ?? "",
                Days(DayStatus.Present, DayStatus.Partial, DayStatus.OpenShift, DayStatus.MissingClockOut),
                Days(DayStatus.Absent), Days(DayStatus.OnLeave), Days(DayStatus.Holiday), Days(DayStatus.WeeklyOff),
                s.Count(x => x.Status == SessionStatus.AutoClosed),
                d.Count(x => x.LateMinutes > 0), d.Sum(x => x.LateMinutes), d.Sum(x => x.WorkedMinutes),
                s.Count(x => x.HasGeofenceViolation), s.Count(x => x.HasManualEdit));
        }).ToList();
    }

    /// <summary>Every clock event outside the fence in the period (bounds inclusive, either order).</summary>
    public async Task<List<ViolationRow>> ViolationsAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Swaps reversed bounds, so the inclusive range works in either order.
        if (to < from) (from, to) = (to, from);
        // Loads events judged Outside whose session's business date is in range, oldest server
        // time first. Each event includes its session and employee for the row.
        var events = await _db.AttendanceEvents.AsNoTracking().Include(e => e.Session).ThenInclude(s => s.Employee)
            .Where(e => e.GeofenceResult == GeofenceResult.Outside && e.Session.BusinessDate >= from && e.Session.BusinessDate <= to)
            .OrderBy(e => e.ServerTime).ToListAsync(ct);
        return events.Select(e => new ViolationRow(e.Session, e, e.Session.Employee)).ToList();
    }

    /// <summary>
    /// Keeps active employees only, optionally filtered to one department and sorted by employee
    /// number. The department is included for the name column.
    /// </summary>
    private IQueryable<Employee> Employees(Guid? departmentId) =>
        _db.Employees.AsNoTracking().Include(e => e.Department)
            .Where(e => e.Status == EmployeeStatus.Active && (departmentId == null || e.DepartmentId == departmentId))
            .OrderBy(e => e.EmployeeNumber);

    /// <summary>
    /// Statuses without an Arabic label fall back to the enum name.
    /// </summary>
    public static string StatusLabel(DayStatus status) => status switch
    {
        DayStatus.Present => "حاضر",
        DayStatus.Partial => "حضور جزئي",
        DayStatus.Absent => "غائب",
        DayStatus.OnLeave => "إجازة",
        DayStatus.Holiday => "عطلة رسمية",
        DayStatus.WeeklyOff => "عطلة أسبوعية",
        DayStatus.OpenShift => "داخل الدوام",
        DayStatus.MissingClockOut => "بدون تسجيل خروج",
        _ => status.ToString()
    };
}
