/*
 * Holds an employee's leave of a given type over an inclusive date range, with its status and
 * review details. The daily report counts only leaves with status Approved.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class Leave : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public Guid EmployeeId { get; set; }
    public Employee Employee { get; set; } = null!;
    public Guid LeaveTypeId { get; set; }
    public LeaveType LeaveType { get; set; } = null!;
    public DateOnly FromDate { get; set; }
    public DateOnly ToDate { get; set; }
    public LeaveStatus Status { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// Holds the employee id when an employee filed the request.
    /// </summary>
    public Guid? RequestedByEmployeeId { get; set; }
    public Guid? ReviewedByUserId { get; set; }
    public string? ReviewedByName { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public string? ReviewNote { get; set; }
}
