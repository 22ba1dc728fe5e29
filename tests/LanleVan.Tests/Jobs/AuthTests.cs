/*
 * Runs AuthService sign-in paths end to end against TestApp: company users, employees under device
 * binding, and the platform owner. Also covers lockout, password reset and change, admin resets
 * and privacy consent. Tests assert on LoginResult.ErrorCode strings, or on DomainException codes
 * through Refused. They read rows back through app.Db to check side effects such as notifications,
 * tokens and security stamps.
 */
using LanleVan.Application.Services;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using static LanleVan.Tests.Jobs.Arrange;

namespace LanleVan.Tests.Jobs;

public sealed class AuthTests : JobTests
{

    /// <summary>
    /// Runs AuthService scoped to the given company id, or to none when it is null.
    /// </summary>
    Task<T> Auth<T>(Guid? cid, Func<AuthService, Task<T>> call) => app.Run(cid, call);
    Task Auth(Guid? cid, Func<AuthService, Task> call) => app.Run(cid, call);
    /// <summary>
    /// Reloads the principal that later requests would see. It returns null for an actor who can no
    /// longer sign in, as the lockout test shows.
    /// </summary>
    Task<AuthPrincipal?> Principal(ActorType type, Guid id) => Auth(null, a => a.GetPrincipalAsync(type, id, default));
    Task<LoginResult> PlatformLogin(string password) => Auth(null, a => a.LoginPlatformAsync(TestApp.OwnerEmail, password, null, null, default));

    [Fact]
    public async Task Company_user_employee_and_platform_user_sign_in()
    {
        // Registration alone does not allow sign-in; the next login returns unverified until the
        // emailed token is used.
        var reg = await app.Run<RegistrationService, RegisterResult>(null, r => r.RegisterAsync(
            new("Acme", "acme", "Admin", "admin@acme.test", "Admin-pass-1", "Asia/Amman"), default));
        Assert.Equal("unverified", (await app.LoginAsync()).ErrorCode);
        var token = await app.TokenSentTo("admin@acme.test");
        await app.Run<RegistrationService>(null, r => r.VerifyEmailAsync(token, default));
        // The email is given in different capitalisation and still matches the account.
        var admin = (await app.LoginAsync(email: "Admin@acme.test")).Principal!;
        Assert.Equal((ActorType.CompanyUser, reg.UserId, "acme"), (admin.Type, admin.Id, admin.CompanyCode));

        await app.BindDevicesAsync(reg.CompanyId);
        var emp = await app.EmployeeAsync(reg.CompanyId);
        // With binding on, the first device used is accepted, and the new employee still owes
        // privacy consent.
        var first = (await app.LoginEmployeeAsync("phone-a")).Principal!;
        Assert.Equal((ActorType.Employee, emp.Id, true), (first.Type, first.Id, first.NeedsPrivacyConsent));
        // A second device is held as pending and raises a device_change notification for the user
        // who registered the company.
        Assert.Equal("device_pending", (await app.LoginEmployeeAsync("phone-b")).ErrorCode);
        Assert.Equal(reg.UserId, (await app.Db(db => db.Notifications.SingleAsync(n => n.Type == "device_change"))).RecipientId);

        Assert.Equal(ActorType.PlatformUser, (await PlatformLogin(TestApp.OwnerPassword)).Principal!.Type);
        // The principal compares by value here, so the reloaded one must match every field of the
        // one sign-in returned.
        Assert.Equal(first, await Principal(ActorType.Employee, emp.Id));
        Assert.Equal(admin, await Principal(ActorType.CompanyUser, reg.UserId));
    }

    [Fact]
    public async Task Lockout_and_refused_sign_ins()
    {
        var (cid, _) = await app.CompanyAsync();
        // Five failed attempts in a row; after them, the right password returns locked.
        for (var i = 0; i < 5; i++) Assert.Equal("invalid", (await app.LoginAsync("Wrong-pass-1")).ErrorCode);
        Assert.Equal("locked", (await app.LoginAsync()).ErrorCode);
        // An unknown address gets the same invalid code as a wrong password.
        Assert.Equal("invalid", (await app.LoginAsync(email: "nobody@acme.test")).ErrorCode);
        // Sixteen minutes later the lock has lapsed and the correct password works again.
        app.Tick(16);
        Assert.True((await app.LoginAsync()).Success);

        await app.BindDevicesAsync(cid);
        var emp = await app.EmployeeAsync(cid);
        // Once binding is on, an employee sign-in without a device fingerprint is refused
        // outright.
        Assert.Equal("device_required", (await app.LoginEmployeeAsync()).ErrorCode);
        await app.Run<PlatformService>(null, s => s.SetStatusAsync(cid, CompanyStatus.Suspended, null, default));
        Assert.Equal("suspended", (await app.LoginEmployeeAsync("phone-a")).ErrorCode);
        await app.Run<EmployeeService>(cid, s => s.SetStatusAsync(emp.Id, EmployeeStatus.Inactive, default));
        // The company is still suspended here, yet inactive is returned. The employee's own status
        // is therefore reported ahead of the company's.
        Assert.Equal("inactive", (await app.LoginEmployeeAsync("phone-a")).ErrorCode);
        Assert.Null(await Principal(ActorType.Employee, emp.Id));
    }

