using LanleVan.Domain.Entities;

namespace LanleVan.Application.Services;

/// <summary>The result of creating an employee, including the temporary password generated for the account.</summary>
public record EmployeeCreated(Employee Employee, string TempPassword);

/// <summary>Result of the bulk create: counts and each row result.</summary>
public record ImportResult(int Created, int Failed, List<ImportRowResult> Rows);

/// <summary>Result of one row of the bulk create.</summary>
public record ImportRowResult(int Row, bool Success, string? Message, int? EmployeeNumber, string? TempPassword);

/// <summary>An employee with the resolved names of its department and group.</summary>
public record EmployeeListItem(Employee Employee, string? DepartmentName, string? CurrentGroupName);
