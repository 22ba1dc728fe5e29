/*
 * Holds a tenant company: its plan, billing dates and attendance policy. GetAccessState turns its
 * status and dates into an access state for a given moment.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class Company : Entity, ISoftDeletable
{
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string TimeZone { get; set; } = "UTC";
    public Guid PlanId { get; set; }
    public Plan Plan { get; set; } = null!;
    public CompanyStatus Status { get; set; } = CompanyStatus.Active;
    public DateTime TrialEndsAt { get; set; }
    public DateTime? SubscriptionEndsAt { get; set; }
    public int GracePeriodDays { get; set; }
    public Guid? PrimaryUserId { get; set; }
    public string? LogoPath { get; set; }
    public bool SetupCompleted { get; set; }
    public bool EmailNotifications { get; set; }
    public Guid? PolicyDocumentId { get; set; }

    // Attendance policy.
    public GeofenceMode GeofenceMode { get; set; } = GeofenceMode.Warn;
    /// <summary>
    /// The default off days for every employee without their own override. The daily report
    /// compares the date's weekday against these.
    /// </summary>
    public WeekDays WeeklyOffDays { get; set; }
    public bool RequirePhotoOnClockIn { get; set; }
    public bool RequirePhotoOnClockOut { get; set; }
    public bool AllowClockInWithoutAssignment { get; set; }
    public bool AllowClockInOutsideShiftWindow { get; set; }
    /// <summary>
    /// Defaults to 100 metres.
    /// </summary>
    public int MaxGpsAccuracyMeters { get; set; } = 100;
    public bool DeviceBindingEnabled { get; set; }

    public DateTime? DeletedAt { get; set; }

    /// <summary>
    /// Suspended wins; otherwise in trial until TrialEndsAt, active until SubscriptionEndsAt, then
    /// in grace for GracePeriodDays after whichever of the two ended last, then expired.
    /// </summary>
    public AccessState GetAccessState(DateTime now)
    {
        if (Status == CompanyStatus.Suspended) return AccessState.Suspended;
        // A running paid subscription is checked before the trial, so Active wins when the two
        // overlap. All bounds are inclusive.
        if (SubscriptionEndsAt is { } paid && now <= paid) return AccessState.Active;
        if (now <= TrialEndsAt) return AccessState.Trial;
        // Grace counts from the later end date. Example: the trial ends on day 10, the
        // subscription on day 60, and grace is 7 days. Day 65 gives Grace, and day 68 gives
        // Expired.
        var ended = SubscriptionEndsAt is { } last && last > TrialEndsAt ? last : TrialEndsAt;
        return now <= ended.AddDays(GracePeriodDays) ? AccessState.Grace : AccessState.Expired;
    }
}
