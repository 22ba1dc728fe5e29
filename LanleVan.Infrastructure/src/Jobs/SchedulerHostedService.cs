/*
 * Runs recurring maintenance on a timer. Each cycle lists the companies and, for each one under
 * its own tenant, runs the day closer and then the photo purge. After that it runs the token,
 * sync-queue and login-attempt purges once. A company that fails is logged and skipped; a cycle
 * that fails is logged, and the loop waits for the next one.
 */
namespace LanleVan.Infrastructure.Jobs;

using LanleVan.Application.Abstractions;
using LanleVan.Application.Services;
using LanleVan.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

/// <summary>appsettings "Scheduler".</summary>
public class SchedulerOptions
{
    public bool Enabled { get; set; } = true;
    public int IntervalMinutes { get; set; } = 15;
}

/// <summary>The recurring jobs: per company the day closer and the photo retention purge, then the
/// purge of expired tokens, delivered sync items and old login attempts.</summary>
public class SchedulerHostedService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IOptions<SchedulerOptions> _options;
    private readonly ILogger<SchedulerHostedService> _logger;

    public SchedulerHostedService(IServiceScopeFactory scopes, IOptions<SchedulerOptions> options, ILogger<SchedulerHostedService> logger)
    { _scopes = scopes; _options = options; _logger = logger; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The flag is read once at startup, so Enabled set to false stops the loop for the whole
        // life of the process.
        if (!_options.Value.Enabled) return;
        // IntervalMinutes is clamped to between 1 and 1,440. For example, 0 gives one minute and
        // 5,000 gives a day.
        var interval = TimeSpan.FromMinutes(Math.Clamp(_options.Value.IntervalMinutes, 1, 1_440));
        while (!stoppingToken.IsCancellationRequested)
        {
            // Errors are logged unless shutdown has begun. The wait starts only after the run
            // finishes.
            try { await RunOnceAsync(stoppingToken); }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested) { _logger.LogError(ex, "Scheduled jobs failed"); }
            try { await Task.Delay(interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task RunOnceAsync(CancellationToken ct)
    {
        // Only the ids are read, in a short scope that is disposed before the per-company work
        // begins.
        List<Guid> companies;
        // Companies carry no tenant filter; the soft-delete filter leaves deleted ones out.
        using (var scope = _scopes.CreateScope())
            companies = await scope.ServiceProvider.GetRequiredService<AppDbContext>().Companies.Select(c => c.Id).ToListAsync(ct);

        foreach (var companyId in companies)
        {
            // A scope per company: its own tenant, and a failure leaves nothing tracked for the next.
            try
            {
                using var scope = _scopes.CreateScope();
                // The tenant must be set before the services below run any query, because the
                // filters read it on each query.
                scope.ServiceProvider.GetRequiredService<ICurrentTenant>().SetCompany(companyId);
                await scope.ServiceProvider.GetRequiredService<DayCloserService>().RunForCurrentCompanyAsync(ct);
                // The photo purge is skipped for a company whose day closer threw. The loop then
                // moves on to the next company.
                await scope.ServiceProvider.GetRequiredService<RetentionService>().PurgePhotosForCurrentCompanyAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogError(ex, "Scheduled jobs failed for company {CompanyId}", companyId);
            }
        }

        // The global purges share one scope with no tenant set. If one of them throws, the rest of
        // this block is skipped for this cycle and the error reaches ExecuteAsync.
        using (var scope = _scopes.CreateScope())
        {
            var retention = scope.ServiceProvider.GetRequiredService<RetentionService>();
            await retention.PurgeExpiredTokensAsync(ct);
            await retention.PurgeDeliveredSyncItemsAsync(ct);
            await scope.ServiceProvider.GetRequiredService<AuthService>().PurgeOldLoginAttemptsAsync(ct);
        }
    }
}
