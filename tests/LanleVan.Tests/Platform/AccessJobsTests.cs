/*
 * Tests API key and licence lifecycles, and how the local edition gates clock-in and sync on its
 * licence and keeps a trusted clock. xUnit builds a new class instance for each test, so every
 * test gets its own TestApp, which Dispose releases. The helpers pass null where other tests pass
 * a company id, so these platform-level services run with no company. Timestamps are checked
 * against the fake clock, which the tests move by setting Clock.Now.
 */
using System.Text.Json;
using LanleVan.Application.Licensing;
using LanleVan.Application.Services;
using LanleVan.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using static LanleVan.Tests.Platform.Arrange;

namespace LanleVan.Tests.Platform;

public class AccessJobsTests : IDisposable
{
    private readonly TestApp app = new();
    public void Dispose() => app.Dispose();

    /// <summary>
    /// Settings that turn a TestApp into the local edition with a central URL; the default app
    /// lacks them and reports Enabled as false.
    /// </summary>
    private static readonly Dictionary<string, string?> Local = new() { ["Local:Enabled"] = "true", ["Local:CentralUrl"] = "http://127.0.0.1:5080" };
    /// <summary>
    /// Resolves a raw key with no company in scope; the tests below expect null for revoked,
    /// unknown and unprefixed text rather than an exception.
    /// </summary>
    private Task<ApiKey?> Auth(string raw) => app.Run<ApiKeyService, ApiKey?>(null, s => s.AuthenticateAsync(raw, default));
    private Task L(Func<LicenseService, Task> call) => app.Run(null, call);
    private Task<T> L<T>(Func<LicenseService, Task<T>> call) => app.Run(null, call);
    /// <summary>
    /// Static and given the app explicitly, so one call can run against either the local app or the
    /// default app.
    /// </summary>
    private static Task<T> On<T>(TestApp a, Func<LocalEditionService, Task<T>> call) => a.Run(null, call);

    [Fact]
    public async Task Api_keys_are_created_listed_authenticated_and_revoked()
    {
        var (c, admin) = await app.CompanyAsync();
        // The name is trimmed before it is stored; raw is the plain key text, and key is the
        // stored row.
        var (key, raw) = await app.Run<ApiKeyService, (ApiKey, string)>(c, s => s.CreateAsync(" Sync ", default));
        // The stored Prefix equals the first 12 characters of the raw text, and the creator is the
        // company admin returned by CompanyAsync.
        Assert.Equal(("swf_", raw[..12], "Sync", admin), (raw[..4], key.Prefix, key.Name, key.CreatedByUserId));
        Assert.Equal([key.Id], (await app.Run<ApiKeyService, List<ApiKey>>(c, s => s.ListAsync(default))).Select(k => k.Id));
        var used = await Auth(raw);
        // A successful lookup stamps LastUsedAt with the fake clock's current UTC time.
        Assert.Equal((key.Id, app.Clock.Now.UtcDateTime), (used!.Id, used.LastUsedAt));
        await app.Run<ApiKeyService>(c, s => s.RevokeAsync(key.Id, default));
        Assert.Null(await Auth(raw));
    }

    [Fact]
    public async Task Api_keys_limit_names_and_active_keys_and_refuse_unprefixed_text()
    {
        var (c, _) = await app.CompanyAsync();
        Task<(ApiKey Key, string Raw)> Create(string name) => app.Run<ApiKeyService, (ApiKey, string)>(c, s => s.CreateAsync(name, default));
        // A name that is a single character once trimmed is refused.
        Assert.Equal("validation", (await Refused(() => Create(" x "))).Code);
        var first = await Create("k0");
        // With "k0" this makes ten active keys, so "k10" is refused as the eleventh.
        for (var i = 1; i < 10; i++) await Create("k" + i);
        Assert.Equal("validation", (await Refused(() => Create("k10"))).Code);
        // Revoking the same key twice writes only one audit entry, so the second call changes
        // nothing.
        for (var i = 0; i < 2; i++) await app.Run<ApiKeyService>(c, s => s.RevokeAsync(first.Key.Id, default));
        Assert.Equal(1, await app.Db(db => db.AuditLogs.CountAsync(a => a.Action == "api_key.revoke")));
        var last = await Create("k10");
        // Dropping the four-character prefix leaves unprefixed text, and a prefixed text that
        // matches no key fails the same way.
        Assert.Null(await Auth(last.Raw[4..]));
        Assert.Null(await Auth("swf_unknown"));
    }

