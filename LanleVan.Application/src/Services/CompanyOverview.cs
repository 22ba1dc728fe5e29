/*
 * Groups a company with its employee and user counts, access state and admin email.
 */
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;

namespace LanleVan.Application.Services;

/// <summary>
/// AdminEmail may be null, and record equality compares all five values.
/// </summary>
public record CompanyOverview(
    Company Company,
    int ActiveEmployees,
    int Users,
    AccessState Access,
    string? AdminEmail);
