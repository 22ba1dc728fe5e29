/*
 * Runs a periodic background loop that, when the local options enable it, opens a fresh DI scope
 * each pass, asks LocalEditionService whether this installation is activated, runs a sync and logs
 * its counts or its first five errors. After a successful sync, LocalUpdater asks the central
 * server for a newer package, downloads it into the data folder's updates directory, checks its
 * SHA-256 and starts a PowerShell updater script, and a true result ends the loop. Passes are
 * spaced by the sync signal or the clamped interval, plus a three-second pause.
 */
namespace LanleVan.Infrastructure.Sync;

using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using LanleVan.Application.Abstractions;
using LanleVan.Application.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

/// <summary>Runs the paired local edition's central-sync loop, if this installation is a
/// paired Local (no-op otherwise), then checks for and applies software updates.</summary>
public class LocalSyncHostedService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IOptions<LocalOptions> _options;
    private readonly ILogger<LocalSyncHostedService> _logger;
    private readonly ISyncSignal _signal;

    public LocalSyncHostedService(IServiceScopeFactory scopes, IOptions<LocalOptions> options, ILogger<LocalSyncHostedService> logger, ISyncSignal signal)
    { _signal = signal; _scopes = scopes; _options = options; _logger = logger; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When the options are disabled, ExecuteAsync returns at once and the service stays idle
        // for the host's lifetime.
        if (!_options.Value.Enabled) return;
        // Waits twenty seconds before the first pass; cancellation during this wait ends the
        // service without an error.
        try { await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken); } catch (OperationCanceledException) { return; }

        // The configured minutes are clamped to 1..1440, so 0 becomes one minute and 5000 becomes
        // 1440, one day.
        var interval = TimeSpan.FromMinutes(Math.Clamp(_options.Value.SyncIntervalMinutes, 1, 1440));
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope is created and disposed on every pass, so the scoped services
                // resolved below are not reused across passes.
                using var scope = _scopes.CreateScope();
                var local = scope.ServiceProvider.GetRequiredService<LocalEditionService>();
                var status = await local.GetStatusAsync(stoppingToken);
                // When the installation is not activated, the pass does nothing and the loop only
                // waits.
                if (status.Activated)
                {
                    var result = await local.RunSyncAsync(stoppingToken);
                    if (result.Ok)
                        _logger.LogInformation("Local sync: pushed {Pushed}, pulled {Pulled}, files up {Up} / down {Down}",
                            result.Pushed, result.Pulled, result.FilesUp, result.FilesDown);
                    else
                        _logger.LogWarning("Local sync finished with errors: {Errors}", string.Join(" | ", result.Errors.Take(5)));

                    // When healthy, check for a newer version of the local edition.
                    if (result.Ok && await scope.ServiceProvider.GetRequiredService<LocalUpdater>().CheckAsync(status.CentralUrl, stoppingToken))
                        break; // the updater is now stopping this service; leave the loop
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception ex) { _logger.LogError(ex, "Local sync loop failed"); }
            // Wakes on the sync signal or after the interval, whichever comes first, then waits
            // three more seconds; cancellation is swallowed here and the while condition ends the
            // loop.
            try { await _signal.WaitAsync(interval, stoppingToken); await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken); } catch (OperationCanceledException) { }
        }
    }
}

/// <summary>Checks the central server for a newer local edition and, when one exists, kicks
/// off the PowerShell updater and lets Windows stop this service so the updater's backup
/// and file copy don't race the running process. The updater starts the service again.</summary>
public class LocalUpdater
{
    /// <summary>
    /// Shape of the version response; any property missing from the JSON stays an empty string or
    /// zero.
    /// </summary>
    private sealed class PackageInfo { public string Version { get; set; } = ""; public string File { get; set; } = ""; public string Sha256 { get; set; } = ""; public long Size { get; set; } }

    /// <summary>
    /// One client shared by all instances; the ten-minute timeout also covers the package download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Static, so the launch flag and the hourly throttle survive even though a new LocalUpdater is
    /// resolved in each scope.
    /// </summary>
    private static bool _updateLaunched;
    private static DateTime _lastCheckUtc = DateTime.MinValue;

