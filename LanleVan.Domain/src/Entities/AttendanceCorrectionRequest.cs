/*
 * Holds an employee's request to set clock-in and/or clock-out times for one business date, with a
 * reason. It also records the review outcome: status, when, by whom, and a note.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class AttendanceCorrectionRequest : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public Guid EmployeeId { get; set; }
    public Employee Employee { get; set; } = null!;
    public DateOnly BusinessDate { get; set; }
    public DateTime? RequestedClockInAt { get; set; }
    public DateTime? RequestedClockOutAt { get; set; }
    public string Reason { get; set; } = "";
    public CorrectionStatus Status { get; set; }
    public DateTime? ReviewedAt { get; set; }
    /// <summary>
    /// The reviewer's name and actor kind are stored beside the optional id.
    /// </summary>
    public Guid? ReviewedByUserId { get; set; }
    public string? ReviewedByName { get; set; }
    public ActorType? ReviewedByActor { get; set; }
    public string? ReviewNote { get; set; }
    /// <summary>Who first rejected a request that a manager later approved.</summary>
    public string? OverriddenFrom { get; set; }
}
