/*
 * Bundles an attendance event type with optional location, accuracy, device, photo, idempotency
 * and network data.
 */
using LanleVan.Domain.Enums;

namespace LanleVan.Application.Services;

/// <summary>
/// Only Type is required; Offline defaults to false when omitted.
/// </summary>
public record ClockRequest(
    AttendanceEventType Type,
    double? Latitude, double? Longitude, double? AccuracyMeters,
    DateTime? DeviceTime, string? DeviceFingerprint, string? DevicePlatform,
    string? UserAgent, Stream? Photo, string? IdempotencyKey, string? IpAddress,
    bool Offline = false);
