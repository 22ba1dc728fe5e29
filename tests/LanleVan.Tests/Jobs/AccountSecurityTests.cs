/*
 * Tests AccountSecurityService: TOTP two-factor setup with recovery codes, a recovery email and
 * phone confirmed by SMS, email change, company account transfer, and the cases each of these
 * refuses. The constructor picks a free port, puts it in Sms:GatewayUrl, starts the Python gateway
 * script on it and waits until it answers. Dispose kills the script before disposing the base.
 * LastSms reads back the newest message from the gateway's JSON list, and Totp computes codes from
 * the test clock.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using LanleVan.Application.Services;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using static LanleVan.Tests.Jobs.Arrange;

namespace LanleVan.Tests.Jobs;

public sealed class AccountSecurityTests : JobTests
{
    const ActorType User = ActorType.CompanyUser;
    static readonly HttpClient Http = new();
    readonly Process sms;
    readonly string smsUrl;

    /// <summary>
    /// FreePort is static because it runs inside the base constructor's argument, before this
    /// instance exists.
    /// </summary>
    public AccountSecurityTests() : base(new() { ["Sms:GatewayUrl"] = $"http://127.0.0.1:{FreePort()}/" })
    {
        smsUrl = app.Configuration["Sms:GatewayUrl"]!;
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "LanleVan.sln"))) root = root.Parent!;
        // The working directory is the solution root, so the relative script path resolves.
        sms = Process.Start(new ProcessStartInfo("python3", $"stubs/sms_gateway.py {new Uri(smsUrl).Port}") { WorkingDirectory = root.FullName })!;
        // A constructor cannot await, so this blocks, retrying for about 5 seconds until the
        // gateway accepts connections.
        for (var i = 0; i < 50; i++)
            try { Http.GetAsync(smsUrl).GetAwaiter().GetResult(); break; } catch (HttpRequestException) { Thread.Sleep(100); }
    }

    /// <summary>
    /// WaitForExit makes sure the gateway process is gone before the base disposes the app.
    /// </summary>
    public override void Dispose() { sms.Kill(); sms.WaitForExit(); base.Dispose(); }

    static int FreePort()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return port;
    }

    /// <summary>
    /// Runs with no tenant; the service is addressed by actor type and id instead.
    /// </summary>
    Task<T> Sec<T>(Func<AccountSecurityService, Task<T>> call) => app.Run(null, call);
    Task Sec(Func<AccountSecurityService, Task> call) => app.Run(null, call);
    /// <summary>
    /// Uses app.Clock so the code matches the time the service checks against.
    /// </summary>
    string Totp(string secret) => new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(secret)).ComputeTotp(app.Clock.Now.UtcDateTime);
    async Task<string> LastSms() => (await Http.GetFromJsonAsync<List<Dictionary<string, string>>>(smsUrl))![^1]["text"];

    [Fact]
    public async Task Two_factor_enabled_verified_with_codes_and_disabled()
    {
        var (_, admin) = await app.CompanyAsync();
        var setup = await Sec(s => s.BeginTwoFactorAsync(User, admin, default));
        var codes = await Sec(s => s.EnableTwoFactorAsync(User, admin, Totp(setup.Secret), default));
        // Once two-factor is enabled, a password login reports that a second factor is required.
        Assert.True((await app.LoginAsync()).RequiresTwoFactor);
        Task<bool> Verify(string code) => Sec(s => s.VerifyLoginCodeAsync(User, admin, code, default));
        Assert.True(await Verify(Totp(setup.Secret)));
        Assert.False(await Verify("nope"));
        // A recovery code is accepted in upper case but only once. Nine codes remain afterwards,
        // and the earlier TOTP login did not use one up.
        Assert.True(await Verify(codes[0].ToUpperInvariant()));
        Assert.False(await Verify(codes[0]));
        Assert.Equal(9, (await Sec(s => s.GetAsync(User, admin, default))).RecoveryCodesLeft);

        // Disabling needs the correct password. It also clears the pending setup, so
        // PendingSetupAsync returns null.
        await Refused("validation", () => Sec(s => s.DisableTwoFactorAsync(User, admin, "Wrong-pass-1", default)));
        await Sec(s => s.DisableTwoFactorAsync(User, admin, "Admin-pass-1", default));
        Assert.False(await Sec(s => s.IsTwoFactorEnabledAsync(User, admin, default)));
        Assert.Null(await Sec(s => s.PendingSetupAsync(User, admin, default)));
    }

    [Fact]
    public async Task Recovery_contact_and_phone_confirmed_through_the_sms_gateway()
    {
        var (_, admin) = await app.CompanyAsync();
        Task SetPhone(string phone) => Sec(s => s.SetRecoveryAsync(User, admin, "Backup@Mail.test", phone, default));
        // The code is taken from the last six characters of the SMS text.
        Task Confirm(string text) => Sec(s => s.ConfirmPhoneAsync(User, admin, text[^6..], default));
        await SetPhone("+962 79 000 0000");
        await Sec(s => s.SendPhoneCodeAsync(User, admin, default));
        var stale = await LastSms();
        // Changing the phone number makes the code already sent stale, so confirming with it is
        // refused.
        await SetPhone("00962 79 123 4567");
        await Refused("validation", () => Confirm(stale));
        await Sec(s => s.SendPhoneCodeAsync(User, admin, default));
        await Confirm(await LastSms());
        var profile = await Sec(s => s.GetAsync(User, admin, default));
        // The email is stored in lower case. The phone loses its spaces, and the 00 international
        // prefix becomes +.
        Assert.Equal(("backup@mail.test", "+962791234567", true), (profile.RecoveryEmail, profile.RecoveryPhone, profile.PhoneVerified));

        // A password reset asked for by recovery email sends the reset link by SMS to the
        // confirmed phone and also queues an email to that address.
        await app.Run<AuthService>(null, a => a.ForgotPasswordAsync("backup@mail.test", default));
        Assert.Contains("/reset-password?token=", await LastSms());
        Assert.True(await app.Db(db => db.OutboundEmails.AnyAsync(e => e.To == "backup@mail.test")));
    }

    [Fact]
    public async Task Email_change_confirmed_and_company_account_transferred()
    {
        var (cid, admin) = await app.CompanyAsync();
        app.Tick();
        await Sec(s => s.RequestEmailChangeAsync(User, admin, "New@acme.test", "Admin-pass-1", default));
        // The old address gets a notice naming the new one, already lower-cased.
        Assert.Contains("new@acme.test", (await app.Db(db => db.OutboundEmails.OrderBy(e => e.CreatedAt).LastAsync(e => e.To == "admin@acme.test"))).BodyText);
        var token = await app.TokenSentTo("new@acme.test");
        // Confirming returns the actor type. The token works once only, and after that the login
        // uses the new email.
        Assert.Equal(User, await Sec(s => s.ConfirmEmailChangeAsync(token, default)));
        await Refused("invalid_token", () => Sec(s => s.ConfirmEmailChangeAsync(token, default)));
        Assert.True((await app.LoginAsync(email: "new@acme.test")).Success);

        var hr = await app.HrAsync(cid);
        // The transfer makes the HR user the company's primary user with the Admin role. The
        // former admin is then forbidden from transferring again.
        await Sec(s => s.TransferCompanyAccountAsync(admin, hr.Id, "Admin-pass-1", default));
        Assert.Equal(hr.Id, (await app.Db(db => db.Companies.SingleAsync())).PrimaryUserId);
        Assert.Equal(CompanyUserRole.Admin, (await app.Db(db => db.CompanyUsers.SingleAsync(u => u.Id == hr.Id))).Role);
        await Refused("forbidden", () => Sec(s => s.TransferCompanyAccountAsync(admin, hr.Id, "Admin-pass-1", default)));
    }

    [Fact]
    public async Task Security_refusals()
    {
        var (cid, admin) = await app.CompanyAsync();
        var emp = await app.EmployeeAsync(cid);
        Task Enable(string code) => Sec(s => s.EnableTwoFactorAsync(User, admin, code, default));
        // Enabling before BeginTwoFactorAsync is refused. After it, PendingSetupAsync returns the
        // same setup, a five-digit code is refused, and beginning again after enabling is refused.
        await Refused("validation", () => Enable("123456"));
        var setup = await Sec(s => s.BeginTwoFactorAsync(User, admin, default));
        Assert.Equal(setup, await Sec(s => s.PendingSetupAsync(User, admin, default)));
        await Refused("validation", () => Enable("12345"));
        await Enable(Totp(setup.Secret));
        await Refused("validation", () => Sec(s => s.BeginTwoFactorAsync(User, admin, default)));

        Task Recovery(ActorType type, Guid id, string? email, string? phone) => Sec(s => s.SetRecoveryAsync(type, id, email, phone, default));
        // The refusals are a recovery email equal to the login email in any case, a malformed
        // phone, an employee actor, and sending a code with no recovery phone set.
        await Refused("validation", () => Recovery(User, admin, "ADMIN@acme.test", null));
        await Refused("validation", () => Recovery(User, admin, null, "12-34"));
        await Refused("validation", () => Recovery(ActorType.Employee, emp.Id, "e@acme.test", null));
        await Refused("validation", () => Sec(s => s.SendPhoneCodeAsync(User, admin, default)));

        Task ChangeEmail(string to, string password) => Sec(s => s.RequestEmailChangeAsync(User, admin, to, password, default));
        var hr = await app.HrAsync(cid);
        await Refused("validation", () => ChangeEmail("x@acme.test", "Wrong-pass-1"));
        // The new email matches another user's address in a different case and is refused as
        // taken.
        await Refused("email_taken", () => ChangeEmail("HR@acme.test", "Admin-pass-1"));

        Task Transfer(Guid to) => Sec(s => s.TransferCompanyAccountAsync(admin, to, "Admin-pass-1", default));
        // A transfer to oneself or to an inactive user is refused, and the System actor type is
        // forbidden from reading security settings.
        await Refused("validation", () => Transfer(admin));
        await app.Run<CompanyService>(cid, s => s.SetUserActiveAsync(hr.Id, false, admin, default));
        await Refused("validation", () => Transfer(hr.Id));
        await Refused("forbidden", () => Sec(s => s.GetAsync(ActorType.System, admin, default)));
    }
}
