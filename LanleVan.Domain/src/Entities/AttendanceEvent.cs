/*
 * Holds one attendance action inside a session. It records when and where the action was taken,
 * its geofence result, its source, and the device and network it came from. The violations report
 * selects events whose GeofenceResult is Outside and filters them by the session's business date.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class AttendanceEvent : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public Guid SessionId { get; set; }
    public AttendanceSession Session { get; set; } = null!;
    public Guid EmployeeId { get; set; }
    public AttendanceEventType Type { get; set; }
    /// <summary>
    /// The violations report orders events by this server time, not by the device's clock.
    /// </summary>
    public DateTime ServerTime { get; set; }
    /// <summary>The device's own clock, kept as sent; for offline events it is when it happened.</summary>
    public DateTime? DeviceTime { get; set; }
    public bool Offline { get; set; }
    /// <summary>
    /// Position, accuracy and distance are nullable, so an event can exist without location data.
    /// </summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? AccuracyMeters { get; set; }
    public double? DistanceMeters { get; set; }
    public GeofenceResult GeofenceResult { get; set; }
    public EventSource Source { get; set; }
    public string? PhotoPath { get; set; }
    public string? DeviceFingerprint { get; set; }
    public string? DevicePlatform { get; set; }
    public string? UserAgent { get; set; }
    public string? IpAddress { get; set; }
    /// <summary>
    /// An optional client-supplied key stored with the event.
    /// </summary>
    public string? IdempotencyKey { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public string? Reason { get; set; }
}
