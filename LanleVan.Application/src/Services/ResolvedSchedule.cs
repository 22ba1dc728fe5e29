using LanleVan.Application.Common;
using LanleVan.Domain.Entities;

namespace LanleVan.Application.Services;

/// <summary>
/// What resolving an employee's schedule for one local day yields: the assignment
/// (if any), the shift, the location, the timezone, the ShiftWindow and whether the
/// evaluated moment falls outside that window.
/// </summary>
public sealed record ResolvedSchedule(
    DateOnly BusinessDate,
    EmployeeAssignment? Assignment,
    Shift Shift,
    Location? Location,
    TimeZoneInfo TimeZone,
    ShiftWindow? Window,
    bool OutsideWindow);
