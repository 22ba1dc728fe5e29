using LanleVan.Domain.Entities;

namespace LanleVan.Application.Services;

// Full HR card for one employee over a chosen period: profile fields, assignment/roster
// history, proof-of-person reference photos, linked devices, the period day cards, photo
// evidence, leave and correction history, and the period totals. Company is included so
// the card can render the tenant name and terminology without a second query.
public record EmployeeProfile(
    Employee Employee,
    Company Company,
    List<EmployeeAssignment> Assignments,
    List<EmployeeReferencePhoto> ReferencePhotos,
    List<Device> Devices,
    List<AttendanceDay> Days,
    List<AttendanceEvent> PhotoEvents,
    List<Leave> Leaves,
    List<AttendanceCorrectionRequest> Corrections,
    DateOnly From, DateOnly To,
    int PresentDays, int AbsentDays, int LateDays, int LeaveDays, int WorkedMinutes);
