namespace LanleVan.Application.Services;

using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using LanleVan.Domain.Interfaces;

/// <summary>Who has seen a notification and when, for the read-only detail view.</summary>
public record NotificationSeen(string Name, DateTime At);

/// <summary>A notification plus who has actually seen it (read-only detail view).</summary>
public record NotificationDetail(
    Notification Item,
    List<NotificationSeen> SeenBy);
