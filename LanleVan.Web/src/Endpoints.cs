/*
 * Maps three groups of minimal-API endpoints. The first group syncs with a licence: it pushes and
 * pulls rows and uploads and downloads files. The second is backup access behind a shared key. The
 * third is anonymous download of the published local-edition package. Each sync handler first
 * authenticates the X-License header through LicenseService. It then confines any file path to
 * that licence's company folder through CompanyPath, and records pushes and pulls with TouchAsync.
 * A DomainException thrown here reaches the middleware in Program, which answers with its status
 * and code.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Licensing;
using LanleVan.Application.Services;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Infrastructure.Backup;
using LanleVan.Infrastructure.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace LanleVan.Web;

/// <summary>The HTTP endpoints the project's own clients call: the local edition, the backup mirror and the updater.</summary>
public static class Endpoints
{
    /// <summary>
    /// The most rows one pull returns; HasMore tells the client to pull again.
    /// </summary>
    private const int PullBatch = 2000;

    public static void MapSyncEndpoints(this WebApplication app)
    {
        // This route needs no licence and returns the PEM as plain text.
        app.MapGet("/api/v1/license/public-key", (ILicenseSigner signer) => Results.Text(signer.PublicKeyPem));

        app.MapPost("/api/v1/sync/push", async (HttpContext http, SyncPushRequest body, LicenseService licenses,
            ICurrentTenant tenant, ISyncEngine engine, IFileStorage files, CancellationToken ct) =>
        {
            var license = await licenses.AuthenticateAsync(http.Request.Headers["X-License"].ToString(), ct);
            // The tenant comes from the authenticated licence, not from the request body, and is
            // set before anything is imported.
            tenant.SetCompany(license.CompanyId);
            var result = await engine.ImportAsync(license.CompanyId, body.Rows, ct);
            // These are the distinct paths that imported rows reference, lie inside the company
            // folder and are not stored yet. The client is expected to upload them through POST
            // /sync/file. Paths outside the folder are dropped without being reported.
            var missing = result.FilePaths.Distinct()
                .Where(p => CompanyPath(license, p) is { } path && !files.Exists(path)).ToList();
            // Records the push with the applied count and the first import error, if there was
            // one.
            await licenses.TouchAsync(license.Id, body.MachineName, body.AppVersion, result.Applied, null,
                result.Errors.FirstOrDefault(), true, ct);
            return new SyncPushResponse { Applied = result.Applied, Errors = result.Errors, MissingFiles = missing, ServerTime = DateTime.UtcNow };
        });

        app.MapPost("/api/v1/sync/pull", async (HttpContext http, SyncPullRequest body, LicenseService licenses,
            IAppDbContext db, ISyncEngine engine, CancellationToken ct) =>
        {
            var text = http.Request.Headers["X-License"].ToString();
            LicenseKey license;
            // Only the license_revoked refusal is caught. Every other authentication failure
            // propagates as its DomainException.
            try { license = await licenses.AuthenticateAsync(text, ct); }
            catch (DomainException ex) when (ex.Code == "license_revoked")
            {
                // A genuine but revoked licence learns its state instead of a bare refusal.
                await licenses.TouchAsync(LicenseCodec.Peek(text)!.LicenseId, body.MachineName, body.AppVersion, null, null, ex.Message, false, ct);
                // The revoked licence gets a normal response that carries no rows, with Revoked
                // set.
                return new SyncPullResponse { ServerTime = DateTime.UtcNow, License = new SyncLicenseStatus { Revoked = true } };
            }
            // Returns at most PullBatch rows for the licence's company, starting from the client's
            // Since mark.
            var export = await engine.ExportAsync(license.CompanyId, null, body.Since, PullBatch, ct);
            // The newest unrevoked key of the company is looked up. When it is not the caller's
            // key, its text goes back as RenewedKey so the client can switch keys; otherwise
            // RenewedKey stays null.
            var newest = await db.LicenseKeys.Where(l => l.CompanyId == license.CompanyId && l.RevokedAt == null)
                .OrderByDescending(l => l.CreatedAt).FirstAsync(ct);
            await licenses.TouchAsync(license.Id, body.MachineName, body.AppVersion, null, export.Rows.Count, null, true, ct);
            return new SyncPullResponse
            {
                Rows = export.Rows, HasMore = export.HasMore, ServerTime = DateTime.UtcNow,
                License = new SyncLicenseStatus { RenewedKey = newest.Id == license.Id ? null : newest.Key },
            };
        });

        app.MapPost("/api/v1/sync/file", async (HttpContext http, LicenseService licenses, IFileStorage files, CancellationToken ct) =>
        {
            var license = await licenses.AuthenticateAsync(http.Request.Headers["X-License"].ToString(), ct);
            var form = await http.Request.ReadFormAsync(ct);
            // An upload outside the licence's company folder is refused before the form's file is
            // read.
            var path = CompanyPath(license, form["path"].ToString()) ?? throw DomainException.Validation("مسار الملف غير صالح.");
            var file = form.Files["file"] ?? throw DomainException.Validation("الملف مفقود.");
            await using var stream = file.OpenReadStream();
            // SaveAsync overwrites, so uploading the same path again replaces the stored file.
            await files.SaveAsync(path, stream, ct);
            return Results.Ok();
        });

        app.MapGet("/api/v1/sync/file", async (HttpContext http, string path, LicenseService licenses, IFileStorage files, CancellationToken ct) =>
        {
            var license = await licenses.AuthenticateAsync(http.Request.Headers["X-License"].ToString(), ct);
            var relative = CompanyPath(license, path) ?? throw DomainException.Validation("مسار الملف غير صالح.");
            // Checking Exists first turns a missing file into a 404 instead of the exception
            // OpenReadAsync would raise.
            return files.Exists(relative)
                ? Results.Stream(await files.OpenReadAsync(relative, ct), "application/octet-stream")
                : Results.NotFound();
        });
    }

    /// <summary>A relative path inside the licence's company folder, or null.</summary>
    private static string? CompanyPath(LicenseKey license, string? path)
    {
        // Backslashes are normalised first. A null path becomes empty and fails the prefix test.
        path = (path ?? "").Replace('\\', '/');
        // Empty, "." and ".." segments are refused. For example, "companies/{id}/../x",
        // "companies/{id}//x" and a trailing slash all give null.
        return path.StartsWith($"companies/{license.CompanyId}/", StringComparison.Ordinal)
               && !path.Split('/').Any(part => part is "" or "." or "..") ? path : null;
    }

    public static void MapBackupEndpoints(this WebApplication app)
    {
        // The filter covers every route in the group and reads the key on each request. An unset
        // or empty key refuses all callers.
        var backup = app.MapGroup("/api/v1/backup").AddEndpointFilter(async (context, next) =>
        {
            // Only with the configured, non-empty key.
            var key = context.HttpContext.RequestServices.GetRequiredService<IOptions<BackupOptions>>().Value.Key;
            return string.IsNullOrEmpty(key) || context.HttpContext.Request.Headers["X-Backup-Key"] != key
                ? Results.Unauthorized()
                : await next(context);
        });
        // Defaults to since 0 and 500 entries.
        backup.MapGet("/manifest", (long? since, int? limit, BackupSource source) => source.Manifest(since ?? 0, limit ?? 500));
        // A null stream from BackupSource becomes a 404.
        backup.MapGet("/database", (BackupSource source) =>
            source.OpenDatabaseSnapshot() is { } stream ? Results.Stream(stream, "application/octet-stream") : Results.NotFound());
        backup.MapGet("/file", (string path, BackupSource source) =>
            source.OpenFile(path) is { } stream ? Results.Stream(stream, "application/octet-stream") : Results.NotFound());
        // Maps each company id, as a string, to the PhotoRetentionDays of its plan.
        backup.MapGet("/retention", async (IAppDbContext db, CancellationToken ct) =>
            await db.Companies.Select(c => new { c.Id, c.Plan.PhotoRetentionDays })
                .ToDictionaryAsync(c => c.Id.ToString(), c => c.PhotoRetentionDays, ct));
    }

    /// <summary>
    /// The published local-edition package: data/local/version.json ({ Version, File, Sha256, Size })
    /// beside the package file. Nothing is answered when none is published.
    /// </summary>
    public static void MapLocalEditionEndpoints(this WebApplication app)
    {
        // The folder is rebuilt from configuration on each request.
        string Folder() => Path.Combine(StorageOptions.DataRoot(app.Configuration), "local");
        app.MapGet("/api/v1/local/version", () =>
        {
            var path = Path.Combine(Folder(), "version.json");
            return File.Exists(path) ? Results.File(path, "application/json") : Results.NotFound();
        });
        app.MapGet("/public/local/{file}", (string file) =>
        {
            var path = Path.Combine(Folder(), file);
            // Only a bare file name passes: a name with any separator differs from its
            // GetFileName. version.json is excluded here because it is served by its own route.
            return file == Path.GetFileName(file) && file != "version.json" && File.Exists(path)
                ? Results.File(path, "application/octet-stream", file)
                : Results.NotFound();
        });
    }
}
