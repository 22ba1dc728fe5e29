using LanleVan.Domain.Common;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

/// <summary>The company's next employee number; Version guards concurrent reservations.</summary>
public class CompanyCounter : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public int NextEmployeeNumber { get; set; } = 1;
    public int Version { get; set; }
}
