/*
 * Bundles one company's data, related lists, a date range and numeric totals into a single
 * positional record, which adds no behavior of its own beyond the members and value equality the
 * compiler generates.
 */
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;

namespace LanleVan.Application.Services;

/// <summary>
/// Record equality compares the List members by reference, so two insights built from separate but
/// identical lists are not equal.
/// </summary>
public record CompanyInsight(
    Company Company, AccessState Access,
    List<CompanyUser> Users, List<Department> Departments,
    List<Location> Locations, List<Shift> Shifts, List<Employee> Employees,
    DateOnly From, DateOnly To,
    int PresentDays, int AbsentDays, int LateDays, int LeaveDays, int MissingClockOutDays,
    int WorkedMinutes, int OpenSessions, int PendingCorrections, int PendingLeaves,
    List<AttendanceDay> RecentDays, List<Leave> RecentLeaves);
