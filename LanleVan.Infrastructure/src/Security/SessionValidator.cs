/*
 * Treats a session as valid only while its account still exists, is active and carries the same
 * security stamp as the token. Changing an account's stamp therefore ends every session issued
 * before the change. Actor types the switch does not list are refused.
 */
namespace LanleVan.Infrastructure.Security;

using LanleVan.Application.Abstractions;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

public class SessionValidator : ISessionValidator
{
    private readonly IAppDbContext _db;

    public SessionValidator(IAppDbContext db) { _db = db; }

    /// <summary>
    /// IgnoreQueryFilters bypasses the context's filters, so deleted rows are excluded by hand with
    /// DeletedAt == null. Platform users have no such check here.
    /// </summary>
    public async Task<bool> IsValidAsync(ActorType type, Guid id, string securityStamp, CancellationToken ct = default) => type switch
    {
        ActorType.PlatformUser => await _db.PlatformUsers.AnyAsync(u => u.Id == id && u.IsActive && u.SecurityStamp == securityStamp, ct),
        // Company accounts are checked across tenants: the token names its own account.
        ActorType.CompanyUser => await _db.CompanyUsers.IgnoreQueryFilters()
            .AnyAsync(u => u.Id == id && u.DeletedAt == null && u.IsActive && u.SecurityStamp == securityStamp, ct),
        ActorType.Employee => await _db.Employees.IgnoreQueryFilters()
            .AnyAsync(e => e.Id == id && e.DeletedAt == null && e.Status == EmployeeStatus.Active && e.SecurityStamp == securityStamp, ct),
        _ => false,
    };
}
