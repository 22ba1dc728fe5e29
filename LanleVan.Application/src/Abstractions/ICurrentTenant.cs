namespace LanleVan.Application.Abstractions;

public interface ICurrentTenant
{
    Guid? CompanyId { get; }
    /// <summary>Platform staff cross-company queries bypass the tenant filter.</summary>
    bool BypassFilter { get; }
    /// <summary>
    /// Scopes later queries to this company.
    /// </summary>
    void SetCompany(Guid companyId);
    /// <summary>
    /// Only for platform staff running cross-company queries.
    /// </summary>
    void SetBypass(bool bypass);
    void Clear();
}
