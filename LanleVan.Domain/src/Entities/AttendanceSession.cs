/*
 * Holds one clock-in to clock-out span. Next to the times it keeps its own copy of the shift,
 * location and time-zone settings it opened under. It accumulates minute totals and flags. The
 * daily report uses sessions for shift names and open state. The monthly report counts their
 * AutoClosed status and their violation and manual-edit flags.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

/// <summary>
/// One clock-in to clock-out span, with a copy of the schedule it was opened under. An open
/// session carries OpenSessionKey (its employee id), which is unique, so an employee has at most one.
/// </summary>
public class AttendanceSession : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public Guid EmployeeId { get; set; }
    public Employee Employee { get; set; } = null!;
    public DateOnly BusinessDate { get; set; }

    public Guid? AssignmentId { get; set; }
    public Guid? ShiftId { get; set; }
    public string? ShiftName { get; set; }
    public TimeOnly? ShiftStart { get; set; }
    public TimeOnly? ShiftEnd { get; set; }
    public bool IsFlexible { get; set; }
    public int LateGraceMinutes { get; set; }
    public int MaxSessionHours { get; set; }
    public bool DeductBreaks { get; set; }
    /// <summary>
    /// Defaults to "UTC" when no zone is copied in.
    /// </summary>
    public string TimeZone { get; set; } = "UTC";
    public Guid? LocationId { get; set; }
    public string? LocationName { get; set; }
    /// <summary>
    /// The copied fence centre and radius are nullable, since a session may open without a
    /// location.
    /// </summary>
    public double? LocationLatitude { get; set; }
    public double? LocationLongitude { get; set; }
    public int? LocationRadiusMeters { get; set; }
    public DateTime? ScheduledStartUtc { get; set; }
    public DateTime? ScheduledEndUtc { get; set; }

    public DateTime ClockInAt { get; set; }
    public DateTime? ClockOutAt { get; set; }
    public DateTime? BreakStartedAt { get; set; }
    /// <summary>
    /// The monthly report counts sessions with status AutoClosed as missing clock-outs.
    /// </summary>
    public SessionStatus Status { get; set; }
    /// <summary>
    /// Holds the employee id while the session is open. Its uniqueness is what limits each employee
    /// to one open session.
    /// </summary>
    public string? OpenSessionKey { get; set; }
    public int BreakMinutes { get; set; }
    public int WorkedMinutes { get; set; }
    public int LateMinutes { get; set; }
    public int EarlyLeaveMinutes { get; set; }
    public bool HasManualEdit { get; set; }
    public bool HasGeofenceViolation { get; set; }
    public bool OutsideShiftWindow { get; set; }
    public bool HasOfflineEvent { get; set; }
    public string? DeviceLabel { get; set; }

    /// <summary>
    /// Open depends only on ClockOutAt being null, not on Status or OpenSessionKey. The daily
    /// report treats such a session as OpenShift.
    /// </summary>
    public bool IsOpen => ClockOutAt == null;
}
