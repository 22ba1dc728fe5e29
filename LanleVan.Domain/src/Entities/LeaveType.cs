/*
 * Holds a named leave type for a company, marked paid or unpaid. It can be soft-deleted.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class LeaveType : Entity, ICompanyOwned, ISoftDeletable
{
    public Guid CompanyId { get; set; }
    public string Name { get; set; } = "";
    public bool IsPaid { get; set; }
    public DateTime? DeletedAt { get; set; }
}
