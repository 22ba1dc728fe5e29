/*
 * When the replica option is on, copies the live database into a SQLite file on a fixed interval
 * and records each attempt in a shared ReplicaStatus. ExecuteAsync runs one copy, waits, and
 * repeats until the host stops. RunOnceAsync opens a fresh DI scope for each run, so a database
 * context is never held between runs. A failure other than cancellation is stored as the last
 * error and logged, and the loop keeps going.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LanleVan.Infrastructure.Persistence;

/// <summary>When Replica:Enabled, copies the live database into the SQLite replica on a timer.</summary>
public class ReplicaSyncService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IOptions<ReplicaOptions> _options;
    private readonly ReplicaStatus _status;
    private readonly ILogger<ReplicaSyncService> _logger;

    public ReplicaSyncService(IServiceScopeFactory scopes, IOptions<ReplicaOptions> options, ReplicaStatus status,
        ILogger<ReplicaSyncService> logger)
    { _scopes = scopes; _options = options; _status = status; _logger = logger; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Value.Enabled) return;
        // Clamped to between one minute and one day: an IntervalMinutes of 0 becomes 1, and 5000
        // becomes 1440.
        var interval = TimeSpan.FromMinutes(Math.Clamp(_options.Value.IntervalMinutes, 1, 1_440));
        while (!stoppingToken.IsCancellationRequested)
        {
            // RunOnceAsync is awaited outside the try, so a cancellation raised during a copy ends
            // ExecuteAsync. Only the delay's cancellation is turned into a break.
            await RunOnceAsync(stoppingToken);
            try { await Task.Delay(interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task RunOnceAsync(CancellationToken ct)
    {
        // The run time and path are set before the copy, so the status shows the attempt even when
        // the copy then fails.
        _status.LastRunUtc = DateTime.UtcNow;
        _status.Path = ReplicaCopier.ResolvePath(_options.Value.SqlitePath);
        try
        {
            using var scope = _scopes.CreateScope();
            var source = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            _status.LastRows = await ReplicaCopier.CopyAsync(source, _options.Value.SqlitePath, ct);
            _status.LastSuccessUtc = DateTime.UtcNow;
            // The previous error is cleared only after a successful copy.
            _status.LastError = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _status.LastError = ex.Message;
            _logger.LogWarning("Replica copy failed (will retry): {Error}", ex.Message);
        }
    }
}
