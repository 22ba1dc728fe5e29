/*
 * Declares the positional record rows used for daily, monthly and violation reports, each pairing
 * an Employee with its attendance figures or source records.
 */
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;

namespace LanleVan.Application.Services;

/// <summary>
/// Day and OpenSession are nullable, so a row can describe an employee without an attendance day or
/// open session.
/// </summary>
public record DailyRow(Employee Employee, string DepartmentName, string ShiftName,
    AttendanceDay? Day, AttendanceSession? OpenSession, DayStatus Status, bool IsLive);

public record MonthlyRow(Employee Employee, string DepartmentName, int PresentDays, int AbsentDays,
    int LeaveDays, int HolidayDays, int WeeklyOffDays, int MissingClockOuts,
    int LateCount, int LateMinutes, int WorkedMinutes, int GeofenceViolations, int ManualEdits);

public record ViolationRow(AttendanceSession Session, AttendanceEvent Event, Employee Employee);
