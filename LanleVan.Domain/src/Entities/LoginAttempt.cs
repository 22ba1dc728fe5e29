/*
 * Records one sign-in attempt: its subject, IP, user agent and outcome.
 */
using LanleVan.Domain.Common;

namespace LanleVan.Domain.Entities;

public class LoginAttempt : Entity
{
    public Guid? CompanyId { get; set; }
    public string Subject { get; set; } = "";
    public string? IpAddress { get; set; }
    public bool Success { get; set; }
    public string? UserAgent { get; set; }
}
