using System;

namespace LanleVan.Application.Services;

/// <summary>
/// A manually corrected attendance record: the employee, the business date, the clock-in and clock-out times (UTC) and the reason.
/// </summary>
public record ManualCorrection(
    Guid EmployeeId,
    DateOnly BusinessDate,
    DateTime ClockInUtc,
    DateTime? ClockOutUtc,
    string Reason);
