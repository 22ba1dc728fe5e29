/*
 * Records who did what to which entity by adding one audit row to the shared context per Log call.
 * The row takes its actor, tenant and time from injected services, and optional before/after
 * snapshots become JSON through Serialize. Log only adds the row and never saves, so the row is
 * written when the caller saves the same context.
 */
using System.Text.Json;
using LanleVan.Application.Abstractions;
using LanleVan.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>
/// Immutable action logging. A snapshot that cannot be serialized falls back to its
/// text form, so it does not break the business action it observes.
/// Before/After are serialized server-side with ignore-cycles + null-omission.
/// </summary>
public class AuditService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentActor _actor;
    private readonly ICurrentTenant _tenant;
    private readonly TimeProvider _clock;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
        WriteIndented = false
    };

    public AuditService(IAppDbContext db, ICurrentActor actor, ICurrentTenant tenant, TimeProvider clock)
    {
        _db = db; _actor = actor; _tenant = tenant; _clock = clock;
    }

    public void Log(string action, string entityType, Guid? entityId,
        object? before = null, object? after = null, Guid? companyId = null)
    {
        // An explicit companyId overrides the current tenant, and an unauthenticated actor is
        // recorded as System while its Id and Name are still copied.
        _db.AuditLogs.Add(new AuditLog
        {
            CompanyId = companyId ?? _tenant.CompanyId,
            ActorType = _actor.IsAuthenticated ? _actor.Type : Domain.Enums.ActorType.System,
            ActorId = _actor.Id,
            ActorName = _actor.Name,
            ImpersonatorId = _actor.ImpersonatorId,
            Action = action,
            EntityType = entityType,
            EntityId = entityId,
            BeforeJson = before is null ? null : Serialize(before),
            AfterJson = after is null ? null : Serialize(after),
            IpAddress = _actor.IpAddress,
            CreatedAt = _clock.GetUtcNow().UtcDateTime
        });
    }

    private static string Serialize(object value)
    {
        // If ToString returns null, an empty string is stored, so a non-null snapshot never yields
        // a null column.
        try { return JsonSerializer.Serialize(value, JsonOptions); }
        catch { return value.ToString() ?? ""; }
    }
}
