namespace LanleVan.Application.Services;

/// <summary>Live org-wide staffing snapshot for the dashboard.</summary>
public record Dashboard(
    DateOnly Today,
    int ActiveEmployees,
    int ClockedInNow,
    int PresentToday,
    int LateToday,
    int AbsentSoFar,
    int PendingCorrections,
    int PendingLeaves,
    int ViolationsToday,
    int Locations,
    int Shifts,
    int AccessGroups,
    int Departments);
