namespace LanleVan.Application.Services;

/// <summary>
/// The Home-screen read model: the day's attendance totals, the pending counts,
/// and the per-person and per-group breakdowns.
/// </summary>
public record LiveDashboard(
    DateOnly Date,
    DateTime GeneratedAtUtc,
    string TimeZone,

    int Total,
    int Inside,
    int OnBreak,
    int Left,
    int Late,
    int EarlyLeft,
    int Absent,
    int NotYet,
    int OnLeave,
    int Off,

    int PendingCorrections,
    int PendingLeaves,
    int PendingDevices,
    int Violations,

    List<DashboardPerson> People,
    List<DashboardGroup> ByDepartment,
    List<DashboardGroup> ByLocation
);
