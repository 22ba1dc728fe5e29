/*
 * Immutable record pairing employee and location counts with their maximums, plus photo retention
 * and plan name.
 */
namespace LanleVan.Application.Services;

public record CompanyUsage(int ActiveEmployees, int MaxEmployees,
    int Locations, int MaxLocations, int PhotoRetentionDays, string PlanName);
