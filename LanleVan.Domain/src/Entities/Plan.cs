/*
 * Holds a subscription plan: its limits, photo retention period, monthly price in USD, and flags.
 */
using LanleVan.Domain.Common;

namespace LanleVan.Domain.Entities;

public class Plan : Entity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int MaxEmployees { get; set; }
    public int MaxLocations { get; set; }
    public int PhotoRetentionDays { get; set; }
    public decimal PriceMonthlyUsd { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Marks the plan used by default for trials.
    /// </summary>
    public bool IsDefaultTrial { get; set; }
}
