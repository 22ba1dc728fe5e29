using LanleVan.Domain.Common;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

/// <summary>An employee's access group over an inclusive date range; a null end is open.</summary>
public class EmployeeAssignment : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public Guid EmployeeId { get; set; }
    public Guid AccessGroupId { get; set; }
    public AccessGroup AccessGroup { get; set; } = null!;
    public DateOnly EffectiveFrom { get; set; }
    public DateOnly? EffectiveTo { get; set; }
    public Guid? CreatedByUserId { get; set; }

    public bool IsEffectiveOn(DateOnly date) => EffectiveFrom <= date && (EffectiveTo == null || EffectiveTo >= date);
}
