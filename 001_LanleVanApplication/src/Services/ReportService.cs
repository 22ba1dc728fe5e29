using LanleVan.Domain.Enums;

namespace LanleVan.Application.Services;

/// <summary>Attendance read models: the day's rows, the month's totals and the violations.</summary>
public class ReportService
{
    /// <summary>
    /// Statuses without an Arabic label fall back to the enum name.
    /// </summary>
    public static string StatusLabel(DayStatus status) => status switch
    {
        DayStatus.Present => "حاضر",
        DayStatus.Partial => "حضور جزئي",
        DayStatus.Absent => "غائب",
        DayStatus.OnLeave => "إجازة",
        DayStatus.Holiday => "عطلة رسمية",
        DayStatus.WeeklyOff => "عطلة أسبوعية",
        DayStatus.OpenShift => "داخل الدوام",
        DayStatus.MissingClockOut => "بدون تسجيل خروج",
        _ => status.ToString()
    };
}
