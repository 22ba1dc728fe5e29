/*
 * Applies manual attendance corrections to one employee's business day and runs the employee
 * correction-request workflow that leads into them. ApplyAsync is the session-editing path used by
 * the other methods here: it validates the times, finds or builds the day's session, records
 * clock-in and optional clock-out events, recomputes departures, audits, notifies the employee and
 * saves. ForceCloseAsync and request approval both go through ApplyAsync. SubmitRequestAsync
 * creates pending requests, which ReviewRequestAsync later approves or rejects. The company scope
 * comes from the current tenant, the reviewer and creator details come from the current actor, and
 * timestamps come from the injected clock in UTC.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>Manager corrections and employee correction requests.</summary>
public class CorrectionService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    private readonly ICurrentActor _actor;
    private readonly AttendanceService _attendance;
    private readonly NotificationService _notifications;
    private readonly AuditService _audit;
    private readonly TimeProvider _clock;

    public CorrectionService(IAppDbContext db, ICurrentTenant tenant, ICurrentActor actor,
        AttendanceService attendance, NotificationService notifications, AuditService audit, TimeProvider clock)
    { _db = db; _tenant = tenant; _actor = actor; _attendance = attendance; _notifications = notifications; _audit = audit; _clock = clock; }

    /// <summary>
    /// Evaluated on every read, so each use throws Forbidden if the tenant has no company rather
    /// than caching a value.
    /// </summary>
    private Guid CompanyId => _tenant.CompanyId ?? throw DomainException.Forbidden("لا توجد شركة محددة.");
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>Creates/updates a day's session + marks the day corrected. Reason mandatory (audit inside).</summary>
    public async Task<AttendanceSession> ApplyAsync(ManualCorrection input, EventSource source, CancellationToken ct)
    {
        // The reason is trimmed before its length is checked, so "  ab " counts as 2 characters
        // and is rejected.
        if (string.IsNullOrWhiteSpace(input.Reason) || input.Reason.Trim().Length < 3)
            throw DomainException.Validation("سبب التعديل مطلوب.");
        // Clock-out is optional; when it is given, a time equal to clock-in is also rejected.
        if (input.ClockOutUtc is { } chkOut && chkOut <= input.ClockInUtc)
            throw DomainException.Validation("وقت الخروج يجب أن يكون بعد وقت الدخول.");
        // For example, clock-in at 08:00 and clock-out at 08:30 the next day is 24.5 hours and is
        // rejected, while exactly 24 hours passes.
        if (input.ClockOutUtc is { } chkOut2 && (chkOut2 - input.ClockInUtc).TotalHours > 24)
            throw DomainException.Validation("مدة الجلسة لا يمكن أن تتجاوز 24 ساعة.");
        var now = Now;
        // Only clock-in is compared with the current time, and it may be up to five minutes past
        // it.
        if (input.ClockInUtc > now.AddMinutes(5))
            throw DomainException.Validation("لا يمكن تسجيل دخول في المستقبل.");
        var employee = await _db.Employees.FirstOrDefaultAsync(e => e.Id == input.EmployeeId, ct)
            ?? throw DomainException.NotFound("الموظف");
        // FirstAsync throws if the tenant's company row is missing; the time zone read later falls
        // back to this company when there is no location.
        var company = await _db.Companies.Include(c => c.Plan).FirstAsync(c => c.Id == CompanyId, ct);
        var reason = input.Reason.Trim();

        // The session whose clock-in is the given one is corrected (ForceCloseAsync passes its own),
        // otherwise the earliest of the business date; any other sessions of the day are left unchanged.
        var session = await _db.AttendanceSessions
            .Where(s => s.EmployeeId == employee.Id && s.BusinessDate == input.BusinessDate)
            .OrderBy(s => s.ClockInAt != input.ClockInUtc).ThenBy(s => s.ClockInAt).FirstOrDefaultAsync(ct);

        // Stays null for a newly built session, so the audit entry then has no before-state.
        object? snap = null;
        if (session == null)
        {
            // Checks open sessions on any date, not only this business date; a new closed session
            // is still allowed while another one is open.
            var hadOpen = await _db.AttendanceSessions.AnyAsync(s => s.EmployeeId == employee.Id && s.ClockOutAt == null, ct);
            if (hadOpen && input.ClockOutUtc == null)
                throw DomainException.Conflict("open_session", "لدى الموظف جلسة مفتوحة أخرى؛ لا يمكن إنشاء جلسة مفتوحة ثانية.");
            session = await BuildSessionFromScheduleAsync(employee, company, input.BusinessDate, input.ClockInUtc, now, ct);
            _db.AttendanceSessions.Add(session);
        }
        else
        {
            // Captured before any field changes so the audit records the values that existed
            // before the correction.
            snap = new { session.ClockInAt, session.ClockOutAt, session.Status, session.WorkedMinutes };
            if (input.ClockOutUtc == null && session.ClockOutAt != null)
                throw DomainException.Validation("لا يمكن إعادة فتح جلسة مغلقة؛ أدخل وقت الخروج.");
            // When ForceCloseAsync passes the session's own clock-in, this assignment leaves the
            // value unchanged.
            session.ClockInAt = input.ClockInUtc;
        }
        session.HasManualEdit = true;
        session.UpdatedAt = now;

        // A clock-in event is added on every correction, even when the time is unchanged. The
        // Session navigation is set alongside SessionId so the event stays linked to a session
        // that has only just been added.
        _db.AttendanceEvents.Add(new AttendanceEvent
        {
            CompanyId = CompanyId, SessionId = session.Id, Session = session, EmployeeId = employee.Id, Type = AttendanceEventType.ClockIn,
            ServerTime = input.ClockInUtc, GeofenceResult = GeofenceResult.NotApplicable,
            Source = source, CreatedByUserId = _actor.Id, Reason = reason,
            IpAddress = _actor.IpAddress, CreatedAt = now,
        });
        if (input.ClockOutUtc is { } outUtc)
        {
            // Closing goes through the shared AttendanceService helper with Completed status
            // rather than setting the fields here.
            AttendanceService.CloseSession(session, outUtc, SessionStatus.Completed);
            _db.AttendanceEvents.Add(new AttendanceEvent
            {
                CompanyId = CompanyId, SessionId = session.Id, Session = session, EmployeeId = employee.Id, Type = AttendanceEventType.ClockOut,
                ServerTime = outUtc, GeofenceResult = GeofenceResult.NotApplicable,
                Source = source, CreatedByUserId = _actor.Id, Reason = reason,
                IpAddress = _actor.IpAddress, CreatedAt = now,
            });
        }
        else
        {
            session.ClockOutAt = null;
            session.Status = SessionStatus.Open;
            session.OpenSessionKey = session.EmployeeId.ToString();
            // With no clock-out the session is left open, so its status and open-session key are
            // reset here; an existing closed session never reaches this branch because of the
            // earlier check.
        }
        // The late and early-leave minutes follow the corrected times less the date's approved
        // departures, whether the session is closed or left open.
        // Only the affected employee's day is recomputed (atomic session edit).
        await _attendance.ApplyDeparturesAsync(employee.Id, session.BusinessDate, ct);
        // The action name tells request approvals apart from direct manual edits. The before-state
        // is the earlier snapshot and the after-state is the corrected times with the reason.
        _audit.Log(source == EventSource.Request ? "attendance.correction_request.applied" : "attendance.manual_correction",
            "AttendanceSession", session.Id, snap, new { session.ClockInAt, session.ClockOutAt, reason });
        _notifications.Notify(CompanyId, RecipientType.Employee, employee.Id, "attendance_corrected",
            "تم تعديل سجل دوامك", $"تم تعديل دوام يوم {session.BusinessDate:yyyy-MM-dd}. السبب: {reason}", "/Employee/MyAttendance");
        // A single save at the end persists the session and event changes made in this call
        // together.
        await _db.SaveChangesAsync(ct);
        return session;
    }
    /// <summary>Builds a fresh session using the employee's effective schedule for the business date.</summary>
    private async Task<AttendanceSession> BuildSessionFromScheduleAsync(Employee employee, Company company,
        DateOnly businessDate, DateTime clockInUtc, DateTime now, CancellationToken ct)
    {
        // Takes the first assignment whose effective range covers the date; a null EffectiveTo
        // means the assignment has no end. Shift and location are loaded through the access group.
        var assignment = await _db.EmployeeAssignments.Include(a => a.AccessGroup).ThenInclude(g => g.Shift)
            .Include(a => a.AccessGroup).ThenInclude(g => g.Location)
            .Where(a => a.EmployeeId == employee.Id && a.EffectiveFrom <= businessDate && (a.EffectiveTo == null || a.EffectiveTo >= businessDate))
            .FirstOrDefaultAsync(ct);
        var shift = assignment?.AccessGroup?.Shift;
        var location = assignment?.AccessGroup?.Location;
        // The location's time zone wins over the company's; without an assignment, the company
        // zone is used.
        var tz = TimeZones.Find(location?.TimeZone ?? company.TimeZone);
        ShiftWindow? w = shift == null ? null : ShiftWindow.For(shift, businessDate, tz);
        // A flexible shift gets a window anchored on the actual clock-in: for example, 09:10 with
        // 480 required minutes gives an end time of 17:10.
        if (shift is { IsFlexible: true })
            w = new ShiftWindow(businessDate, clockInUtc, clockInUtc.AddMinutes(shift.FlexRequiredMinutes), clockInUtc, clockInUtc);

        // Without a shift, the defaults are zero grace minutes, a 14-hour maximum session and
        // deducted breaks. Location details are copied onto the session rather than referenced.
        return new AttendanceSession
        {
            IsFlexible = shift?.IsFlexible ?? false,
            CompanyId = CompanyId, EmployeeId = employee.Id, BusinessDate = businessDate,
            AssignmentId = assignment?.Id, ShiftId = shift?.Id, ShiftName = shift?.Name,
            ShiftStart = shift?.StartTime, ShiftEnd = shift?.EndTime,
            LateGraceMinutes = shift?.LateGraceMinutes ?? 0,
            MaxSessionHours = shift?.MaxSessionHours ?? 14,
            DeductBreaks = shift?.DeductBreaks ?? true,
            TimeZone = tz.Id,
            LocationId = location?.Id, LocationName = location?.Name,
            LocationLatitude = location?.Latitude, LocationLongitude = location?.Longitude,
            LocationRadiusMeters = location?.RadiusMeters,
            ScheduledStartUtc = w?.StartUtc, ScheduledEndUtc = w?.EndUtc,
            ClockInAt = clockInUtc, Status = SessionStatus.Open,
            OpenSessionKey = employee.Id.ToString(), CreatedAt = now,
        };
    }
    /// <summary>Manager force-closes an open session at an admin-chosen time (no shift-end clamping).</summary>
    public async Task ForceCloseAsync(Guid sessionId, DateTime clockOutUtc, string reason, CancellationToken ct)
    {
        var session = await _db.AttendanceSessions.FirstOrDefaultAsync(s => s.Id == sessionId, ct)
            ?? throw DomainException.NotFound("الجلسة");
        // Only open sessions can be force-closed; the reason is validated inside ApplyAsync.
        if (!session.IsOpen) throw DomainException.Validation("الجلسة مغلقة بالفعل.");
        // Passing the session's own clock-in makes ApplyAsync's ordering pick this exact session,
        // even when it is not the earliest of its date.
        await ApplyAsync(new ManualCorrection(session.EmployeeId, session.BusinessDate, session.ClockInAt, clockOutUtc, reason),
            EventSource.Manual, ct);
    }
    /// <summary>Employee submits a correction request for a past day (reason fully mandatory).</summary>
    public async Task<AttendanceCorrectionRequest> SubmitRequestAsync(Guid employeeId, DateOnly businessDate, DateTime? clockInUtc, DateTime? clockOutUtc,
        string reason, CancellationToken ct)
    {
        // The same minimum of three trimmed characters applies as in ApplyAsync.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3) throw DomainException.Validation("اكتب سبب الطلب.");
        // At least one time must be given; the other is filled from the existing session when the
        // request is approved.
        if (clockInUtc == null && clockOutUtc == null) throw DomainException.Validation("حدد وقت الدخول أو الخروج المطلوب.");
        if (clockInUtc is { } inUtc && clockOutUtc is { } outUtc && outUtc <= inUtc)
            throw DomainException.Validation("وقت الخروج يجب أن يكون بعد الدخول.");
        // Today is the UTC date, so the allowed window is measured in UTC and not in the company's
        // time zone.
        var today = DateOnly.FromDateTime(Now);
        if (businessDate > today) throw DomainException.Validation("لا يمكن طلب تصحيح لتاريخ مستقبلي.");
        // A date exactly 60 days back is allowed; 61 days back is rejected.
        if (businessDate < today.AddDays(-60)) throw DomainException.Validation("لا يمكن طلب تصحيح لتاريخ أقدم من 60 يوماً.");
        // Only one pending request per employee per business date; approved or rejected ones do
        // not block a new request.
        if (await _db.AttendanceCorrectionRequests.AnyAsync(r => r.EmployeeId == employeeId && r.BusinessDate == businessDate && r.Status == CorrectionStatus.Pending, ct))
            throw DomainException.Conflict("pending_exists", "لديك طلب معلّق لنفس اليوم.");
        var employee = await _db.Employees.FirstAsync(e => e.Id == employeeId, ct);
        var req = new AttendanceCorrectionRequest
        {
            CompanyId = CompanyId, EmployeeId = employeeId, BusinessDate = businessDate,
            RequestedClockInAt = clockInUtc, RequestedClockOutAt = clockOutUtc, Reason = reason.Trim(), CreatedAt = Now,
        };
        _db.AttendanceCorrectionRequests.Add(req);
        _audit.Log("attendance.correction_request.submit", "AttendanceCorrectionRequest", req.Id, null, new { businessDate, clockInUtc, clockOutUtc });
        // The "Correction" kind and the request id passed here are the keys that
        // ReviewRequestAsync later uses to mark these notifications as handled.
        await _notifications.NotifyRequestRecipientsAsync(CompanyId, employee, "correction_request",
            "طلب تصحيح دوام",
            $"{employee.FullName} (#{employee.EmployeeNumber}) طلب تصحيح دوام يوم {businessDate:yyyy-MM-dd}.",
            "/Admin/Attendance/Corrections", "/Employee/Team", ct, "Correction", req.Id);
        await _db.SaveChangesAsync(ct);
        return req;
    }
    /// <summary>List requests filtered by status/employee (company scoping via tenant filter).</summary>
    public Task<List<AttendanceCorrectionRequest>> ListRequestsAsync(CorrectionStatus? status, Guid? employeeId, int take, CancellationToken ct)
    {
        // Company scoping is left to the context's query filter; no company condition is added
        // here.
        var q = _db.AttendanceCorrectionRequests.Include(r => r.Employee).AsQueryable();
        if (status.HasValue) q = q.Where(r => r.Status == status.Value);
        if (employeeId.HasValue) q = q.Where(r => r.EmployeeId == employeeId.Value);
        // A negative take is clamped to zero, which returns an empty list.
        return q.OrderByDescending(r => r.CreatedAt).Take(Math.Max(take, 0)).ToListAsync(ct);
    }
    /// <summary>Approve applies the corrected times (audited); reject records the reason.</summary>
    public async Task ReviewRequestAsync(Guid requestId, bool approve, string? note, CancellationToken ct)
    {
        await ReviewRequestCoreAsync(requestId, approve, note, ct);
        // Runs after the review succeeds, so a failed review leaves the request notifications
        // unhandled.
        await _notifications.MarkHandledAsync("Correction", requestId, _actor.Name, ct);
    }

    private async Task ReviewRequestCoreAsync(Guid requestId, bool approve, string? note, CancellationToken ct)
    {
        var req = await _db.AttendanceCorrectionRequests.Include(r => r.Employee)
            .FirstOrDefaultAsync(r => r.Id == requestId, ct) ?? throw DomainException.NotFound("الطلب");
        // A manager may approve a request that was already rejected; every other case, including
        // re-reviewing an approved request, needs a pending status.
        var isOverride = req.Status == CorrectionStatus.Rejected && approve && _actor.Type == ActorType.Manager;
        if (req.Status != CorrectionStatus.Pending && !isOverride) throw DomainException.Validation("تمت مراجعة الطلب مسبقاً.");
        var now = Now;
        // Must run before the reviewer fields are overwritten, so that the earlier reviewer's name
        // is kept.
        if (isOverride) req.OverriddenFrom = req.ReviewedByName;
        req.ReviewedAt = now;
        req.ReviewedByUserId = _actor.Id;
        req.ReviewedByName = _actor.Name;
        req.ReviewedByActor = _actor.Type;
        req.ReviewNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        req.UpdatedAt = now;

        if (!approve)
        {
            req.Status = CorrectionStatus.Rejected;
            _audit.Log("attendance.correction_request.reject", "AttendanceCorrectionRequest", req.Id, null, new { note });
            _notifications.Notify(CompanyId, RecipientType.Employee, req.EmployeeId, "correction_rejected",
                "تم رفض طلب التصحيح", $"طلب تصحيح يوم {req.BusinessDate:yyyy-MM-dd} مرفوض." + (req.ReviewNote is null ? "" : " " + req.ReviewNote), "/Employee/Requests");
            await _notifications.NotifyHrAsync(CompanyId, "correction_reviewed",
                "تم رفض طلب تصحيح",
                $"طلب تصحيح دوام {req.Employee!.FullName} (#{req.Employee.EmployeeNumber}) ليوم {req.BusinessDate:yyyy-MM-dd} رُفض من قبل {_actor.Name}.",
                "/Admin/Attendance/Corrections?status=Rejected", ct);
            await _db.SaveChangesAsync(ct);
            return;
        }

        // The earliest session of the date supplies any time the request left empty.
        var session = await _db.AttendanceSessions
            .Where(s => s.EmployeeId == req.EmployeeId && s.BusinessDate == req.BusinessDate)
            .OrderBy(s => s.ClockInAt).FirstOrDefaultAsync(ct);
        // For example, a request with only a 17:00 clock-out and a session clocked in at 08:00
        // gives 08:00 to 17:00. With neither a requested clock-in nor a session, approval fails.
        var clockIn = req.RequestedClockInAt ?? session?.ClockInAt ?? throw DomainException.Validation("الطلب لا يحدد وقت دخول ولا توجد جلسة لهذا اليوم.");
        var clockOut = req.RequestedClockOutAt ?? session?.ClockOutAt;
        // Set before ApplyAsync, so the save inside ApplyAsync persists the approval together with
        // the corrected session.
        req.Status = CorrectionStatus.Approved;
        // The employee's reason is prefixed so that the correction events and audit show that it
        // came from a request.
        await ApplyAsync(new ManualCorrection(req.EmployeeId, req.BusinessDate, clockIn, clockOut, "طلب تصحيح: " + req.Reason), EventSource.Request, ct);
        _audit.Log("attendance.correction_request.approve", "AttendanceCorrectionRequest", req.Id, null, new { clockIn, clockOut });
        await _notifications.NotifyHrAsync(CompanyId, "correction_reviewed",
            "تمت الموافقة على طلب تصحيح",
            $"طلب تصحيح دوام {req.Employee!.FullName} (#{req.Employee.EmployeeNumber}) ليوم {req.BusinessDate:yyyy-MM-dd} تمت الموافقة عليه من قبل {_actor.Name}.",
            "/Admin/Attendance/Corrections?status=Approved", ct);
        // A second save persists the approval audit and the HR notification that were added after
        // ApplyAsync had already saved.
        await _db.SaveChangesAsync(ct);
    }
}
