namespace LanleVan.Application.Services;

/// <summary>
/// Records compare by value, so the same name and counts make equal groups.
/// </summary>
public record DashboardGroup(string Name, int Total, int Inside, int Left, int Late, int Absent, int OnLeave, int NotYet);

/// <summary>
/// Clock times and SessionId may be null.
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
}
