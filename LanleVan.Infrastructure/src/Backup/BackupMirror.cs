/*
 * Keeps a local copy of a remote source's files and database up to date on a timer.
 * BackupMirrorService builds one HttpClient carrying the backup key header and calls
 * BackupMirror.RunOnceAsync repeatedly until the host stops. Each pass loads a JSON state file
 * holding a cursor and running totals, then pages through manifests. It downloads the database
 * when its stamp changed and downloads each listed file, saving state after every step. A purge
 * runs at most once an hour and deletes old attendance photos, and the shared BackupMirrorStatus
 * receives each pass's outcome and the saved totals.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LanleVan.Infrastructure.Backup;

/// Live status of the mirror loop.
public class BackupMirrorStatus
{
    /// <summary>
    /// Set at the start of every pass, even one that later fails.
    /// </summary>
    public DateTime? LastRunUtc { get; set; }
    /// <summary>
    /// Set only when a pass ends without error, at the same moment LastError is cleared.
    /// </summary>
    public DateTime? LastSuccessUtc { get; set; }
    public DateTime? DatabaseUtc { get; set; }
    /// <summary>
    /// Copied from the saved state at the end of each pass, so these totals carry across restarts.
    /// </summary>
    public long FilesCopied { get; set; }
    public long FilesRemoved { get; set; }
    public string? LastError { get; set; }
}

/// One pass copies whatever changed since the last one. A cursor, not the
/// wall clock: the source reads the clock while walking thousands of files,
/// and what it wrote in that window must not be left out forever.
public class BackupMirror
{
    private readonly BackupLayout _layout;
    private readonly IOptions<BackupOptions> _options;
    private readonly BackupMirrorStatus _status;
    private readonly ILogger<BackupMirror> _logger;

    public BackupMirror(BackupLayout layout, IOptions<BackupOptions> options, BackupMirrorStatus status,
        ILogger<BackupMirror> logger)
    { _layout = layout; _options = options; _status = status; _logger = logger; }

    /// <summary>
    /// Save creates DataRoot before writing here.
    /// </summary>
    private string StateFile => Path.Combine(_layout.DataRoot, "backup-mirror.json");

    private sealed class State
    {
        /// <summary>
        /// Ticks stamp of the last file copied, sent as since so the next manifest starts after it;
        /// a new state starts at 0, which asks for everything.
        /// </summary>
        public long Cursor { get; set; }
        /// <summary>
        /// Source stamp of the last downloaded database; any other stamp, including the first one
        /// seen after 0, triggers a fresh download.
        /// </summary>
        public long DatabaseStamp { get; set; }
        public long FilesCopied { get; set; }
        public long FilesRemoved { get; set; }
        public DateTime? DatabaseUtc { get; set; }
    }

    /// <summary>
    /// A missing file, unreadable JSON or a null result all give a fresh State, so the next pass
    /// copies everything again.
    /// </summary>
    private State Load()
    {
        try
        {
            if (File.Exists(StateFile))
                return JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile)) ?? new State();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Backup state unreadable; starting over"); }
        return new State();
    }

    private void Save(State state)
    {
        Directory.CreateDirectory(_layout.DataRoot);
        var temp = StateFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state));
        // Writing to a temp file and then moving it over the real one means an interrupted write
        // leaves the previous state intact.
        File.Move(temp, StateFile, true);
    }

    /// <summary>
    /// Returns the files copied in this pass. Failures are recorded in the status instead of
    /// thrown; only cancellation through ct escapes.
    /// </summary>
    public async Task<int> RunOnceAsync(HttpClient http, CancellationToken ct)
    {
        _status.LastRunUtc = DateTime.UtcNow;
        var state = Load();
        var copied = 0;
        try
        {
            // A manifest comes in portions, so a mass photo upload costs
            // another round trip instead of one huge answer.
            for (var portion = 0; portion < 1_000; portion++)
            {
                ct.ThrowIfCancellationRequested();
                // The limit is clamped to 1..2000, so a PortionFiles of 5000 asks for 2000 and 0
                // asks for 1. After 1000 portions the pass stops even if More is set, and the next
                // pass resumes from the saved cursor.
                var manifest = await http.GetFromJsonAsync<BackupManifest>(
                    $"api/v1/backup/manifest?since={state.Cursor}&limit={Math.Clamp(_options.Value.PortionFiles, 1, 2_000)}", ct)
                    ?? throw new InvalidOperationException("Empty answer from the source.");

                // The database is checked only with the first portion of a pass.
                if (portion == 0 && manifest.Database is { } database && database.Stamp != state.DatabaseStamp)
                {
                    await DownloadAsync(http, "api/v1/backup/database", _layout.ReplicaPath, ct);
                    // Removing the old journal files keeps SQLite from pairing the fresh replica
                    // with a previous file's -wal or -shm.
                    foreach (var sidecar in new[] { "-wal", "-shm" })
                        try { File.Delete(_layout.ReplicaPath + sidecar); } catch { }
                    state.DatabaseStamp = database.Stamp;
                    state.DatabaseUtc = DateTime.UtcNow;
                    Save(state);
                }

                foreach (var file in manifest.Files)
                {
                    // Throwing aborts the whole pass before the cursor moves, so this portion is
                    // requested again next time.
                    var target = _layout.Resolve(file.P)
                        ?? throw new InvalidOperationException("The source sent a file name outside the backup folders: " + file.P);
                    await DownloadAsync(http, "api/v1/backup/file?path=" + Uri.EscapeDataString(file.P), target, ct);
                    // The file takes the source's stamp, which the purge later compares against
                    // its cutoff; a failure to set it is ignored.
                    try { File.SetLastWriteTimeUtc(target, new DateTime(file.T, DateTimeKind.Utc)); } catch { }
                    copied++;
                }
                // Only after the files land, so an interrupted pass is retried
                // in full on the next one.
                if (manifest.Files.Count > 0)
                {
                    // Relies on the manifest being sorted by stamp. For portion stamps 100, 200,
                    // 200 the cursor becomes 200 and the next request asks since=200.
                    state.Cursor = manifest.Files[^1].T;
                    state.FilesCopied += manifest.Files.Count;
                    Save(state);
                }
                if (!manifest.More) break;
            }

            // Photos past their plan's retention are no longer needed in the
            // copy either.
            if (DateTime.UtcNow - _lastPurgeUtc > TimeSpan.FromHours(1))
            {
                // _lastPurgeUtc starts at MinValue, so the first pass purges. It is set only after
                // the purge returns, so a failed purge is retried on the next pass.
                var removed = await PurgeExpiredPhotosAsync(http, ct);
                _lastPurgeUtc = DateTime.UtcNow;
                if (removed > 0)
                {
                    state.FilesRemoved += removed;
                    Save(state);
                    _logger.LogInformation("Backup: {Count} photos past their plan's retention removed from the copy", removed);
                }
            }

            _status.LastSuccessUtc = DateTime.UtcNow;
            _status.LastError = null;
            if (copied > 0) _logger.LogInformation("Backup: {Count} files copied", copied);
        }
        // Only the host's own stop ends the pass silently; a request that outlasts the client's
        // timeout is a failed pass like any other, retried on the next one.
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _status.LastError = ex.Message;
            _logger.LogWarning("Backup pass failed (will retry): {Error}", ex.Message);
        }
        // Reached after success or a recorded failure, so the status shows what was saved even for
        // a partial pass.
        _status.FilesCopied = state.FilesCopied;
        _status.FilesRemoved = state.FilesRemoved;
        _status.DatabaseUtc = state.DatabaseUtc;
        return copied;
    }

    private DateTime _lastPurgeUtc = DateTime.MinValue;

    /// <summary>
    /// The policy maps company id strings to retention days, and keys that are not GUIDs are
    /// skipped. With 30 days and a grace of 3, photos older than 33 days go; with 2 days, the
    /// seven-day floor gives 10.
    /// </summary>
    public async Task<int> PurgeExpiredPhotosAsync(HttpClient http, CancellationToken ct)
    {
        var policy = await http.GetFromJsonAsync<Dictionary<string, int>>("api/v1/backup/retention", ct)
                     ?? new Dictionary<string, int>();
        var grace = Math.Clamp(_options.Value.RetentionGraceDays, 0, 365);
        var removed = 0;
        foreach (var (companyId, retentionDays) in policy)
        {
            if (!Guid.TryParse(companyId, out var id)) continue;
            // Photos are kept for at least seven days whatever the plan says.
            var cutoff = DateTime.UtcNow.AddDays(-(Math.Max(7, retentionDays) + grace));
            // Only each company's attendance folder is purged, including its subfolders.
            var companyDir = Path.Combine(_layout.StorageRoot, "companies", id.ToString(), "attendance");
            if (!Directory.Exists(companyDir)) continue;
            foreach (var file in new DirectoryInfo(companyDir).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                if (file.LastWriteTimeUtc >= cutoff) continue;
                try { file.Delete(); removed++; }
                catch (Exception ex) { _logger.LogWarning("Backup: could not remove {File}: {Error}", file.FullName, ex.Message); }
            }
        }
        return removed;
    }

    /// <summary>
    /// Streams the body to target.download and then moves it over target, so target never holds a
    /// partial file. A non-success status throws before any write, and FileMode.Create overwrites
    /// any leftover temp file.
    /// </summary>
    private static async Task DownloadAsync(HttpClient http, string url, string target, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temp = target + ".download";
        using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None);
            await response.Content.CopyToAsync(output, ct);
        }
        File.Move(temp, target, true);
    }
}

/// Continuously pulls the live deployment into this machine: attendance
/// photos, the application's other uploads and the database, on a timer.
public class BackupMirrorService : BackgroundService
{
    private readonly BackupMirror _mirror;
    private readonly IOptions<BackupOptions> _options;
    private readonly ILogger<BackupMirrorService> _logger;

    public BackupMirrorService(BackupMirror mirror, IOptions<BackupOptions> options,
        ILogger<BackupMirrorService> logger)
    { _mirror = mirror; _options = options; _logger = logger; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var options = _options.Value;
        // Without a source URL or key, the service ends at once and never runs a pass.
        if (string.IsNullOrWhiteSpace(options.SourceUrl) || string.IsNullOrWhiteSpace(options.Key)) return;

        // The 15-minute timeout applies to each request; one that runs longer fails the pass
        // rather than stopping the service.
        using var http = new HttpClient
        {
            BaseAddress = new Uri(options.SourceUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(15)
        };
        http.DefaultRequestHeaders.Add("X-Backup-Key", options.Key);
        _logger.LogInformation("Backup mirror: copying from {Source} every {Minutes} minutes",
            options.SourceUrl, options.IntervalMinutes);

        // Waits 10 seconds before the first pass; a stop during the wait ends the service quietly.
        try { await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // The interval is clamped to 1..1440 minutes, so 0 becomes 1. It is measured from the end
        // of each pass.
        var interval = TimeSpan.FromMinutes(Math.Clamp(options.IntervalMinutes, 1, 1_440));
        while (!stoppingToken.IsCancellationRequested)
        {
            // RunOnceAsync absorbs other errors, so only cancellation from the host's stop reaches
            // this catch.
            try { await _mirror.RunOnceAsync(http, stoppingToken); }
            catch (OperationCanceledException) { return; }
            try { await Task.Delay(interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
