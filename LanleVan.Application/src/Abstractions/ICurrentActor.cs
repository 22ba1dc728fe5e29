/*
 * Describes who is acting: actor kind, identity, any impersonator, and client network details.
 */
using LanleVan.Domain.Enums;

namespace LanleVan.Application.Abstractions;

public interface ICurrentActor
{
    ActorType Type { get; }
    Guid? Id { get; }
    string? Name { get; }
    Guid? ImpersonatorId { get; }
    string? IpAddress { get; }
    string? UserAgent { get; }
    bool IsAuthenticated { get; }
}
