using LanleVan.Application.Abstractions;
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

    public AttendanceService(IAppDbContext db)
    {
        _db = db;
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
            day = new AttendanceDay { CompanyId = sessions[0].CompanyId, EmployeeId = employeeId, BusinessDate = date, CreatedAt = DateTime.UtcNow };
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
        day.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Lets the date's approved departures forgive the late and early-leave minutes they cover,
    /// then recomputes the day. Nothing is saved.
    /// </summary>
    public async Task ApplyDeparturesAsync(Guid employeeId, DateOnly date, CancellationToken ct)
    {
        var departures = await _db.Departures
            .Where(d => d.EmployeeId == employeeId && d.Date == date && d.Status == LeaveStatus.Approved).ToListAsync(ct);
        foreach (var session in await _db.AttendanceSessions
                     .Where(s => s.EmployeeId == employeeId && s.BusinessDate == date).ToListAsync(ct))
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
