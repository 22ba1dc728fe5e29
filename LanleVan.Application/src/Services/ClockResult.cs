/*
 * Pairs an attendance session and event with a replay flag, a message and a read-only warning
 * list.
 */
using LanleVan.Domain.Entities;

namespace LanleVan.Application.Services;

public record ClockResult(
    AttendanceSession Session,
    AttendanceEvent Event,
    bool Replayed,
    string Message,
    IReadOnlyList<string> Warnings);
