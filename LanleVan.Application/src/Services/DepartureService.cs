/*
 * Creates, reviews, cancels and lists departures, which let an employee leave for part of a day.
 * Employee requests and admin entries both go through BuildAsync, which checks the reason and the
 * times, converts the local times to UTC with the company time zone, and rejects overlaps with
 * approved leave or with other departures. Once a change that can affect approved departures is
 * saved, ReapplyAsync has AttendanceService recompute that employee's day. Each change is
 * audit-logged and triggers notifications before it is saved.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// Permission to leave for part of a day. An employee may request one ("Pending") that an admin reviews;
/// a manual one by an admin is registered as "Approved" directly.
public class DepartureService
{
    /// <summary>
    /// BuildAsync compares this against the UTC span, so exactly 12 hours passes and 12.5 hours is
    /// rejected.
    /// </summary>
    private const int MaxHours = 12;
    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    private readonly ICurrentActor _actor;
    private readonly NotificationService _notifications;
    private readonly AttendanceService _attendance;
    private readonly AuditService _audit;
    private readonly TimeProvider _clock;

    public DepartureService(IAppDbContext db, ICurrentTenant tenant, ICurrentActor actor, NotificationService notifications, AttendanceService attendance, AuditService audit, TimeProvider clock)
    {
        _db = db; _tenant = tenant; _actor = actor; _notifications = notifications; _attendance = attendance; _audit = audit; _clock = clock;
    }

    /// <summary>
    /// Throws Forbidden when there is no current company, so every method that builds or notifies
    /// fails before doing any work.
    /// </summary>
    private Guid CompanyId => _tenant.CompanyId ?? throw DomainException.Forbidden("لا توجد شركة محددة.");

    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    public Task<List<Departure>> ListAsync(DateOnly from, DateOnly to, Guid? employeeId, LeaveStatus? status, CancellationToken ct)
    {
        // Both date bounds are inclusive; if from is later than to, the result is empty.
        var q = _db.Departures.Include(d => d.Employee).Where(d => d.Date >= from && d.Date <= to);
        if (employeeId is { } e) q = q.Where(d => d.EmployeeId == e);
        if (status is { } s) q = q.Where(d => d.Status == s);
        return q.OrderByDescending(d => d.Date).ThenByDescending(d => d.FromUtc).ToListAsync(ct);
    }

    // Employee request — always Pending; an admin reviews it afterwards.
    public async Task<Departure> RequestAsync(Guid employeeId, DateOnly date, TimeOnly from, TimeOnly to, string? reason, CancellationToken ct)
    {
        // Employee requests pass limitDates true, so the 30-day-back and 90-day-ahead window
        // applies only here.
        var d = await BuildAsync(employeeId, date, from, to, reason, LeaveStatus.Pending, limitDates: true, ct);
        d.RequestedByEmployeeId = employeeId;
        _db.Departures.Add(d);
        _audit.Log("departure.request", "Departure", d.Id, null, new { employeeId, date, from, to });
        var emp = d.Employee;
        await _notifications.NotifyRequestRecipientsAsync(CompanyId, emp, "departure_request", "طلب مغادرة",
            $"{emp.FullName} (#{emp.EmployeeNumber}) طلب مغادرة يوم {date:yyyy-MM-dd} من {Hm(from)} إلى {Hm(to)}.", "/Admin/Departures?status=Pending", "/Employee/Team", ct, "Departure", d.Id);
        await _db.SaveChangesAsync(ct);
        return d;
    }

    // Manual by an admin — valid right away, so it takes effect as soon as it's saved.
    public async Task<Departure> CreateAsync(Guid employeeId, DateOnly date, TimeOnly from, TimeOnly to, string? reason, CancellationToken ct)
    {
        var d = await BuildAsync(employeeId, date, from, to, reason, LeaveStatus.Approved, limitDates: false, ct);
        d.ReviewedAt = Now;
        d.ReviewedByUserId = _actor.Id;
        d.ReviewedByName = _actor.Name;
        d.ReviewedByActor = _actor.Type;
        _db.Departures.Add(d);
        _audit.Log("departure.create", "Departure", d.Id, null, new { employeeId, date, from, to });
        _notifications.Notify(CompanyId, RecipientType.Employee, employeeId, "departure_added", "تم تسجيل مغادرة", $"تم تسجيل مغادرة لك يوم {date:yyyy-MM-dd} من {Hm(from)} إلى {Hm(to)}.", "/Employee/Requests");
        await _db.SaveChangesAsync(ct);
        // This runs after the save, so the new approved departure is already stored when
        // attendance recomputes the day.
        await ReapplyAsync(d, ct);
        return d;
    }

    public async Task ReviewAsync(Guid id, bool approve, string? note, CancellationToken ct)
    {
        var d = await _db.Departures.FirstOrDefaultAsync(l => l.Id == id, ct) ?? throw DomainException.NotFound("المغادرة");
        // Only Pending departures can be reviewed, so a second review of the same request fails
        // with a conflict.
        if (d.Status != LeaveStatus.Pending) throw DomainException.Conflict("validation", "هذا الطلب تمت مراجعته بالفعل.");
        d.Status = approve ? LeaveStatus.Approved : LeaveStatus.Rejected;
        // A blank note becomes null, and the employee's message then leaves out the note.
        d.ReviewNote = Trim(note, 300);
        d.ReviewedAt = Now; d.ReviewedByUserId = _actor.Id; d.ReviewedByName = _actor.Name; d.ReviewedByActor = _actor.Type;
        _audit.Log("departure.review."+(approve ? "approve" : "deny"), "Departure", d.Id, null, d.Status.ToString());
        await _db.SaveChangesAsync(ct);
        await _notifications.MarkHandledAsync("Departure", d.Id, _actor.Name, ct);
        var verdict = approve ? "موافقة" : "رفض";
        _notifications.Notify(CompanyId, RecipientType.Employee, d.EmployeeId, approve ? "departure_approved" : "departure_denied", $"{verdict} على طلب المغادرة", $"تم {verdict} طلب المغادرة يوم {d.Date:yyyy-MM-dd}." + (d.ReviewNote is null ? "" : $" الملاحظة: {d.ReviewNote}"), "/Employee/Requests");
        await _db.SaveChangesAsync(ct);
        // This runs after a rejection as well as after an approval.
        await ReapplyAsync(d, ct);
    }

    public async Task CancelAsync(Guid id, CancellationToken ct)
    {
        var d = await _db.Departures.FirstOrDefaultAsync(l => l.Id == id, ct) ?? throw DomainException.NotFound("المغادرة");
        // Cancelling twice is a no-op rather than an error.
        if (d.Status == LeaveStatus.Cancelled) return;
        // Employees may cancel only their own Pending requests, while other actors can cancel
        // approved or rejected departures too.
        if (_actor.Type == ActorType.Employee && (d.EmployeeId != _actor.Id || d.Status != LeaveStatus.Pending))
            throw DomainException.Forbidden("غير مصرح لك بهذا الإجراء.");
        var wasApproved = d.Status == LeaveStatus.Approved;
        d.Status = LeaveStatus.Cancelled; d.UpdatedAt = Now;
        _audit.Log("departure.cancel", "Departure", d.Id);
        await _db.SaveChangesAsync(ct);
        await _notifications.MarkHandledAsync("Departure", d.Id, _actor.Name, ct);
        // This runs only when the departure was Approved before cancelling.
        if (wasApproved) await ReapplyAsync(d, ct);
    }

    // Validations + computes FromUtc/ToUtc from the company time zone (an end before its start ⇒ it crosses midnight).
    private async Task<Departure> BuildAsync(Guid employeeId, DateOnly date, TimeOnly from, TimeOnly to, string? reason, LeaveStatus status, bool limitDates, CancellationToken ct)
    {
        var trimmedReason = Trim(reason, 500);
        // The reason is checked after trimming, so "  ab " fails and anything of three or more
        // characters passes.
        if (trimmedReason is null || trimmedReason.Length < 3) throw DomainException.Validation("اكتب سبب المغادرة.");
        // When to is before from, the end is read as the next day, so equal times would be
        // ambiguous and are refused.
        if (from == to) throw DomainException.Validation("وقت نهاية المغادرة يجب أن يختلف عن وقت بدايتها.");
        var employee = await _db.Employees.FirstOrDefaultAsync(e => e.Id == employeeId, ct) ?? throw DomainException.NotFound("الموظف");
        var company = await _db.Companies.FirstAsync(c => c.Id == CompanyId, ct);
        var tz = TimeZones.Find(company.TimeZone);
        if (limitDates)
        {
            // The date is what counts — the employee may pick an earlier time that day or a time that
            // has already passed (they may've forgotten to record it), down to a month back.
            var today = TimeZones.LocalDate(Now, tz);
            // The window is relative to today's date in the company time zone, and both ends are
            // allowed.
            if (date < today.AddDays(-30) || date > today.AddDays(90)) throw DomainException.Validation("تاريخ المغادرة خارج الفترة المسموح بها.");
        }
        var fromUtc = TimeZones.ToUtc(date, from, tz);
        // For example, 22:00 to 02:00 puts the end on the next day, which gives a 4-hour
        // departure.
        var toUtc = TimeZones.ToUtc(to < from ? date.AddDays(1) : date, to, tz);
        // The span is measured in UTC, so 08:00 to 07:00 gives 23 hours and is rejected.
        if ((toUtc - fromUtc).TotalHours > MaxHours) throw DomainException.Validation($"مدة المغادرة لا يمكن أن تتجاوز {MaxHours} ساعة.");
        // Only approved leave covering the date blocks a departure; pending leave does not.
        if (await _db.Leaves.AnyAsync(l => l.EmployeeId == employeeId && l.Status == LeaveStatus.Approved && l.FromDate <= date && l.ToDate >= date, ct))
            throw DomainException.Conflict("overlap", "توجد إجازة موافق عليها في هذا اليوم.");
        await EnsureNoOverlapAsync(employeeId, fromUtc, toUtc, null, ct);
        return new Departure { CompanyId = CompanyId, EmployeeId = employeeId, Employee = employee, Date = date, FromTime = from, ToTime = to, FromUtc = fromUtc, ToUtc = toUtc, Reason = trimmedReason, Status = status, CreatedAt = Now };
    }

    private async Task EnsureNoOverlapAsync(Guid employeeId, DateTime fromUtc, DateTime toUtc, Guid? excludeId, CancellationToken ct)
    {
        // Intervals are treated as half-open, so a departure ending at 10:00 and another starting
        // at 10:00 do not overlap. Pending departures block as well as approved ones. A null
        // excludeId matches every row.
        if (await _db.Departures.AnyAsync(d => d.EmployeeId == employeeId && d.Id != excludeId && (d.Status == LeaveStatus.Approved || d.Status == LeaveStatus.Pending) && d.FromUtc < toUtc && d.ToUtc > fromUtc, ct))
            throw DomainException.Conflict("overlap", "تتداخل المغادرة مع مغادرة أخرى مسجلة أو معلّقة.");
    }

    // Hour deductions are recomputed for that employee and day.
    private async Task ReapplyAsync(Departure departure, CancellationToken ct)
    {
        // Recomputes only for departure.Date, even when the departure runs past midnight.
        await _attendance.ApplyDeparturesAsync(departure.EmployeeId, departure.Date, ct);
        await _db.SaveChangesAsync(ct);
    }

    private static string Hm(TimeOnly t) => t.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Whitespace-only input becomes null; longer text is cut after trimming, so a 600-character
    /// reason keeps its first 500.
    /// </summary>
    private static string? Trim(string? s, int max) => string.IsNullOrWhiteSpace(s) ? null : (s.Trim() is { Length: > 0 } v ? (v.Length <= max ? v : v[..max]) : null);
}
