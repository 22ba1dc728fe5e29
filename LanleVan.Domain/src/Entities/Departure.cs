/*
 * Holds a request to leave during part of one day. It stores local times alongside UTC bounds,
 * plus who asked and who reviewed it.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

/// <summary>Permission to leave for part of one day.</summary>
public class Departure : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public Guid EmployeeId { get; set; }
    public Employee Employee { get; set; } = null!;
    public DateOnly Date { get; set; }
    public TimeOnly FromTime { get; set; }
    public TimeOnly ToTime { get; set; }
    /// <summary>
    /// The UTC bounds are kept next to the local FromTime and ToTime of Date.
    /// </summary>
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// Reuses the leave status values.
    /// </summary>
    public LeaveStatus Status { get; set; }
    public Guid? RequestedByEmployeeId { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public Guid? ReviewedByUserId { get; set; }
    public string? ReviewedByName { get; set; }
    public ActorType? ReviewedByActor { get; set; }
    public string? ReviewNote { get; set; }
}
