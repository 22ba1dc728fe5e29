/*
 * Registers the application layer's services with the dependency-injection container, every one of
 * them scoped, so each scope (commonly one web request) gets its own instances that share that
 * scope's database context and other scoped dependencies. Consumers may ask for
 * LocalEditionService either by its class or through the ILocalEdition interface.
 */
using Microsoft.Extensions.DependencyInjection;
using LanleVan.Application.Abstractions;
using LanleVan.Application.Services;

namespace LanleVan.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        services.AddScoped<AuditService>();
        services.AddScoped<NotificationService>();
        services.AddScoped<SupportService>();
        services.AddScoped<PlatformNotifier>();
        services.AddScoped<LicenseService>();
        services.AddScoped<LocalEditionService>();
        // The interface resolves to the same scoped LocalEditionService instance registered above
        // rather than to a second one, so both kinds of consumer see one object and its state
        // within a scope.
        services.AddScoped<ILocalEdition>(sp => sp.GetRequiredService<LocalEditionService>());

        services.AddScoped<RegistrationService>();
        services.AddScoped<AuthService>();
        services.AddScoped<CompanyService>();
        services.AddScoped<OrgService>();
        services.AddScoped<EmployeeService>();
        services.AddScoped<AttendanceService>();
        services.AddScoped<CorrectionService>();
        services.AddScoped<LeaveService>();
        services.AddScoped<DepartureService>();
        services.AddScoped<PolicyService>();
        services.AddScoped<ReportService>();
        services.AddScoped<DayCloserService>();
        services.AddScoped<RetentionService>();
        services.AddScoped<PlatformService>();
        services.AddScoped<AccountSecurityService>();
        services.AddScoped<PlatformUserService>();
        services.AddScoped<DashboardService>();
        services.AddScoped<ReportCenterService>();
        services.AddScoped<ApiKeyService>();
        services.AddScoped<BillingService>();
        // Returning the collection lets the call be chained with other registrations.
        return services;
    }
}
