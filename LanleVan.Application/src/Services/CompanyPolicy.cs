/*
 * Immutable record holding a company's clock-in settings: geofence mode, weekly off days, photo
 * requirements, and the GPS accuracy limit.
 */
using LanleVan.Domain.Enums;

namespace LanleVan.Application.Services;

/// <summary>
/// DeviceBindingEnabled defaults to false, so callers may leave it out.
/// </summary>
public record CompanyPolicy(GeofenceMode GeofenceMode, Domain.Common.WeekDays WeeklyOffDays,
    bool RequirePhotoOnClockIn, bool RequirePhotoOnClockOut,
    bool AllowClockInWithoutAssignment, bool AllowClockInOutsideShiftWindow,
    int MaxGpsAccuracyMeters, bool DeviceBindingEnabled = false);
