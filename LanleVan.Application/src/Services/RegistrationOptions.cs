/*
 * Holds registration settings: trial and grace periods in days, and token lifetime in hours.
 */
namespace LanleVan.Application.Services;

public class RegistrationOptions
{
    public int TrialDays { get; set; } = 14;
    public int DefaultGracePeriodDays { get; set; } = 14;
    public int VerificationTokenHours { get; set; } = 24;
}
