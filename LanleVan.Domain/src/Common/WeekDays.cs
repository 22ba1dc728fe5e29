namespace LanleVan.Domain.Common;

/// <summary>A set of days of the week, one bit per <see cref="DayOfWeek"/>.</summary>
[Flags]
public enum WeekDays
{
    None = 0,
    Sunday = 1 << DayOfWeek.Sunday,
    Monday = 1 << DayOfWeek.Monday,
    Tuesday = 1 << DayOfWeek.Tuesday,
    Wednesday = 1 << DayOfWeek.Wednesday,
    Thursday = 1 << DayOfWeek.Thursday,
    Friday = 1 << DayOfWeek.Friday,
    Saturday = 1 << DayOfWeek.Saturday,
}

public static class WeekDaysExtensions
{
    public static bool Contains(this WeekDays days, DayOfWeek day) => (days & (WeekDays)(1 << (int)day)) != 0;
}