    private readonly IOptions<LocalOptions> _options;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly ILogger<LocalUpdater> _logger;

    public LocalUpdater(IOptions<LocalOptions> options, Microsoft.Extensions.Configuration.IConfiguration configuration, ILogger<LocalUpdater> logger)
    { _options = options; _configuration = configuration; _logger = logger; }

    /// <returns>True when an update was launched and this host should exit.</returns>
    public async Task<bool> CheckAsync(string centralUrl, CancellationToken ct)
    {
        // Once launched, the service is exiting; never launch a second updater.
        if (_updateLaunched) return false;

        // The status loop runs every few minutes (and again right after each sync);
        // check for updates at most hourly so we don't hammer the central server.
        if (DateTime.UtcNow - _lastCheckUtc < TimeSpan.FromHours(1)) return false;
        // The time is stamped before the request, so a failed, declined or aborted check also
        // waits a full hour.
        _lastCheckUtc = DateTime.UtcNow;

        var updater = Path.Combine(AppContext.BaseDirectory, "update-local.ps1");
        if (!File.Exists(updater)) return false; // pre-updater install; nothing to do

        try
        {
            using var res = await Http.GetAsync(centralUrl.TrimEnd('/') + "/api/v1/local/version", ct);
            if (!res.IsSuccessStatusCode) return false;
            var info = await res.Content.ReadFromJsonAsync<PackageInfo>(ct);
            // An unparsable version on either side, or a latest version not above the current one,
            // means no update; for example, 1.4.0 against 1.4.0 returns false.
            if (info is null || !Version.TryParse(info.Version, out var latest)
                || !Version.TryParse(_options.Value.AppVersion, out var current) || latest <= current)
                return false;

            _logger.LogInformation("Local edition update available: {Current} -> {Latest}", current, latest);

            var dataRoot = _configuration["App:DataPath"] ?? "data";
            // A relative data path is resolved against the application's base directory, not the
            // working directory.
            dataRoot = Path.IsPathRooted(dataRoot) ? dataRoot : Path.Combine(AppContext.BaseDirectory, dataRoot);
            var dir = Path.Combine(dataRoot, "updates");
            Directory.CreateDirectory(dir);
            var updatesRoot = Path.GetFullPath(dir);
            // The server-supplied file name is combined and normalised; the prefix test, with a
            // trailing separator, rejects names that resolve outside updates, such as ones using
            // .. or an absolute path.
            var zip = Path.GetFullPath(Path.Combine(updatesRoot, info.File));
            if (!zip.StartsWith(updatesRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Package file name {File} does not resolve inside the updates folder; update aborted", info.File);
                return false;
            }

            // The inner using blocks close the file before it is reopened for hashing.
            await using (var stream = await Http.GetStreamAsync(centralUrl.TrimEnd('/') + "/public/local/" + Uri.EscapeDataString(info.File), ct))
            await using (var file = File.Create(zip))
                await stream.CopyToAsync(file, ct);

            // Verify the download matches what the server advertised before installing.
            await using (var file = File.OpenRead(zip))
            {
                // The hash is lowercase hex and the comparison ignores case, so an uppercase value
                // in the response still matches.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct)).ToLowerInvariant();
                if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("Downloaded package hash mismatch; update aborted");
                    File.Delete(zip);
                    return false;
                }
            }

            // The install root is the parent of the application's base directory, and it is also
            // used as the updater's working directory.
            var installRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            var startInfo = new ProcessStartInfo("powershell.exe")
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = installRoot };
            // Each entry goes through ArgumentList as a separate argument, so paths containing
            // spaces need no manual quoting.
            foreach (var argument in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", updater, "-Zip", zip, "-InstallRoot", installRoot, "-ServiceName", "SolmeRen" })
                startInfo.ArgumentList.Add(argument);
            Process.Start(startInfo);
            // Set only after Process.Start returns; if the start throws, the catch below logs it
            // and a later check may try again.
            _updateLaunched = true;
            _logger.LogInformation("Updater launched for version {Version}; the service will restart shortly", info.Version);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        catch (Exception ex) { _logger.LogWarning(ex, "Update check failed"); return false; }
    }
}
