/*
 * Describes a company work shift: its start and end times, the clock-in window around the start,
 * late grace, a cap on session hours, the break and flexible-hours rules, and soft deletion
 * through DeletedAt.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class Shift : Entity, ICompanyOwned, ISoftDeletable
{
    public Guid CompanyId { get; set; }
    public string Name { get; set; } = "";
    public TimeOnly StartTime { get; set; }
    public TimeOnly EndTime { get; set; }
    public int ClockInWindowBeforeMinutes { get; set; }
    public int ClockInWindowAfterMinutes { get; set; }
    public int LateGraceMinutes { get; set; }
    /// <summary>
    /// The defaults here (14 hours, breaks deducted, 480 flex minutes) apply only to objects built
    /// in code. The Shifts table gives these columns no database default.
    /// </summary>
    public int MaxSessionHours { get; set; } = 14;
    public bool DeductBreaks { get; set; } = true;
    public bool IsFlexible { get; set; }
    public int FlexRequiredMinutes { get; set; } = 480;
    public DateTime? DeletedAt { get; set; }

    /// <summary>An end at or before the start falls on the next day, e.g. 22:00–06:00.</summary>
    public bool CrossesMidnight => EndTime <= StartTime;
}
