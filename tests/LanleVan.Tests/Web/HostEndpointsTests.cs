/*
 * Integration tests that start the whole web program in-process through WebHost and call its HTTP
 * endpoints. WebHost points every data setting (data folder, main database, replica file, backup
 * key, owner login) into a fresh temp folder, so each host owns its files. Each test gets its own
 * host from the field initializer, and xUnit disposes it through IDisposable. The mirror test
 * starts a second host that pulls files and the database from the first one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanleVan.Application.Abstractions;
using LanleVan.Application.Services;
using LanleVan.Infrastructure.Backup;
using LanleVan.Infrastructure.Persistence;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LanleVan.Tests.Web;

/// <summary>The program as Program builds it, on its own data folder and database.</summary>
public sealed class WebHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// This is both the configured Backup:Key and the default header value, so Client() passes
    /// backup key checks unless it is given null or another string.
    /// </summary>
    public const string Key = "backup-key-1";
    /// <summary>
    /// The folder is created when the host is constructed, so two hosts never share storage or
    /// databases.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("lanlevan-web-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("App:DataPath", Root);
        builder.UseSetting("Database:ConnectionString", $"Data Source={Root}/app.db");
        builder.UseSetting("Replica:SqlitePath", Path.Combine(Root, "replica", "copy.db"));
        builder.UseSetting("Backup:Key", Key);
        builder.UseSetting("Platform:OwnerEmail", TestApp.OwnerEmail);
        builder.UseSetting("Platform:OwnerPassword", TestApp.OwnerPassword);
    }

    /// <summary>
    /// Passing null leaves out the X-Backup-Key header entirely; any other string is sent exactly
    /// as given.
    /// </summary>
    public HttpClient Client(string? backupKey = Key)
    {
        var client = CreateClient();
        if (backupKey != null) client.DefaultRequestHeaders.Add("X-Backup-Key", backupKey);
        return client;
    }

    /// <summary>
    /// Writes through the app's own IFileStorage, so the file lands wherever the program keeps
    /// stored files, and the path is relative to that store.
    /// </summary>
    public async Task SaveAsync(string path, string text) =>
        await Services.GetRequiredService<IFileStorage>().SaveAsync(path, new MemoryStream(Encoding.UTF8.GetBytes(text)));

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Pooled SQLite connections can keep app.db open. Clearing the pools first lets the folder
        // be deleted, and an IOException is ignored so a locked file does not fail teardown.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

public sealed class HostEndpointsTests : IDisposable
{
    private readonly WebHost _app = new();

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Compares the first 15 bytes with the text that SQLite database files begin with; data
    /// shorter than 15 bytes throws instead of returning false.
    /// </summary>
    private static bool IsSqlite(byte[] data) => Encoding.ASCII.GetString(data, 0, 15) == "SQLite format 3";

    [Fact]
    public async Task Public_key_is_a_pem_an_ecdsa_key_imports()
    {
        var pem = await _app.CreateClient().GetStringAsync("/api/v1/license/public-key");
        using var key = ECDsa.Create();
        key.ImportFromPem(pem);
        // A 256-bit size means the served PEM holds a P-256 curve key.
        Assert.Equal(256, key.KeySize);
    }

    [Fact]
    public async Task Sync_push_and_pull_refuse_a_malformed_or_unsigned_licence()
    {
        // Builds a base64url payload (padding removed, '+' and '/' swapped), so "payload.AAAA"
        // parses as a licence with a bogus signature, while "not-a-licence" covers the malformed
        // case.
        var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { LicenseId = Guid.NewGuid(), CompanyId = Guid.NewGuid() }))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var client = _app.CreateClient();
        // Two endpoints times two licences gives four requests. Each must return 401 with code
        // license_invalid and a non-empty message.
        foreach (var (url, body) in new (string, object)[] { ("/api/v1/sync/push", new SyncPushRequest()), ("/api/v1/sync/pull", new SyncPullRequest()) })
            foreach (var licence in new[] { "not-a-licence", payload + ".AAAA" })
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
                request.Headers.Add("X-License", licence);
                var response = await client.SendAsync(request);
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                var error = await response.Content.ReadFromJsonAsync<JsonElement>();
                Assert.Equal("license_invalid", error.GetProperty("code").GetString());
                Assert.False(string.IsNullOrEmpty(error.GetProperty("message").GetString()));
            }
    }

    [Fact]
    public async Task Backup_manifest_needs_the_key_and_lists_stored_files()
    {
        await _app.SaveAsync("docs/a.txt", "hello");
        const string url = "api/v1/backup/manifest?since=0&limit=10";
        Assert.Equal(HttpStatusCode.Unauthorized, (await _app.Client(null).GetAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _app.Client("wrong").GetAsync(url)).StatusCode);

        var manifest = await _app.Client().GetFromJsonAsync<BackupManifest>(url);
        // "hello" is 5 UTF-8 bytes, so Size must be 5. Assert.Single also fails if the path is
        // listed twice.
        Assert.Equal(5, Assert.Single(manifest!.Files, f => f.P == "docs/a.txt").Size);
        Assert.NotNull(manifest.Database);
    }

    [Fact]
    public async Task Backup_serves_a_database_snapshot_and_each_company_retention()
    {
        Guid companyId;
        // The registration runs in its own scope, which is disposed as soon as the company id is
        // read.
        using (var scope = _app.Services.CreateScope())
            companyId = (await scope.ServiceProvider.GetRequiredService<RegistrationService>().RegisterAsync(
                new RegisterRequest("Acme Web", "acmeweb", "Admin Web", "admin@acmeweb.test", "Admin-pass-1", "Asia/Amman"), default)).CompanyId;
        var client = _app.Client();

        Assert.True(IsSqlite(await client.GetByteArrayAsync("api/v1/backup/database")));

        // Retention maps the company id as a string to days. The expected value is read straight
        // from that company's plan in the database.
        var retention = await client.GetFromJsonAsync<Dictionary<string, int>>("api/v1/backup/retention");
        using var db = _app.Services.CreateScope();
        var days = await db.ServiceProvider.GetRequiredService<AppDbContext>().Companies
            .Where(c => c.Id == companyId).Select(c => c.Plan.PhotoRetentionDays).SingleAsync();
        Assert.Equal(days, retention![companyId.ToString()]);
    }

    [Fact]
    public async Task Mirror_copies_the_sources_files_and_database()
    {
        await _app.SaveAsync("docs/a.txt", "hello");
        using var mirror = new WebHost();
        var backup = mirror.Services.GetRequiredService<BackupMirror>();
        // A source that does not answer within the client's timeout fails the pass, to be retried.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using (var slow = new HttpClient { BaseAddress = new($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/"), Timeout = TimeSpan.FromMilliseconds(300) })
            Assert.Equal(0, await backup.RunOnceAsync(slow, default));
        Assert.NotNull(mirror.Services.GetRequiredService<BackupMirrorStatus>().LastError);
        // The second pass uses the real source with a valid key. It copies the one stored file and
        // writes the replica to the path set in ConfigureWebHost under the mirror's Root.
        var copied = await backup.RunOnceAsync(_app.Client(), default);

        Assert.Equal(1, copied);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(mirror.Root, "storage", "docs", "a.txt")));
        Assert.True(IsSqlite(File.ReadAllBytes(Path.Combine(mirror.Root, "replica", "copy.db"))));
    }

    [Fact]
    public async Task Local_edition_version_and_package_are_served_once_published()
    {
        var client = _app.CreateClient();
        // Nothing is published yet, so both the version and the package return 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/v1/local/version")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/public/local/lanlevan.zip")).StatusCode);

        var folder = Directory.CreateDirectory(Path.Combine(_app.Root, "local")).FullName;
        const string version = """{"Version":"1.2.0","File":"lanlevan.zip","Sha256":"00","Size":3}""";
        File.WriteAllText(Path.Combine(folder, "version.json"), version);
        File.WriteAllBytes(Path.Combine(folder, "lanlevan.zip"), [1, 2, 3]);

        // The files are written after the host started and are still served, and the version text
        // comes back byte-for-byte as written.
        Assert.Equal(version, await client.GetStringAsync("/api/v1/local/version"));
        Assert.Equal([1, 2, 3], await client.GetByteArrayAsync("/public/local/lanlevan.zip"));
    }
}
