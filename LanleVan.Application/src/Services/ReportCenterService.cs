/*
 * Builds a report table (headers, rows and summary pairs) for the current tenant's company over a
 * date range, covering leave requests, departure requests or daily attendance records. BuildAsync
 * normalizes and bounds the range, loads the company's time zone, then loads the filtered
 * employees once into a dictionary keyed by id. Every branch then queries its own data set
 * restricted to those ids and projects each record into a row whose cells line up with its header
 * array. The static helpers format leave statuses, minutes as decimal hours and departure
 * durations, and are shared across the branches.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;

namespace LanleVan.Application.Services;

/// <summary>
/// مركز التقارير — يبني جداول تقارير الحضور والغياب والتأخير والخروج المبكر
/// والإجازات والمغادرات (رؤوس + صفوف + ملخصات) مع تطبيق الفلاتر.
/// </summary>
public class ReportCenterService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;

    public ReportCenterService(IAppDbContext db, ICurrentTenant tenant)
    {
        _db = db;
        _tenant = tenant;
    }

    /// <summary>
    /// Each read throws a forbidden error when the tenant has no company, so BuildAsync fails
    /// before touching any data; it is read once into a local.
    /// </summary>
    private Guid CompanyId => _tenant.CompanyId ?? throw DomainException.Forbidden("لا توجد شركة محددة.");

    /// <summary>يبني جدول التقرير (رؤوس معرّبة + صفوف + ملخصات) مع تطبيق الفلاتر.</summary>
    public async Task<ReportTable> BuildAsync(
        ReportKind kind,
        DateOnly from,
        DateOnly to,
        Guid? departmentId,
        Guid? employeeId,
        CancellationToken ct)
    {
        // A reversed range is swapped rather than rejected, so 10 Mar to 1 Mar becomes 1 Mar to 10
        // Mar.
        if (to < from)
        {
            (from, to) = (to, from);
        }

        // The check is on the DayNumber difference, so 1 Jan 2024 to 1 Jan 2025 (difference 366,
        // 367 days inclusive) still passes, while one more day is rejected.
        if (to.DayNumber - from.DayNumber > 366)
        {
            throw DomainException.Validation("أقصى فترة للتقرير سنة واحدة.");
        }

        var companyId = CompanyId;
        // FirstAsync throws when the company row does not exist.
        var company = await _db.Companies.AsNoTracking().FirstAsync(c => c.Id == companyId, ct);
        var tz = TimeZones.Find(company.TimeZone);

        // Converts a UTC stamp to company-local "HH:mm" and yields an empty cell when there is no
        // stamp.
        string LocalTime(DateTime? utc) => utc.HasValue ? TimeZones.ToLocal(utc.Value, tz).ToString("HH:mm") : "";

        // تحديد نطاق الموظفين (القسم / الموظف) ثم جلب بياناتهم دفعة واحدة.
        IQueryable<Employee> emps = _db.Employees.AsNoTracking().Include(e => e.Department);
        // Both filters combine with AND, so an employee outside the given department yields an
        // empty employee set.
        if (departmentId is { } d)
        {
            emps = emps.Where(e => e.DepartmentId == d);
        }

        if (employeeId is { } eid)
        {
            emps = emps.Where(e => e.Id == eid);
        }

        // The dictionary serves every later row lookup of name, number and department, and its
        // keys become the id filter; with no matching employees, every later query returns
        // nothing.
        var employees = await emps.OrderBy(e => e.EmployeeNumber).ToDictionaryAsync(e => e.Id, ct);
        var ids = employees.Keys.ToList();

        if (kind == ReportKind.Leaves)
        {
            // Selects any leave overlapping the range: it starts on or before `to` and ends on or
            // after `from`.
            var leaves = await _db.Leaves.AsNoTracking().Include(l => l.LeaveType)
                .Where(l => ids.Contains(l.EmployeeId)
                            && l.FromDate <= to
                            && l.ToDate >= from)
                .OrderBy(l => l.FromDate)
                .ToListAsync(ct);
            var rows = leaves.Select(l =>
            {
                var emp = employees[l.EmployeeId];
                // Days are clipped to the range while the From/To cells show the full leave; a
                // leave of 28 Feb–5 Mar in a 1–31 Mar report gives f = 1 Mar, t = 5 Mar, so 5
                // days.
                var f = l.FromDate < from ? from : l.FromDate;
                var t = l.ToDate > to ? to : l.ToDate;
                return new List<object?>
                {
                    emp.EmployeeNumber, emp.FullName, emp.Department?.Name, l.LeaveType.Name,
                    l.LeaveType.IsPaid ? "مدفوعة" : "غير مدفوعة", l.FromDate.ToString("yyyy-MM-dd"),
                    l.ToDate.ToString("yyyy-MM-dd"), t.DayNumber - f.DayNumber + 1,
                    LeaveLabel(l.Status), l.ReviewedByName, l.Note
                };
            }).ToList();
            // Repeats the same clipping but counts only approved leaves, so pending or rejected
            // days are excluded from this total.
            var approvedDays = leaves.Where(l => l.Status == LeaveStatus.Approved)
                .Sum(l => (l.ToDate > to ? to : l.ToDate).DayNumber - (l.FromDate < from ? from : l.FromDate).DayNumber + 1);
            return new ReportTable(kind, "تقرير الإجازات", from, to,
                Headers: ["رقم الموظف", "الاسم", "القسم", "نوع الإجازة", "مدفوعة", "من", "إلى", "الأيام ضمن الفترة", "الحالة", "تمت المراجعة بواسطة", "ملاحظة"],
                Rows: rows,
                Summaries: [("عدد الطلبات", leaves.Count.ToString()),
                    ("أيام الإجازات المعتمدة", approvedDays.ToString()),
                    ("طلبات معلّقة", leaves.Count(l => l.Status == LeaveStatus.Pending).ToString())]);
        }

        if (kind == ReportKind.Departures)
        {
            // Date bounds are inclusive, and rows are ordered by date, then by start time within a
            // day.
            var deps = await _db.Departures.AsNoTracking()
                .Where(x => ids.Contains(x.EmployeeId) && x.Date >= from && x.Date <= to)
                .OrderBy(x => x.Date).ThenBy(x => x.FromUtc)
                .ToListAsync(ct);
            var rows = deps.Select(x =>
            {
                var emp = employees[x.EmployeeId];
                return new List<object?>
                {
                    x.Date.ToString("yyyy-MM-dd"), emp.EmployeeNumber, emp.FullName, emp.Department?.Name,
                    x.FromTime.ToString("HH:mm"), x.ToTime.ToString("HH:mm"), DepartureMinutes(x),
                    LeaveLabel(x.Status), x.ReviewedByName, x.Reason
                };
            }).ToList();
            // Approved departures feed both the count and the hours summary; hours come from the
            // UTC span, not from the displayed local times.
            var approved = deps.Where(x => x.Status == LeaveStatus.Approved).ToList();
            return new ReportTable(kind, "تقرير المغادرات", from, to,
                Headers: ["التاريخ", "رقم الموظف", "الاسم", "القسم", "من الساعة", "إلى الساعة", "المدة (د)", "الحالة", "تمت المراجعة بواسطة", "السبب"],
                Rows: rows,
                Summaries: [("عدد الطلبات", deps.Count.ToString()),
                    ("المغادرات المعتمدة", approved.Count.ToString()),
                    ("ساعات المغادرات المعتمدة", MinutesToHoursText(approved.Sum(DepartureMinutes))),
                    ("طلبات معلّقة", deps.Count(x => x.Status == LeaveStatus.Pending).ToString())]);
        }

        var q = _db.AttendanceDays.AsNoTracking()
            .Where(x => ids.Contains(x.EmployeeId) && x.BusinessDate >= from && x.BusinessDate <= to);
        // Narrows attendance days by report kind; any other kind keeps every day in the range.
        q = kind switch
        {
            ReportKind.Attendance => q.Where(x => x.Status == DayStatus.Present || x.Status == DayStatus.OpenShift),
            ReportKind.Absence => q.Where(x => x.Status == DayStatus.Absent),
            ReportKind.Late => q.Where(x => x.LateMinutes > 0),
            ReportKind.EarlyLeave => q.Where(x => x.EarlyLeaveMinutes > 0),
            _ => q
        };

        var rowsData = await q.OrderBy(x => x.BusinessDate)
            .ToListAsync(ct);
        // The in-memory re-sort adds employee number as a tiebreak within each date, since that
        // number lives in the employee dictionary rather than on the attendance row.
        rowsData = rowsData.OrderBy(x => x.BusinessDate).ThenBy(x => employees[x.EmployeeId].EmployeeNumber).ToList();

        var title = kind switch
        {
            ReportKind.Attendance => "تقرير الحضور",
            ReportKind.Absence => "تقرير الغياب",
            ReportKind.Late => "تقرير التأخير",
            ReportKind.EarlyLeave => "تقرير الخروج المبكر",
            _ => "التقرير الكامل"
        };

        if (kind == ReportKind.Absence)
        {
            var absenceRows = rowsData.Select(x =>
            {
                var emp = employees[x.EmployeeId];
                return new List<object?>
                {
                    x.BusinessDate.ToString("yyyy-MM-dd"), emp.EmployeeNumber, emp.FullName, emp.Department?.Name,
                    emp.JobTitle, emp.Phone
                };
            }).ToList();
            // Groups absence days per employee and keeps the three with the most days;
            // LINQ-to-objects ordering is stable, so ties keep first-appearance order.
            var topAbsentees = rowsData
                .GroupBy(x => x.EmployeeId)
                .OrderByDescending(g => g.Count())
                .Take(3)
                .Select(g => $"{employees[g.Key].FullName} ({g.Count()})");
            return new ReportTable(kind, title, from, to,
                Headers: ["التاريخ", "رقم الموظف", "الاسم", "القسم", "المسمى الوظيفي", "الهاتف"],
                Rows: absenceRows,
                Summaries: [("أيام الغياب", rowsData.Count.ToString()),
                    ("عدد الموظفين الغائبين", rowsData.Select(x => x.EmployeeId).Distinct().Count().ToString()),
                    ("الأكثر غياباً", string.Join("، ", topAbsentees))]);
        }

        // Rows for the attendance, late, early-leave and full reports, with clock times shown in
        // the company's local zone.
        var tableRows = rowsData.Select(x =>
        {
            var emp = employees[x.EmployeeId];
            return new List<object?>
            {
                x.BusinessDate.ToString("yyyy-MM-dd"), emp.EmployeeNumber, emp.FullName, emp.Department?.Name,
                ReportService.StatusLabel(x.Status), LocalTime(x.FirstClockInAt), LocalTime(x.LastClockOutAt),
                MinutesToHoursText(x.WorkedMinutes), x.BreakMinutes, x.LateMinutes, x.EarlyLeaveMinutes,
                x.HasGeofenceViolation ? "نعم" : "", x.HasManualEdit ? "نعم" : "",
                x.HasOfflineEvent ? "نعم" : "", x.DeviceLabel
            };
        }).ToList();

        // Summaries count only the filtered rows, so in a Late report the attendance-day and
        // absence counts cover late days only.
        var summaries = new List<(string, string)>
        {
            ("عدد السجلات", rowsData.Count.ToString()),
            ("أيام الحضور", rowsData.Count(x => x.Status == DayStatus.Present || x.Status == DayStatus.OpenShift).ToString()),
            ("أيام الغياب", rowsData.Count(x => x.Status == DayStatus.Absent).ToString()),
            ("مرات التأخير", rowsData.Count(x => x.LateMinutes > 0).ToString()),
            ("مجموع التأخير (د)", rowsData.Sum(x => x.LateMinutes).ToString()),
            ("مرات الخروج المبكر", rowsData.Count(x => x.EarlyLeaveMinutes > 0).ToString()),
            ("مجموع الخروج المبكر (د)", rowsData.Sum(x => x.EarlyLeaveMinutes).ToString()),
            ("مجموع ساعات العمل", MinutesToHoursText(rowsData.Sum(x => x.WorkedMinutes)))
        };

        return new ReportTable(kind, title, from, to,
            Headers: ["التاريخ", "رقم الموظف", "الاسم", "القسم", "الحالة", "دخول", "خروج", "ساعات العمل", "استراحة (د)", "تأخير (د)", "خروج مبكر (د)", "مخالفة موقع", "تعديل يدوي", "دون اتصال", "الجهاز"],
            Rows: tableRows, Summaries: summaries);
    }

    /// <summary>
    /// Any status outside the four known ones falls back to its enum name.
    /// </summary>
    private static string LeaveLabel(LeaveStatus s) => s switch
    {
        LeaveStatus.Pending => "معلّقة",
        LeaveStatus.Approved => "معتمدة",
        LeaveStatus.Rejected => "مرفوضة",
        LeaveStatus.Cancelled => "ملغاة",
        _ => s.ToString()
    };

    /// <summary>
    /// Formats with invariant culture to two decimals: 90 gives "1.50", 125 gives "2.08".
    /// </summary>
    internal static string MinutesToHoursText(int minutes) => (minutes / 60.0).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Math.Round uses banker's rounding by default, so a 30.5-minute span becomes 30 and 31.5
    /// becomes 32.
    /// </summary>
    internal static int DepartureMinutes(Departure x) => (int)Math.Round((x.ToUtc - x.FromUtc).TotalMinutes);
}
