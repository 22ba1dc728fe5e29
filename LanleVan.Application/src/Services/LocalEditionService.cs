/*
 * Runs the on-premise edition's licensing and synchronization against a central platform, keeping
 * all of its state as key/value rows in the LocalSettings table. Activation fetches the platform's
 * public key, verifies the license, stores the license, the platform address, the key and the
 * company, then runs a first sync. A sync pushes locally changed rows in batches and uploads files
 * the platform reports missing. It then pulls remote rows in batches, downloads referenced files
 * not yet on disk, and records cursors, revocation, a renewed license, a trusted time and the last
 * error. Status reads these settings back to derive expiry, grace and a backwards-clock flag, and
 * that flag gates clock-in.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using LanleVan.Application.Abstractions;
using LanleVan.Application.Licensing;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LanleVan.Application.Services;

/// <summary>
/// On-premise edition: activation, the sync engine and the anti-tamper clock.
/// </summary>
public class LocalEditionService : ILocalEdition
{
    // LocalSetting keys.
    public const string KeyLicense = "license";
    public const string KeyCentral = "centralUrl";
    public const string KeyPublicKey = "publicKey";
    public const string KeyCompany = "companyId";
    public const string KeyLastPull = "lastPull";    // watermark on central time
    /// <summary>
    /// Holds local time: the start of the last push minus one minute, so rows stamped while a push
    /// runs are exported again on the next run.
    /// </summary>
    public const string KeyLastPush = "lastPush";
    public const string KeyTrusted = "trustedUtc";   // last trusted time seen
    public const string KeyLastError = "lastError";
    public const string KeyLastSync = "lastSyncAt";
    /// <summary>
    /// Stored as "1" or "0"; status treats only "1" as revoked.
    /// </summary>
    public const string KeyRevoked = "revoked";
    public const string KeyLastPushed = "lastPushed"; // rows applied by the central side
    public const string KeyLastPulled = "lastPulled"; // rows applied here

    /// <summary>
    /// Page size passed to the engine for each export round; the push keeps looping while the
    /// engine reports more rows.
    /// </summary>
    private const int Batch = 2000;

    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    private readonly ISyncEngine _engine;
    private readonly IFileStorage _files;
    private readonly IOptions<LocalOptions> _options;
    private readonly TimeProvider _clock;
    private readonly ILogger<LocalEditionService> _logger;

    /// <summary>Asks the sync worker to run soon.</summary>
    private readonly ISyncSignal _signal;

    public LocalEditionService(IAppDbContext db, ICurrentTenant tenant, ISyncEngine engine,
        IFileStorage files, IOptions<LocalOptions> options, TimeProvider clock, ILogger<LocalEditionService> logger,
        ISyncSignal signal)
    {
        _signal = signal;
        _db = db; _tenant = tenant; _engine = engine; _files = files;
        _options = options; _clock = clock; _logger = logger;
    }

    /// <summary>Whether this build runs as the local edition.</summary>
    public bool Enabled => _options.Value.Enabled;

    /// <summary>Current UTC time from the injected clock.</summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Loads every setting in one untracked query, so the dictionary is a snapshot that later
    /// SetAsync writes do not update; a duplicate key would make ToDictionaryAsync throw.
    /// </summary>
    private async Task<Dictionary<string, string>> SettingsAsync(CancellationToken ct) =>
        await _db.LocalSettings.AsNoTracking().ToDictionaryAsync(s => s.Key, s => s.Value, ct);

    /// <summary>
    /// Upserts one setting and saves at once, so each call is its own save and a sync that fails
    /// midway keeps every setting written before the failure.
    /// </summary>
    private async Task SetAsync(string key, string value, CancellationToken ct)
    {
        var row = await _db.LocalSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
        if (row == null) _db.LocalSettings.Add(new LocalSetting { Key = key, Value = value, UpdatedAt = Now });
        else { row.Value = value; row.UpdatedAt = Now; }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Parses a stored round-trip ("O") timestamp and forces its kind to Utc; a missing or
    /// unparsable value yields null, which callers read as no cursor or no trusted time.
    /// </summary>
    private static DateTime? Date(Dictionary<string, string> s, string key) =>
        s.TryGetValue(key, out var v) && DateTime.TryParse(v, null, DateTimeStyles.RoundtripKind, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null;

    /// <summary>
    /// Set on every status read to whether a license text is stored; being static, it is shared by
    /// all instances.
    /// </summary>
    public static bool? ActivatedCache { get; set; }

    public async Task<LocalStatus> GetStatusAsync(CancellationToken ct)
    {
        var s = await SettingsAsync(ct);
        ActivatedCache = !string.IsNullOrEmpty(s.GetValueOrDefault(KeyLicense));
        var st = new LocalStatus
        {
            Enabled = Enabled,
            CentralUrl = s.GetValueOrDefault(KeyCentral) ?? _options.Value.CentralUrl,
            AppVersion = _options.Value.AppVersion,
        };

        var text = s.GetValueOrDefault(KeyLicense);
        // Without a license only Enabled, CentralUrl and AppVersion are filled; every other field
        // keeps its default.
        if (string.IsNullOrEmpty(text)) return st;

        st.Activated = true;
        // Peek decodes the license text without checking its signature; if it yields null, the
        // expiry block below is skipped.
        st.License = LicenseCodec.Peek(text);
        st.Revoked = s.GetValueOrDefault(KeyRevoked) == "1";
        st.LastSyncAt = Date(s, KeyLastSync);
        st.LastPullCursor = Date(s, KeyLastPull);
        st.LastPushCursor = Date(s, KeyLastPush);
        st.LastError = s.GetValueOrDefault(KeyLastError);
        // Counts that are missing or unparsable read as zero.
        st.LastPushed = int.TryParse(s.GetValueOrDefault(KeyLastPushed), out var pu) ? pu : 0;
        st.LastPulled = int.TryParse(s.GetValueOrDefault(KeyLastPulled), out var pl) ? pl : 0;

        // Example: expiry on day 10 at noon with GraceDays 7 ends grace on day 17 at noon; at day
        // 9 00:00 DaysLeft is ceil(1.5) = 2; on day 12 InGrace is true and DaysLeft clamps to 0;
        // after day 17 noon Expired is true.
        if (st.License is { } lp)
        {
            var now = Now;
            st.GraceEndsAt = lp.ExpiresAt.AddDays(lp.GraceDays);
            st.DaysLeft = Math.Max(0, (int)Math.Ceiling((lp.ExpiresAt - now).TotalDays));
            st.InGrace = now > lp.ExpiresAt && now <= st.GraceEndsAt;
            st.Expired = now > st.GraceEndsAt;
        }

        var trusted = Date(s, KeyTrusted);
        // Flags the clock only when it is more than ten minutes behind the last trusted time; with
        // trusted 12:00, a local 11:49 is flagged and 11:51 is not.
        st.ClockTampered = trusted is { } t && Now < t.AddMinutes(-10);
        return st;
    }

    /// <summary>
    /// Returns null when clock-in is allowed, including when the local edition is off, otherwise a
    /// user-facing message for the first failing check in the order: not activated, revoked,
    /// expired past grace, clock moved back; being in grace does not block.
    /// </summary>
    public async Task<string?> ClockInBlockReasonAsync(CancellationToken ct)
    {
        if (!Enabled) return null;
        var st = await GetStatusAsync(ct);
        if (!st.Activated) return "النسخة المحلية غير مفعّلة بعد. أدخل مفتاح الترخيص من صفحة الإعداد.";
        if (st.Revoked) return "تم إلغاء ترخيص هذه النسخة من المنصة. تواصل مع QuanoVex.";
        if (st.Expired) return "انتهت صلاحية الترخيص وفترة السماح. جدّد الاشتراك لمتابعة تسجيل الدوام.";
        if (st.ClockTampered) return "تم تغيير ساعة الجهاز إلى الخلف. أعد ضبط الوقت أو نفّذ مزامنة مع المنصة.";
        return null;
    }

    public async Task<LocalStatus> ActivateAsync(string licenseText, string? centralUrl, CancellationToken ct)
    {
        if (!Enabled) throw DomainException.Validation("هذه النسخة ليست نسخة محلية.");
        // Null becomes an empty string and surrounding whitespace is removed before decoding.
        licenseText = (licenseText ?? "").Trim();

        var peek = LicenseCodec.Peek(licenseText)
            ?? throw DomainException.Validation("صيغة الترخيص غير صحيحة.");

        // The address comes from the argument, else from the license itself, else from
        // configuration; trailing slashes are stripped so API paths can be appended directly.
        var central = (string.IsNullOrWhiteSpace(centralUrl) ? peek.CentralUrl : centralUrl)
            .Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(central)) central = _options.Value.CentralUrl.TrimEnd('/');
        if (!Uri.TryCreate(central, UriKind.Absolute, out _))
            throw DomainException.Validation("رابط المنصة غير صالح.");

        string pem;
        // Any failure reaching the platform is rethrown as a validation error carrying the address
        // and the exception message.
        try { pem = await Http.GetStringAsync(central + "/api/v1/license/public-key", ct); }
        catch (Exception ex) { throw DomainException.Validation($"تعذر الاتصال بالمنصة ({central}): {ex.Message}"); }

        using var key = ECDsa.Create();
        try { key.ImportFromPem(pem); }
        catch { throw DomainException.Validation("المنصة أعادت مفتاحاً عاماً غير صالح."); }

        // Verify returns either a payload or an error message, and the error is shown as it is.
        var (payload, error) = LicenseCodec.Verify(licenseText, key);
        if (payload == null) throw DomainException.Validation(error!);
        // A license already past its grace window is refused, the same rule that sets Expired in
        // status.
        if (Now > payload.ExpiresAt.AddDays(payload.GraceDays))
            throw DomainException.Validation("هذا الترخيص منتهي الصلاحية.");

        // A database serves exactly one company: refuse to re-point it.
        var existing = (await SettingsAsync(ct)).GetValueOrDefault(KeyCompany);
        // An unparsable stored company id does not block activation; only a different valid id
        // does.
        if (existing != null && Guid.TryParse(existing, out var current) && current != payload.CompanyId)
            throw DomainException.Validation("هذه النسخة مفعّلة لشركة أخرى؛ لا يمكن تبديل الشركة على نفس قاعدة البيانات.");

        // Each setting is saved separately before the first sync; revoked is reset and the last
        // error cleared so status starts fresh.
        await SetAsync(KeyLicense, licenseText, ct);
        await SetAsync(KeyCentral, central, ct);
        await SetAsync(KeyPublicKey, pem, ct);
        await SetAsync(KeyCompany, payload.CompanyId.ToString(), ct);
        await SetAsync(KeyRevoked, "0", ct);
        await SetAsync(KeyLastError, null, ct);

        // A failed first sync does not undo activation; its errors are logged and also surface as
        // LastError in the returned status.
        var first = await RunSyncAsync(ct);
        if (!first.Ok) _logger.LogWarning("Initial sync finished with errors: {Errors}", string.Join("; ", first.Errors));
        return await GetStatusAsync(ct);
    }

    /// <summary>
    /// Returns a result instead of throwing: per-row and per-file errors are collected, and any
    /// exception from the push or pull requests ends the run with its message added and saved as
    /// the last error.
    /// </summary>
    public async Task<SyncRunResult> RunSyncAsync(CancellationToken ct)
    {
        var result = new SyncRunResult();
        var s = await SettingsAsync(ct);
        var license = s.GetValueOrDefault(KeyLicense);
        // Settings are read once here, so both cursors come from this snapshot.
        if (!Enabled || string.IsNullOrEmpty(license) ||
            !Guid.TryParse(s.GetValueOrDefault(KeyCompany), out var companyId))
        { result.Errors.Add("not activated"); return result; }

        var central = (s.GetValueOrDefault(KeyCentral) ?? _options.Value.CentralUrl).TrimEnd('/');
        // The company is set on the tenant context before the engine exports or imports anything.
        _tenant.SetCompany(companyId);
        var machine = Environment.MachineName;
        var version = _options.Value.AppVersion;

        try
        {
            // --- PUSH ---------------------------------------------------------------
            var pushSince = Date(s, KeyLastPush);
            // Captured before exporting; the saved push cursor is this time minus a minute, so
            // rows changed during the push are sent again next run.
            var pushStart = Now;
            var missingFiles = new List<string>();
            DateTime? serverTime = null;
            while (true)
            {
                // Each round exports up to Batch rows changed after pushSince, then the cursor
                // moves to the newest Stamp in that batch; 4500 changed rows go out as 2000, 2000
                // and 500 when the engine reports more after the first two.
                var export = await _engine.ExportAsync(companyId, _engine.PushTables, pushSince, Batch, ct);
                if (export.Rows.Count > 0)
                {
                    var resp = await PostAsync<SyncPushResponse>(central, "/api/v1/sync/push", license,
                        new SyncPushRequest { Rows = export.Rows, MachineName = machine, AppVersion = version }, ct);
                    result.Pushed += resp.Applied;
                    // At most 20 errors are kept per batch.
                    result.Errors.AddRange(resp.Errors.Take(20));
                    missingFiles.AddRange(resp.MissingFiles);
                    serverTime = resp.ServerTime;
                }
                if (!export.HasMore) break;
                pushSince = export.Rows.Max(r => r.Stamp);
            }

            // Only distinct relative paths without ".." segments are uploaded; a file the storage
            // cannot open is skipped without an error.
            foreach (var path in missingFiles.Distinct().Where(IsRelativeStoragePath))
            {
                try
                {
                    await using var stream = await _files.OpenReadAsync(path, ct);
                    if (stream == null) continue;
                    using var form = new MultipartFormDataContent
                    {
                        { new StringContent(path), "path" },
                        { new StreamContent(stream), "file", Path.GetFileName(path) },
                    };
                    using var req = new HttpRequestMessage(HttpMethod.Post, central + "/api/v1/sync/file") { Content = form };
                    // File requests carry the license in the same X-License header as the JSON
                    // calls.
                    req.Headers.Add("X-License", license);
                    using var res = await Http.SendAsync(req, ct);
                    if (res.IsSuccessStatusCode) result.FilesUp++;
                    else result.Errors.Add($"file up {path}: {(int)res.StatusCode}");
                }
                catch (Exception ex) { result.Errors.Add($"file up {path}: {ex.Message}"); }
            }

            // The cursor is saved even when rows or files reported errors; only an exception skips
            // it, and then the next run repeats the whole push window.
            await SetAsync(KeyLastPush, pushStart.AddMinutes(-1).ToString("O"), ct);
            await SetAsync(KeyLastPushed, result.Pushed.ToString(), ct);

            // --- PULL ---------------------------------------------------------------
            var pullSince = Date(s, KeyLastPull);
            var filesWanted = new List<string>();
            SyncLicenseStatus? licenseStatus = null;
            while (true)
            {
                // Each page asks for rows after pullSince; server time and license status are
                // taken from the last page received.
                var resp = await PostAsync<SyncPullResponse>(central, "/api/v1/sync/pull", license,
                    new SyncPullRequest { Since = pullSince, MachineName = machine, AppVersion = version }, ct);
                serverTime = resp.ServerTime;
                licenseStatus = resp.License;
                if (resp.Rows.Count > 0)
                {
                    var imported = await _engine.ImportAsync(companyId, resp.Rows, ct);
                    result.Pulled += imported.Applied;
                    result.Errors.AddRange(imported.Errors.Take(20));
                    filesWanted.AddRange(imported.FilePaths);
                }
                if (!resp.HasMore)
                {
                    // Only the final page saves the pull cursor, as central time minus one minute;
                    // an exception on an earlier page leaves the old cursor, so those pages are
                    // fetched again.
                    await SetAsync(KeyLastPull, resp.ServerTime.AddMinutes(-1).ToString("O"), ct);
                    break;
                }
                // Between pages the cursor advances by the newest row Stamp rather than by server
                // time.
                pullSince = resp.Rows.Max(r => r.Stamp);
            }

            // Fetch only files not already on disk.
            foreach (var path in filesWanted.Distinct().Where(p => IsRelativeStoragePath(p) && !_files.Exists(p)))
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get,
                        central + "/api/v1/sync/file?path=" + Uri.EscapeDataString(path));
                    req.Headers.Add("X-License", license);
                    using var res = await Http.SendAsync(req, ct);
                    // A non-success download is skipped without adding an error.
                    if (!res.IsSuccessStatusCode) continue;
                    await using var stream = await res.Content.ReadAsStreamAsync(ct);
                    await _files.SaveAsync(path, stream, ct);
                    result.FilesDown++;
                }
                catch (Exception ex) { result.Errors.Add($"file down {path}: {ex.Message}"); }
            }

            await SetAsync(KeyLastPulled, result.Pulled.ToString(), ct);
            // License status is applied only when a pull page returned one; a renewed key that
            // differs from the stored text replaces it as received.
            if (licenseStatus != null)
            {
                await SetAsync(KeyRevoked, licenseStatus.Revoked ? "1" : "0", ct);
                if (!string.IsNullOrEmpty(licenseStatus.RenewedKey) && licenseStatus.RenewedKey != license)
                {
                    await SetAsync(KeyLicense, licenseStatus.RenewedKey, ct);
                    _logger.LogInformation("License renewed automatically from the platform.");
                }
            }

            // Trusted clock: central time when it is ahead of ours, never less.
            var trusted = serverTime is { } t && t > Now ? t : Now;
            await SetAsync(KeyTrusted, trusted.ToString("O"), ct);
            await SetAsync(KeyLastSync, Now.ToString("O"), ct);
            // Up to five errors joined by " | " are kept; a run with no errors clears the field.
            await SetAsync(KeyLastError, result.Errors.Count == 0 ? null : string.Join(" | ", result.Errors.Take(5)), ct);
        }
        catch (Exception ex)
        {
            result.Errors.Add(ex.Message);
            await SetAsync(KeyLastError, ex.Message, ct);
            _logger.LogWarning(ex, "Local sync failed");
        }
        return result;
    }

    /// <summary>
    /// Signals the sync worker to run soon, then advances the trusted clock locally without
    /// contacting the platform.
    /// </summary>
    public Task TouchClockAsync(CancellationToken ct)
    {
        if (!Enabled) return Task.CompletedTask;

        _signal.Request();

        return BumpTrustedClockAsync(ct);
    }

    public async Task BumpTrustedClockAsync(CancellationToken ct)
    {
        // Rewrite the trusted time at most once per half hour.
        var trusted = Date(await SettingsAsync(ct), KeyTrusted);
        // Because Now must exceed the stored value by more than 30 minutes, this only ever raises
        // the trusted time; a missing value is written immediately.
        if (trusted == null || Now > trusted.Value.AddMinutes(30))
            await SetAsync(KeyTrusted, Now.ToString("O"), ct);
    }

    /// <summary>
    /// Posts the body as JSON with the license header and reads a JSON reply; a non-success status
    /// throws with at most 200 characters of the response body, and a null body throws too, so the
    /// sync's catch records either as the run's error.
    /// </summary>
    private static async Task<T> PostAsync<T>(string central, string path, string license, object body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, central + path) { Content = JsonContent.Create(body) };
        req.Headers.Add("X-License", license);
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        using var res = await Http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            var err = await res.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"{path} -> {(int)res.StatusCode} {(err.Length > 200 ? err[..200] : err)}");
        }
        return await res.Content.ReadFromJsonAsync<T>(ct) ?? throw new HttpRequestException($"{path}: empty response");
    }

    /// <summary>A storage path must be relative and must not step out of the storage root.</summary>
    private static bool IsRelativeStoragePath(string path) =>
        !string.IsNullOrWhiteSpace(path) && !Path.IsPathRooted(path) &&
        !path.Split('/', '\\').Any(part => part == "..");

    /// <summary>
    /// One shared client with a 120-second timeout serves every instance for activation, sync
    /// requests and file transfers.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };
}
