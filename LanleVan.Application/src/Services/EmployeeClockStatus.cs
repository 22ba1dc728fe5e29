using LanleVan.Domain.Entities;

namespace LanleVan.Application.Services;

/// <summary>
/// The "is this employee on the clock right now?" answer for a single employee.
///
/// Two orthogonal axes come back:
///   * <see cref="OpenSession"/> — the currently open attendance session, if any.
///   * <see cref="LocalToday"/> + <see cref="TodayShiftName"/> + location +
///     holiday/leave/week-off flags +
///     <see cref="ScheduledStartUtc"/>/<see cref="ScheduledEndUtc"/> — the
///     "what's expected today" half.
///
/// <see cref="LocalToday"/> is the employee's LOCAL calendar day, evaluated in
/// <see cref="TimeZone"/>.
/// </summary>
public record EmployeeClockStatus(
    Employee Employee,
    Company Company,
    AttendanceSession? OpenSession,
    DateOnly LocalToday,
    string? TodayShiftName,
    string? TodayLocationName,
    double? LocationLatitude,
    double? LocationLongitude,
    int? LocationRadiusMeters,
    DateTime? ScheduledStartUtc,
    DateTime? ScheduledEndUtc,
    bool IsHoliday,
    bool IsWeeklyOff,
    bool IsOnLeave,
    string TimeZone);
