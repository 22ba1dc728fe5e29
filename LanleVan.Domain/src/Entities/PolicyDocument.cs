using LanleVan.Domain.Common;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

/// <summary>One published version of a company's policy text.</summary>
public class PolicyDocument : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public string Text { get; set; } = "";
    public string? PublishedByName { get; set; }
}
