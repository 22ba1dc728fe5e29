/*
 * Builds a live attendance snapshot of one company for its current local day. LiveAsync loads the
 * active employees, the relevant sessions, day records, assignments, holidays and approved leaves,
 * then resolves each employee in memory to one state string. The per-person rows feed the headline
 * counts and two breakdowns, by department and by location, which Groups produces. The "today"
 * used by every query is the company's local date, derived from a single UTC instant.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>
/// Built by Groups. Total counts everyone in the group, but only six states get their own column,
/// so the columns need not add up to Total.
/// </summary>
public record DashboardGroup(string Name, int Total, int Inside, int Left, int Late, int Absent, int OnLeave, int NotYet);

/// <summary>
/// One row per active employee. State holds one of the strings chosen in LiveAsync, and SessionId
/// is the id of the session that decided it, or null when there is none.
/// </summary>
public record DashboardPerson(
    Guid EmployeeId,
    int Number,
    string Name,
    string Department,
    string Location,
    string Shift,
    string State,
    DateTime? ClockIn,
    DateTime? ClockOut,
    int LateMinutes,
    int EarlyLeaveMinutes,
    int WorkedMinutes,
    bool GeofenceViolation,
    bool Offline,
    Guid? SessionId);

/// <summary>The live view of the current company's day.</summary>
public class DashboardService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    private readonly TimeProvider _clock;

    public DashboardService(IAppDbContext db, ICurrentTenant tenant, TimeProvider clock)
    {
        _db = db; _tenant = tenant; _clock = clock;
    }

    /// <summary>
    /// Throws Forbidden when no company is set. Reading it inside the query at the first line of
    /// LiveAsync stops the call before any data is loaded.
    /// </summary>
    private Guid CompanyId => _tenant.CompanyId ?? throw DomainException.Forbidden("لا توجد شركة محددة.");
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Every active employee has exactly one state, so the totals add up to Total:
    /// with an open session "on_break", else "late" (arrived late), else "inside"; after the day's
    /// last session closed "left_early" (left before the scheduled end), else "left"; without a
    /// session the day's record decides ("on_leave", "off" for a holiday or weekly off, "absent"),
    /// then an approved leave ("on_leave"), a holiday, weekly off or no schedule ("off"), and the
    /// shift window: "absent" once its last clock-in moment has passed, else "not_yet".
    /// A group counts the same keys.
    /// </summary>
    public async Task<LiveDashboard> LiveAsync(CancellationToken ct)
    {
        var company = await _db.Companies.FirstAsync(c => c.Id == CompanyId, ct);
        var tz = TimeZones.Find(company.TimeZone);
        // Read once, so the local date and every shift-window comparison use the same instant.
        var now = Now;
        var today = TimeZones.LocalDate(now, tz);

        var employees = await _db.Employees.Include(e => e.Department)
            .Where(e => e.Status == EmployeeStatus.Active).OrderBy(e => e.EmployeeNumber).ToListAsync(ct);
        // A night shift still open from yesterday counts as today's presence.
        var sessions = await _db.AttendanceSessions.Where(s => s.BusinessDate == today || s.ClockOutAt == null)
            .OrderBy(s => s.ClockInAt).ToListAsync(ct);
        var days = await _db.AttendanceDays.Where(d => d.BusinessDate == today).ToListAsync(ct);
        // Newest EffectiveFrom comes first, so FirstOrDefault below picks the most recent
        // assignment in force today.
        var assignments = await _db.EmployeeAssignments.Include(a => a.AccessGroup).ThenInclude(g => g.Shift)
            .Include(a => a.AccessGroup).ThenInclude(g => g.Location)
            .Where(a => a.EffectiveFrom <= today && (a.EffectiveTo == null || a.EffectiveTo >= today))
            .OrderByDescending(a => a.EffectiveFrom).ToListAsync(ct);
        var holiday = await _db.Holidays.AnyAsync(h => h.FromDate <= today && h.ToDate >= today, ct);
        var onLeave = (await _db.Leaves.Where(l => l.Status == LeaveStatus.Approved && l.FromDate <= today && l.ToDate >= today)
            .Select(l => l.EmployeeId).ToListAsync(ct)).ToHashSet();

        var people = new List<DashboardPerson>();
        foreach (var e in employees)
        {
            var mine = sessions.Where(s => s.EmployeeId == e.Id).ToList();
            // Sessions are ordered by ClockInAt, so an open session wins; otherwise the latest one
            // closed today decides the state.
            var session = mine.FirstOrDefault(s => s.IsOpen) ?? mine.LastOrDefault();
            var day = days.FirstOrDefault(d => d.EmployeeId == e.Id);
            var group = assignments.FirstOrDefault(a => a.EmployeeId == e.Id)?.AccessGroup;
            // Arm order matters, because a late arrival on break shows "on_break". The day record
            // is consulted only when no session exists. Example: no session, no record, no leave,
            // a working day, and now past LatestClockInUtc gives "absent".
            var state = session switch
            {
                { IsOpen: true, BreakStartedAt: not null } => "on_break",
                { IsOpen: true, LateMinutes: > 0 } => "late",
                { IsOpen: true } => "inside",
                { EarlyLeaveMinutes: > 0 } => "left_early",
                not null => "left",
                _ => day?.Status switch
                {
                    DayStatus.OnLeave => "on_leave",
                    DayStatus.Holiday or DayStatus.WeeklyOff => "off",
                    DayStatus.Absent => "absent",
                    _ => onLeave.Contains(e.Id) ? "on_leave"
                        : holiday || group == null || (e.WeeklyOffDaysOverride ?? company.WeeklyOffDays).Contains(today.DayOfWeek) ? "off"
                        : now > ShiftWindow.For(group.Shift, today, TimeZones.Find(group.Location?.TimeZone ?? company.TimeZone)).LatestClockInUtc
                            ? "absent" : "not_yet",
                },
            };
            // Clock-in and late minutes come from the day's first session, while clock-out and
            // early leave come from the chosen session. Worked minutes sum all sessions, so
            // sessions of 60 and 90 minutes give 150. A flag is set if any session has it.
            people.Add(new DashboardPerson(e.Id, e.EmployeeNumber, e.FullName, e.Department?.Name ?? "",
                session?.LocationName ?? group?.Location?.Name ?? "", session?.ShiftName ?? group?.Shift.Name ?? "", state,
                mine.FirstOrDefault()?.ClockInAt, session?.ClockOutAt, mine.FirstOrDefault()?.LateMinutes ?? 0,
                session?.EarlyLeaveMinutes ?? 0, mine.Sum(s => s.WorkedMinutes),
                mine.Any(s => s.HasGeofenceViolation), mine.Any(s => s.HasOfflineEvent), session?.Id));
        }

        int Count(string state) => people.Count(p => p.State == state);
        // The geofence count covers only sessions dated today, unlike the per-person flag, which
        // also sees older open sessions.
        return new LiveDashboard(today, now, tz.Id, people.Count,
            Count("inside"), Count("on_break"), Count("left"), Count("late"), Count("left_early"),
            Count("absent"), Count("not_yet"), Count("on_leave"), Count("off"),
            await _db.AttendanceCorrectionRequests.CountAsync(r => r.Status == CorrectionStatus.Pending, ct),
            await _db.Leaves.CountAsync(l => l.Status == LeaveStatus.Pending, ct),
            await _db.Devices.CountAsync(d => d.Approval == DeviceApproval.Pending, ct),
            sessions.Count(s => s.BusinessDate == today && s.HasGeofenceViolation),
            people, Groups(people, p => p.Department, "بدون قسم"), Groups(people, p => p.Location, "بدون موقع"));
    }

    /// <summary>
    /// An empty department or location name falls into the placeholder bucket. Groups are sorted by
    /// that key, with the placeholder sorted like any other name.
    /// </summary>
    private static List<DashboardGroup> Groups(List<DashboardPerson> people, Func<DashboardPerson, string> key, string none) =>
        people.GroupBy(p => key(p) is { Length: > 0 } name ? name : none).OrderBy(g => g.Key)
            .Select(g => new DashboardGroup(g.Key, g.Count(), g.Count(p => p.State == "inside"), g.Count(p => p.State == "left"),
                g.Count(p => p.State == "late"), g.Count(p => p.State == "absent"), g.Count(p => p.State == "on_leave"),
                g.Count(p => p.State == "not_yet")))
            .ToList();
}
