/*
 * Groups eight plan settings into one positional record and checks none of their values.
 */
using LanleVan.Domain.Entities;

namespace LanleVan.Application.Services;

public record PlanInput(string Code, string Name, int MaxEmployees, int MaxLocations,
    int PhotoRetentionDays, decimal PriceMonthlyUsd, bool IsActive, bool IsDefaultTrial);
