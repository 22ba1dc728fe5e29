using LanleVan.Domain.Common;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

/// <summary>Ties a shift to a location (and optionally a department); employees are assigned to groups.</summary>
public class AccessGroup : Entity, ICompanyOwned, ISoftDeletable
{
    public Guid CompanyId { get; set; }
    public string Name { get; set; } = "";
    public Guid ShiftId { get; set; }
    public Shift Shift { get; set; } = null!;
    public Guid LocationId { get; set; }
    public Location? Location { get; set; }
    public Guid? DepartmentId { get; set; }
    public Department? Department { get; set; }
    public DateTime? DeletedAt { get; set; }
}
