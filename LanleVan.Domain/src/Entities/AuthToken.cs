/*
 * Holds a single-use token tied to a purpose and a subject, with an expiry time, a use time and
 * optional extra data.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;

namespace LanleVan.Domain.Entities;

/// <summary>A single-use token; only its SHA-256 hash is stored.</summary>
public class AuthToken : Entity
{
    public AuthTokenPurpose Purpose { get; set; }
    public ActorType SubjectType { get; set; }
    public Guid SubjectId { get; set; }
    public string TokenHash { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
    /// <summary>
    /// A null UsedAt means the token has not been used.
    /// </summary>
    public DateTime? UsedAt { get; set; }
    public string? Data { get; set; }
}
