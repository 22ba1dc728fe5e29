using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;

namespace LanleVan.Application.Services;

// Full administrative employee card. The personal detail fields are optional and default to null.
public record EmployeeInput(
    string FullName, string Email, string Phone, string JobTitle,
    Guid? DepartmentId, EmployeeRole Role, DateOnly? JoinedOn, WeekDays? WeeklyOffDaysOverride,
    string? NationalId = null, DateOnly? BirthDate = null, string? Gender = null,
    string? Nationality = null, string? Address = null, string? EmergencyContactName = null,
    string? EmergencyContactPhone = null, string? Notes = null);
