using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>
/// Clocking in and out, and the session and day arithmetic the other services share.
/// </summary>
public class AttendanceService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    private readonly ILocalEdition _local;
    private readonly IFileStorage _files;
    private readonly TimeProvider _clock;

    public AttendanceService(IAppDbContext db, ICurrentTenant tenant, ILocalEdition local, IFileStorage files, TimeProvider clock)
    {
        _db = db; _tenant = tenant; _local = local; _files = files; _clock = clock;
    }

    private Guid CompanyId => _tenant.CompanyId ?? throw DomainException.Forbidden("لا توجد شركة محددة.");
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// The employee's schedule for the moment <paramref name="utc"/>: the assignment effective on the
    /// local day (in the location's zone, else the company's) and its window. A moment inside the
    /// previous day's window (a night shift still running) belongs to that previous day; one that
    /// only the next day's window accepts (an early clock-in before midnight) to the next day.
    /// Without an assignment, Shift is an unsaved flexible stand-in, Window is null and the moment
    /// is never outside it. With <paramref name="calendarDay"/>, the local calendar day's schedule.
    /// </summary>
    public async Task<ResolvedSchedule> ResolveScheduleAsync(Employee employee, Company company, DateTime utc, CancellationToken ct,
        bool calendarDay = false)
    {
        var guess = TimeZones.LocalDate(utc, TimeZones.Find(company.TimeZone));
        DateOnly from = guess.AddDays(-2), to = guess.AddDays(2);
        var assignments = await _db.EmployeeAssignments.Include(a => a.AccessGroup).ThenInclude(g => g.Shift)
            .Include(a => a.AccessGroup).ThenInclude(g => g.Location)
            .Where(a => a.EmployeeId == employee.Id && a.EffectiveFrom <= to && (a.EffectiveTo == null || a.EffectiveTo >= from))
            .OrderByDescending(a => a.EffectiveFrom).ToListAsync(ct);

        ResolvedSchedule On(DateOnly date)
        {
            var assignment = assignments.FirstOrDefault(a => a.IsEffectiveOn(date));
            var location = assignment?.AccessGroup.Location;
            var tz = TimeZones.Find(location?.TimeZone ?? company.TimeZone);
            if (assignment == null)
                return new ResolvedSchedule(date, null, new Shift { CompanyId = company.Id, IsFlexible = true }, null, tz, null, false);
            var w = ShiftWindow.For(assignment.AccessGroup.Shift, date, tz);
            return new ResolvedSchedule(date, assignment, assignment.AccessGroup.Shift, location, tz, w, !w.AcceptsClockInAt(utc));
        }

        var today = On(guess);
        today = On(TimeZones.LocalDate(utc, today.TimeZone));
        if (calendarDay) return today;
        var previous = On(today.BusinessDate.AddDays(-1));
        if (previous.Window is { } p && utc >= p.EarliestClockInUtc && utc < p.EndUtc) return previous;
        var next = On(today.BusinessDate.AddDays(1));
        return today.OutsideWindow && next.Window is { } n && n.AcceptsClockInAt(utc) ? next : today;
    }

    /// <summary>
    /// Records an employee's clock-in, clock-out or break at the server's time, with one save. The
    /// same idempotency key again returns the first result (Replayed) and writes nothing.
    /// </summary>
    public async Task<ClockResult> ClockAsync(Guid employeeId, ClockRequest request, CancellationToken ct)
    {
        var key = string.IsNullOrWhiteSpace(request.IdempotencyKey) ? null : request.IdempotencyKey.Trim();
        if (key?.Length > 100) throw DomainException.Validation("مفتاح العملية طويل جداً.");
        if (key != null && await _db.AttendanceEvents.Include(e => e.Session)
                .Where(e => e.EmployeeId == employeeId && e.IdempotencyKey == key)
                .OrderBy(e => e.ServerTime).FirstOrDefaultAsync(ct) is { } done)
            return new ClockResult(done.Session, done, true, Message(done.Type), Warnings(done));

        var employee = await _db.Employees.FirstOrDefaultAsync(e => e.Id == employeeId, ct)
            ?? throw DomainException.NotFound("الموظف");
        if (employee.Status != EmployeeStatus.Active) throw DomainException.Forbidden("حساب الموظف غير نشط.");
        var company = await _db.Companies.FirstAsync(c => c.Id == CompanyId, ct);
        var now = Now;
        var type = request.Type;
        var session = await _db.AttendanceSessions.FirstOrDefaultAsync(s => s.EmployeeId == employeeId && s.ClockOutAt == null, ct);

        if (type == AttendanceEventType.ClockIn)
        {
            if (company.GetAccessState(now) is AccessState.Suspended or AccessState.Expired)
                throw new DomainException("company_inactive", "حساب الشركة موقوف أو منتهي الاشتراك؛ لا يمكن تسجيل الدخول.", 403);
            var blocked = await _local.ClockInBlockReasonAsync(ct);
            if (!string.IsNullOrEmpty(blocked)) throw new DomainException("local_blocked", blocked, 403);
            if (session != null) throw DomainException.Conflict("open_session", "لديك جلسة مفتوحة بالفعل؛ سجّل الخروج أولاً.");

            var schedule = await ResolveScheduleAsync(employee, company, now, ct);
            if (schedule.Assignment == null && !company.AllowClockInWithoutAssignment)
                throw new DomainException("no_assignment", "لا يوجد جدول دوام فعّال لك اليوم؛ تواصل مع الإدارة.", 403);
            if (schedule.OutsideWindow && !company.AllowClockInOutsideShiftWindow)
                throw new DomainException("outside_window", "لا يمكن تسجيل الدخول خارج نافذة الدوام.", 403);
            session = NewSession(employee, schedule, now);
            session.OutsideShiftWindow = schedule.OutsideWindow;
            session.DeviceLabel = request.DevicePlatform;
        }
        else if (session == null)
            throw DomainException.Conflict("no_open_session", "لا توجد جلسة مفتوحة.");

        var photoRequired = type == AttendanceEventType.ClockIn ? company.RequirePhotoOnClockIn
            : type == AttendanceEventType.ClockOut && company.RequirePhotoOnClockOut;
        if (photoRequired && request.Photo == null) throw new DomainException("photo_required", "التقاط الصورة مطلوب لتسجيل الدوام.", 400);

        // Breaks are not fenced; clock-in and out are, against the session's copied location.
        var (fence, distance) = type is AttendanceEventType.ClockIn or AttendanceEventType.ClockOut
            ? Geofence(company, session, request) : (GeofenceResult.NotApplicable, null);
        if (company.GeofenceMode == GeofenceMode.Enforce && fence is GeofenceResult.Outside or GeofenceResult.Unknown)
            throw new DomainException("geofence", fence == GeofenceResult.Outside
                ? "أنت خارج نطاق موقع العمل." : "تعذّر تحديد موقعك بدقة كافية؛ فعّل تحديد الموقع وحاول مجدداً.", 403);

        switch (type)
        {
            case AttendanceEventType.ClockOut:
                CloseSession(session, now, SessionStatus.Completed);
                break;
            case AttendanceEventType.BreakStart:
                if (session.BreakStartedAt != null) throw DomainException.Conflict("on_break", "أنت في استراحة بالفعل.");
                session.BreakStartedAt = now;
                break;
            case AttendanceEventType.BreakEnd:
                if (session.BreakStartedAt is not { } breakStart) throw DomainException.Conflict("not_on_break", "لا توجد استراحة جارية.");
                session.BreakMinutes += Minutes(breakStart, now);
                session.BreakStartedAt = null;
                break;
        }
        // Nothing is tracked before every refusal has had its say.
        if (type == AttendanceEventType.ClockIn) _db.AttendanceSessions.Add(session);
        if (fence == GeofenceResult.Outside) session.HasGeofenceViolation = true;
        if (request.Offline) session.HasOfflineEvent = true;
        session.UpdatedAt = now;

        var ev = new AttendanceEvent
        {
            CompanyId = CompanyId, SessionId = session.Id, Session = session, EmployeeId = employeeId, Type = type,
            ServerTime = now, DeviceTime = request.DeviceTime, Offline = request.Offline,
            Latitude = request.Latitude, Longitude = request.Longitude, AccuracyMeters = request.AccuracyMeters,
            DistanceMeters = distance, GeofenceResult = fence, Source = EventSource.Employee,
            DeviceFingerprint = request.DeviceFingerprint, DevicePlatform = request.DevicePlatform,
            UserAgent = request.UserAgent, IpAddress = request.IpAddress, IdempotencyKey = key, CreatedAt = now,
        };
        // Stored only once every rule has passed, under the folder the backup mirror purges.
        if (request.Photo != null)
            ev.PhotoPath = await _files.SaveAsync($"companies/{CompanyId}/attendance/{employeeId}/{ev.Id}.jpg", request.Photo, ct);
        _db.AttendanceEvents.Add(ev);

        await ApplyDeparturesAsync(employeeId, session.BusinessDate, ct);
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        // The unique open-session key lets only one of two simultaneous clock-ins through.
        catch (DbUpdateException) when (type == AttendanceEventType.ClockIn)
        {
            throw DomainException.Conflict("open_session", "لديك جلسة مفتوحة بالفعل؛ سجّل الخروج أولاً.");
        }
        if (type == AttendanceEventType.ClockIn) await _local.TouchClockAsync(ct);
        return new ClockResult(session, ev, false, Message(type), Warnings(ev));
    }

    /// <summary>
    /// The open session and what the employee's local calendar day expects.
    /// </summary>
    public async Task<EmployeeClockStatus> GetClockStatusAsync(Guid employeeId, CancellationToken ct)
    {
        var employee = await _db.Employees.FirstOrDefaultAsync(e => e.Id == employeeId, ct)
            ?? throw DomainException.NotFound("الموظف");
        var company = await _db.Companies.FirstAsync(c => c.Id == CompanyId, ct);
        var open = await _db.AttendanceSessions.FirstOrDefaultAsync(s => s.EmployeeId == employeeId && s.ClockOutAt == null, ct);
        var s = await ResolveScheduleAsync(employee, company, Now, ct, calendarDay: true);
        var date = s.BusinessDate;
        var holiday = await _db.Holidays.AnyAsync(h => h.FromDate <= date && h.ToDate >= date, ct);
        var leave = await _db.Leaves.AnyAsync(l => l.EmployeeId == employeeId && l.Status == LeaveStatus.Approved
                                                   && l.FromDate <= date && l.ToDate >= date, ct);
        return new EmployeeClockStatus(employee, company, open, date, s.Assignment == null ? null : s.Shift.Name,
            s.Location?.Name, s.Location?.Latitude, s.Location?.Longitude, s.Location?.RadiusMeters,
            s.Window?.StartUtc, s.Window?.EndUtc, holiday,
            (employee.WeeklyOffDaysOverride ?? company.WeeklyOffDays).Contains(date.DayOfWeek), leave, s.TimeZone.Id);
    }

    /// <summary>An open session carrying a copy of the schedule (as a correction builds one).</summary>
    private AttendanceSession NewSession(Employee employee, ResolvedSchedule s, DateTime now)
    {
        var shift = s.Assignment == null ? null : s.Shift;
        var location = s.Location;
        DateTime? start = s.Window?.StartUtc, end = s.Window?.EndUtc;
        // A flexible shift's required span starts at the clock-in.
        if (shift is { IsFlexible: true }) (start, end) = (now, now.AddMinutes(shift.FlexRequiredMinutes));
        return new AttendanceSession
        {
            IsFlexible = shift?.IsFlexible ?? false,
            CompanyId = CompanyId, EmployeeId = employee.Id, BusinessDate = s.BusinessDate,
            AssignmentId = s.Assignment?.Id, ShiftId = shift?.Id, ShiftName = shift?.Name,
            ShiftStart = shift?.StartTime, ShiftEnd = shift?.EndTime,
            LateGraceMinutes = shift?.LateGraceMinutes ?? 0,
            MaxSessionHours = shift?.MaxSessionHours ?? 14,
            DeductBreaks = shift?.DeductBreaks ?? true,
            TimeZone = s.TimeZone.Id,
            LocationId = location?.Id, LocationName = location?.Name,
            LocationLatitude = location?.Latitude, LocationLongitude = location?.Longitude,
            LocationRadiusMeters = location?.RadiusMeters,
            ScheduledStartUtc = start, ScheduledEndUtc = end,
            ClockInAt = now, Status = SessionStatus.Open,
            OpenSessionKey = employee.Id.ToString(), CreatedAt = now,
        };
    }

    /// <summary>
    /// NotApplicable with the fence off or no location; Unknown without a valid position or with an
    /// accuracy worse than the company allows; otherwise inside or outside the radius.
    /// </summary>
    private static (GeofenceResult, double?) Geofence(Company company, AttendanceSession session, ClockRequest r)
    {
        if (company.GeofenceMode == GeofenceMode.Off || session.LocationLatitude is not { } lat
            || session.LocationLongitude is not { } lon || session.LocationRadiusMeters is not { } radius)
            return (GeofenceResult.NotApplicable, null);
        if (r.Latitude is not { } myLat || r.Longitude is not { } myLon || !Geo.IsValidCoordinate(myLat, myLon)
            || r.AccuracyMeters > company.MaxGpsAccuracyMeters)
            return (GeofenceResult.Unknown, null);
        var distance = Geo.DistanceMeters(myLat, myLon, lat, lon);
        return (distance <= radius ? GeofenceResult.Inside : GeofenceResult.Outside, distance);
    }

    private static string Message(AttendanceEventType type) => type switch
    {
        AttendanceEventType.ClockIn => "تم تسجيل الدخول.",
        AttendanceEventType.ClockOut => "تم تسجيل الخروج.",
        AttendanceEventType.BreakStart => "بدأت الاستراحة.",
        _ => "انتهت الاستراحة.",
    };

    /// <summary>Derived from the stored event and session, so a replay returns the same warnings.</summary>
    private static List<string> Warnings(AttendanceEvent ev)
    {
        var warnings = new List<string>();
        if (ev.Type == AttendanceEventType.ClockIn && ev.Session.OutsideShiftWindow) warnings.Add("تم تسجيل الدخول خارج نافذة الدوام.");
        if (ev.GeofenceResult == GeofenceResult.Outside) warnings.Add("تم التسجيل خارج نطاق موقع العمل.");
        if (ev.GeofenceResult == GeofenceResult.Unknown) warnings.Add("تعذّر التحقق من موقعك.");
        return warnings;
    }

    /// <summary>
    /// Closes an open session at <paramref name="at"/>: a running break ends there, worked minutes
    /// are the span less breaks (when the shift deducts them), early leave is the time short of the
    /// scheduled end, and the open-session key is freed.
    /// </summary>
    public static void CloseSession(AttendanceSession session, DateTime at, SessionStatus status)
    {
        if (session.BreakStartedAt is { } breakStart)
        {
            session.BreakMinutes += Minutes(breakStart, at);
            session.BreakStartedAt = null;
        }
        session.ClockOutAt = at;
        session.Status = status;
        session.OpenSessionKey = null;
        session.WorkedMinutes = Math.Max(0, Minutes(session.ClockInAt, at) - (session.DeductBreaks ? session.BreakMinutes : 0));
        session.EarlyLeaveMinutes = EarlyLeave(session, null);
    }

    /// <summary>
    /// Minutes between the scheduled start and the clock-in, less what approved departures cover;
    /// counted only past LateGraceMinutes. A flexible shift or a session without a schedule is
    /// never late.
    /// </summary>
    public static int ComputeLate(AttendanceSession session, IReadOnlyList<Departure>? departures)
    {
        if (session.IsFlexible || session.ScheduledStartUtc is not { } start || session.ClockInAt <= start) return 0;
        var late = Minutes(start, session.ClockInAt) - Covered(start, session.ClockInAt, departures);
        return late > session.LateGraceMinutes ? late : 0;
    }

    private static int EarlyLeave(AttendanceSession session, IReadOnlyList<Departure>? departures)
    {
        if (session.ClockOutAt is not { } end || session.ScheduledEndUtc is not { } scheduled || end >= scheduled) return 0;
        return Math.Max(0, Minutes(end, scheduled) - Covered(end, scheduled, departures));
    }

    /// <summary>
    /// Rebuilds the employee's day from that date's sessions, those added but not yet saved
    /// included. Nothing is saved; a date without sessions is left as it is.
    /// </summary>
    public async Task RecomputeDayAsync(Guid employeeId, DateOnly date, CancellationToken ct)
    {
        await _db.AttendanceSessions.Where(s => s.EmployeeId == employeeId && s.BusinessDate == date).LoadAsync(ct);
        var sessions = _db.AttendanceSessions.Local
            .Where(s => s.EmployeeId == employeeId && s.BusinessDate == date).OrderBy(s => s.ClockInAt).ToList();
        if (sessions.Count == 0) return;

        await _db.AttendanceDays.Where(d => d.EmployeeId == employeeId && d.BusinessDate == date).LoadAsync(ct);
        var day = _db.AttendanceDays.Local.FirstOrDefault(d => d.EmployeeId == employeeId && d.BusinessDate == date);
        if (day == null)
        {
            day = new AttendanceDay { CompanyId = sessions[0].CompanyId, EmployeeId = employeeId, BusinessDate = date, CreatedAt = Now };
            _db.AttendanceDays.Add(day);
        }

        var first = sessions[0];
        var closed = sessions.Where(s => !s.IsOpen).ToList();
        day.Status = sessions.Any(s => s.IsOpen) ? DayStatus.OpenShift
            : sessions.Any(s => s.Status == SessionStatus.AutoClosed) ? DayStatus.MissingClockOut
            : DayStatus.Present;
        day.LeaveId = null;
        day.FirstClockInAt = first.ClockInAt;
        day.LastClockOutAt = closed.Count == 0 ? null : closed.Max(s => s.ClockOutAt);
        day.ScheduledMinutes = first.ScheduledStartUtc is { } start && first.ScheduledEndUtc is { } end ? Minutes(start, end) : 0;
        day.WorkedMinutes = closed.Sum(s => s.WorkedMinutes);
        day.BreakMinutes = sessions.Sum(s => s.BreakMinutes);
        day.LateMinutes = first.LateMinutes;
        day.EarlyLeaveMinutes = closed.Count == 0 ? 0 : closed[^1].EarlyLeaveMinutes;
        day.HasGeofenceViolation = sessions.Any(s => s.HasGeofenceViolation);
        day.HasManualEdit = sessions.Any(s => s.HasManualEdit);
        day.HasOfflineEvent = sessions.Any(s => s.HasOfflineEvent);
        day.DeviceLabel = first.DeviceLabel;
        day.IsFinalized = closed.Count == sessions.Count;
        day.UpdatedAt = Now;
    }

    /// <summary>
    /// Sets the late and early-leave minutes of the date's sessions, those added but not yet saved
    /// included, less what the date's approved departures cover, then recomputes the day. Nothing
    /// is saved.
    /// </summary>
    public async Task ApplyDeparturesAsync(Guid employeeId, DateOnly date, CancellationToken ct)
    {
        var departures = await _db.Departures
            .Where(d => d.EmployeeId == employeeId && d.Date == date && d.Status == LeaveStatus.Approved).ToListAsync(ct);
        await _db.AttendanceSessions.Where(s => s.EmployeeId == employeeId && s.BusinessDate == date).LoadAsync(ct);
        foreach (var session in _db.AttendanceSessions.Local.Where(s => s.EmployeeId == employeeId && s.BusinessDate == date))
        {
            session.LateMinutes = ComputeLate(session, departures);
            session.EarlyLeaveMinutes = EarlyLeave(session, departures);
        }
        await RecomputeDayAsync(employeeId, date, ct);
    }

    private static int Minutes(DateTime from, DateTime to) => (int)Math.Floor((to - from).TotalMinutes);

    /// <summary>Minutes of [from, to] that the departures cover.</summary>
    private static int Covered(DateTime from, DateTime to, IReadOnlyList<Departure>? departures) =>
        departures?.Sum(d => Math.Max(0, Minutes(d.FromUtc > from ? d.FromUtc : from, d.ToUtc < to ? d.ToUtc : to))) ?? 0;
}
