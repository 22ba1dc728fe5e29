using LanleVan.Domain.Enums;

namespace LanleVan.Application.Abstractions;

/// <summary>Confirms a token's owning account still exists, is active, and carries the same
/// SecurityStamp it was issued with.</summary>
public interface ISessionValidator
{
    /// <summary>
    /// False when the account is gone, inactive, or its stamp has changed, which ends sessions
    /// issued before the change.
    /// </summary>
    Task<bool> IsValidAsync(ActorType type, Guid id, string securityStamp, CancellationToken ct = default);
}
