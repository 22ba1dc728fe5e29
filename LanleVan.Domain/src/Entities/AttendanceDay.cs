/*
 * Holds one employee's settled attendance for one business date. When a record exists, the daily
 * report uses its Status instead of deriving one. The monthly report totals only these records.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

/// <summary>One employee's settled result for one business date.</summary>
public class AttendanceDay : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public Guid EmployeeId { get; set; }
    public Employee Employee { get; set; } = null!;
    public DateOnly BusinessDate { get; set; }
    public DayStatus Status { get; set; }
    public Guid? LeaveId { get; set; }
    public DateTime? FirstClockInAt { get; set; }
    public DateTime? LastClockOutAt { get; set; }
    /// <summary>
    /// All durations are whole minutes. The monthly report sums WorkedMinutes and LateMinutes and
    /// counts days with LateMinutes above zero.
    /// </summary>
    public int ScheduledMinutes { get; set; }
    public int WorkedMinutes { get; set; }
    public int BreakMinutes { get; set; }
    public int LateMinutes { get; set; }
    public int EarlyLeaveMinutes { get; set; }
    public bool HasGeofenceViolation { get; set; }
    public bool HasManualEdit { get; set; }
    public bool HasOfflineEvent { get; set; }
    public string? DeviceLabel { get; set; }
    /// <summary>
    /// Marks whether the day's result is final.
    /// </summary>
    public bool IsFinalized { get; set; }
}
