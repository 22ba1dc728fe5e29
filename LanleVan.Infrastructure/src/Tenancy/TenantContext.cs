/*
 * Holds the current company id and a filter-bypass flag; setting a company or clearing always
 * resets the bypass, while SetBypass changes only the flag.
 */
namespace LanleVan.Infrastructure.Tenancy;

using LanleVan.Application.Abstractions;

public class TenantContext : ICurrentTenant
{
    public Guid? CompanyId { get; private set; }
    public bool BypassFilter { get; private set; }

    public void SetCompany(Guid companyId) { CompanyId = companyId; BypassFilter = false; }
    public void SetBypass(bool bypass) => BypassFilter = bypass;
    public void Clear() { CompanyId = null; BypassFilter = false; }
}