    [Fact]
    public async Task Licences_are_issued_with_their_terms_touched_and_revoked()
    {
        var (c, _) = await app.CompanyAsync();
        var owner = await app.OwnerAsync();
        var now = app.Clock.Now.UtcDateTime;
        // Issues 12 months with 7 grace days; the note is trimmed to "on site".
        var issued = await L(s => s.IssueAsync(c, 12, 7, " on site ", default));
        Task<LicenseKey> Row() => app.Db(db => db.LicenseKeys.SingleAsync());
        var row = await Row();
        // Plan code and employee cap come out as "trial" and 25, expiry is now plus 12 months, the
        // issuer is the owner made actor above, and the fingerprint is computed from the issued
        // key text.
        Assert.Equal((issued.Id, "trial", 25, now.AddMonths(12), 7, "on site", owner, LicenseCodec.Fingerprint(issued.Key)),
            (row.Id, row.PlanCode, row.MaxEmployees, row.ExpiresAt, row.GraceDays, row.Note, row.IssuedByPlatformUserId, row.Fingerprint));
        // Peek reads the terms without checking the signature, as the forged text further down
        // shows.
        var terms = LicenseCodec.Peek(row.Key)!;
        Assert.Equal((issued.Id, c, "acme", "trial", 25, now.AddMonths(12), 7, "http://127.0.0.1:5080"),
            (terms.LicenseId, terms.CompanyId, terms.CompanyCode, terms.PlanCode, terms.MaxEmployees, terms.ExpiresAt, terms.GraceDays, terms.CentralUrl));
        Assert.Equal([issued.Id], (await L(s => s.ListAsync(c, default))).Select(l => l.Id));

        // The 150-character machine name is stored cut to 100 characters.
        await L(s => s.TouchAsync(issued.Id, new string('m', 150), "1.2", 3, 4, "boom", true, default));
        app.Clock.Now = app.Clock.Now.AddHours(1);
        await L(s => s.TouchAsync(issued.Id, null, null, null, null, null, false, default));
        row = await Row();
        // LastSyncAt stays at the first touch, while LastSeenAt moves to the second touch an hour
        // later; the nulls in the second call keep the earlier machine, version and row counts,
        // and LastSyncError ends up null.
        Assert.Equal((100, "1.2", 3, 4, (string?)null, now, now.AddHours(1)),
            (row.MachineName!.Length, row.AppVersion, row.LastPushedRows, row.LastPulledRows, row.LastSyncError, row.LastSyncAt, row.LastSeenAt));

        await L(s => s.RevokeAsync(issued.Id, default));
        app.Clock.Now = app.Clock.Now.AddHours(1);
        // The second revocation an hour later does not move RevokedAt or add an audit entry.
        await L(s => s.RevokeAsync(issued.Id, default));
        Assert.Equal(now.AddHours(1), (await Row()).RevokedAt);
        Assert.Equal(1, await app.Db(db => db.AuditLogs.CountAsync(a => a.Action == "license.revoke")));
    }

    [Fact]
    public async Task Licences_refuse_bad_terms_and_malformed_or_unsigned_text()
    {
        var (c, _) = await app.CompanyAsync();
        // Terms of 0 or 37 months, and grace of -1 or 61 days, are refused.
        foreach (var (months, grace) in new[] { (0, 0), (37, 0), (1, -1), (1, 61) })
            Assert.Equal("validation", (await Refused(() => L(s => s.IssueAsync(c, months, grace, null, default)))).Code);
        // One month with no grace passes validation and fails only on the unknown company.
        Assert.Equal("not_found", (await Refused(() => L(s => s.IssueAsync(Guid.NewGuid(), 1, 0, null, default)))).Code);

        // Well-formed terms of no issued licence, with a made-up signature.
        var body = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new LicensePayload { LicenseId = Guid.NewGuid(), CompanyId = c }))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Peek accepts the forged text, so only AuthenticateAsync checks that a licence is
        // genuine.
        Assert.NotNull(LicenseCodec.Peek(body + ".c2ln"));
        // Empty text, text that is not a licence and an unsigned licence all give the same 401
        // error.
        foreach (var text in new[] { "", "not-a-licence", body + ".c2ln" })
        {
            var e = await Refused(() => L(s => s.AuthenticateAsync(text, default)));
            Assert.Equal(("license_invalid", 401), (e.Code, e.Status));
        }
    }

    [Fact]
    public async Task Local_edition_stops_at_its_licence_check()
    {
        using var local = new TestApp(Local);
        var st = await On(local, s => s.GetStatusAsync(default));
        // The local app is enabled and knows its central URL, but it stays unactivated until a
        // licence is installed.
        Assert.Equal((true, false, "http://127.0.0.1:5080"), (st.Enabled, st.Activated, st.CentralUrl));
        st = await On(app, s => s.GetStatusAsync(default));
        Assert.Equal((false, false), (st.Enabled, st.Activated));
        foreach (var a in new[] { local, app })
        {
            Assert.Equal("validation", (await Refused(() => On(a, s => s.ActivateAsync("not-a-licence", null, default)))).Code);
            // Without activation, sync returns the error in its result rather than throwing.
            Assert.Equal(["not activated"], (await On(a, s => s.RunSyncAsync(default))).Errors);
        }
        Assert.Null(await On(app, s => s.ClockInBlockReasonAsync(default)));
        // Only the local edition blocks clock-in while it has no licence; the default app gives no
        // reason.
        Assert.NotNull(await On(local, s => s.ClockInBlockReasonAsync(default)));
    }

    [Fact]
    public async Task Trusted_clock_is_bumped_at_most_half_hourly_and_never_back()
    {
        using var local = new TestApp(Local);
        var start = local.Clock.Now;
        // Reads the stored trustedUtc value, a round-trip "O" string, which is null until one is
        // written.
        Task<string?> Trusted(TestApp a) => a.Db(db => db.LocalSettings.Where(s => s.Key == "trustedUtc").Select(s => s.Value).SingleOrDefaultAsync());
        Task Touch(TestApp a, int minutes)
        {
            // Minutes are counted from a fixed start, so a negative value moves the clock
            // backwards.
            a.Clock.Now = start.AddMinutes(minutes);
            return a.Run<LocalEditionService>(null, s => s.TouchClockAsync(default));
        }
        // Trace: 0 writes the start time; 20 is under half an hour past it, so nothing changes; 31
        // bumps the value; -60 is behind it, so the value stays at 31.
        foreach (var (minutes, trusted) in new[] { (0, 0), (20, 0), (31, 31), (-60, 31) })
        {
            await Touch(local, minutes);
            Assert.Equal(start.AddMinutes(trusted).UtcDateTime.ToString("O"), await Trusted(local));
        }
        // The clock is now behind the trusted time, but tampering is judged only on an activated install.
        var st = await On(local, s => s.GetStatusAsync(default));
        Assert.Equal((false, false), (st.Activated, st.ClockTampered));
        await Touch(app, 0);
        // The default app never writes the trusted time.
        Assert.Null(await Trusted(app));
    }
}
