/*
 * Defines immutable positional records carrying import input for shift timing rules and access
 * groups. Access groups point at a shift, location and department by Guid rather than embedding
 * those entities.
 */
using LanleVan.Application.Common;
using LanleVan.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LanleVan.Application.Services;

// ── Import DTOs ───────────────────────────────────────────────────────────────

public record ShiftInput(
    string     Name,
    TimeOnly   StartTime,
    TimeOnly   EndTime,
    int        ClockInWindowBeforeMinutes,
    int        ClockInWindowAfterMinutes,
    int        LateGraceMinutes,
    int        MaxSessionHours,
    bool       DeductBreaks,
    bool       IsFlexible        = false,
    int        FlexRequiredMinutes = 480);   // 8h default

/// <summary>
/// DepartmentId is nullable, so an access group can be imported without a department, while the
/// shift and location ids are non-nullable Guids.
/// </summary>
public record AccessGroupInput(
    string     Name,
    Guid       ShiftId,
    Guid       LocationId,
    Guid?      DepartmentId);
