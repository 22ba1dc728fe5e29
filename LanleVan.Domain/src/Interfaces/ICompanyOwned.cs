namespace LanleVan.Domain.Interfaces;

/// <summary>A row that belongs to one company; the tenant filter shows it to that company only.</summary>
public interface ICompanyOwned
{
    Guid CompanyId { get; set; }
}