    [Fact]
    public async Task Forgot_reset_change_admin_reset_and_privacy_consent()
    {
        var (abc, abcAdmin) = await app.CompanyAsync("abc");
        // Company abc's admin lists as its recovery address the same address the second company's
        // admin signs in with.
        await app.Run<AccountSecurityService>(abc, s => s.SetRecoveryAsync(ActorType.CompanyUser, abcAdmin, "admin@acme.test", null, default));
        var (cid, admin) = await app.CompanyAsync();
        app.Tick();
        // The account whose login is the address is reset, not the one that lists it for recovery.
        await Auth(null, a => a.ForgotPasswordAsync("Admin@acme.test", default));
        var token = await app.TokenSentTo("admin@acme.test");
        await Auth(null, a => a.ResetPasswordAsync(token, "Reset-pass-2", default));
        // A reset token works only once.
        await Refused("invalid_token", () => Auth(null, a => a.ResetPasswordAsync(token, "Reset-pass-3", default)));
        Assert.True((await app.LoginAsync("Reset-pass-2")).Success);

        // Changing the password returns the new security stamp, which must also be saved on the
        // user row.
        var stamp = await Auth(cid, a => a.ChangePasswordAsync(ActorType.CompanyUser, admin, "Reset-pass-2", "Change-pass-3", default));
        Assert.Equal(stamp, (await app.Db(db => db.CompanyUsers.SingleAsync(u => u.Id == admin))).SecurityStamp);
        Assert.True((await app.LoginAsync("Change-pass-3")).Success);

        var emp = await app.EmployeeAsync(cid);
        // Admin reset returns a temporary password. The old password stops working, and signing in
        // with the temporary one sets MustChangePassword.
        var temp = await Auth(cid, a => a.AdminResetEmployeePasswordAsync(emp.Id, default));
        Assert.Equal("invalid", (await app.LoginEmployeeAsync()).ErrorCode);
        Assert.True((await app.LoginEmployeeAsync(password: temp)).Principal!.MustChangePassword);
        await Auth(cid, a => a.RecordPrivacyConsentAsync(emp.Id, default));
        // Recording consent clears NeedsPrivacyConsent on the reloaded principal.
        Assert.False((await Principal(ActorType.Employee, emp.Id))!.NeedsPrivacyConsent);
    }

    [Fact]
    public async Task Password_rules()
    {
        var (cid, admin) = await app.CompanyAsync();
        // An unknown address is accepted without error but creates no reset token.
        await Auth(null, a => a.ForgotPasswordAsync("nobody@acme.test", default));
        Assert.False(await app.Db(db => db.AuthTokens.AnyAsync(t => t.Purpose == AuthTokenPurpose.PasswordReset)));

        app.Tick();
        await Auth(null, a => a.ForgotPasswordAsync(TestApp.OwnerEmail, default));
        var token = await app.TokenSentTo(TestApp.OwnerEmail);
        // A too-short password is refused without using up the token, which the next call then
        // redeems.
        await Refused("validation", () => Auth(null, a => a.ResetPasswordAsync(token, "short", default)));
        await Auth(null, a => a.ResetPasswordAsync(token, "Owner-pass-2", default));
        Assert.True((await PlatformLogin("Owner-pass-2")).Success);

        app.Tick();
        await Auth(null, a => a.ForgotPasswordAsync("admin@acme.test", default));
        token = await app.TokenSentTo("admin@acme.test");
        // Sixty-one minutes after it was issued, the reset token no longer works.
        app.Tick(61);
        await Refused("invalid_token", () => Auth(null, a => a.ResetPasswordAsync(token, "Reset-pass-2", default)));

        Task Change(ActorType type, string current, string next) => Auth(cid, a => a.ChangePasswordAsync(type, admin, current, next, default));
        // A wrong current password and a new password equal to the current one both give
        // validation. Changing a password as ActorType.System is forbidden.
        await Refused("validation", () => Change(ActorType.CompanyUser, "Wrong-pass-1", "Change-pass-2"));
        await Refused("validation", () => Change(ActorType.CompanyUser, "Admin-pass-1", "Admin-pass-1"));
        await Refused("forbidden", () => Change(ActorType.System, "Admin-pass-1", "Change-pass-2"));
    }
}
