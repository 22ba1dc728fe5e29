using LanleVan.Application.Common;
using LanleVan.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

public record PolicyStatus(PolicyDocument? Current, int Accepted, int ActiveEmployees);

/// <summary>
/// Acceptance is matched by policy Id only, so an employee who never accepted, or accepted an older
/// version, needs acceptance.
/// </summary>
public record EmployeePolicyView(
    string CompanyName,
    PolicyDocument? Current,
    PolicyDocument? Accepted,
    DateTime? AcceptedAt,
    DateTime? PrivacyConsentAt)
{
    /// <summary>True when the company has a policy and the employee hasn't accepted the current version.</summary>
    public bool NeedsAcceptance => Current is not null && Accepted?.Id != Current.Id;
}
