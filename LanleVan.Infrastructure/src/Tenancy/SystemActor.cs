/*
 * Fixed, unauthenticated actor of the System type with no id, impersonator, IP address or user
 * agent.
 */
namespace LanleVan.Infrastructure.Tenancy;

using LanleVan.Application.Abstractions;
using LanleVan.Domain.Enums;

public class SystemActor : ICurrentActor
{
    public ActorType Type => ActorType.System;
    public Guid? Id => null;
    public string Name => "system";
    public Guid? ImpersonatorId => null;
    public string? IpAddress => null;
    public string? UserAgent => null;
    public bool IsAuthenticated => false;
}
