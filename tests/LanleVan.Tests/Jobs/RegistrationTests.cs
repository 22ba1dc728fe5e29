/*
 * Tests RegistrationService: signing up a company with its admin, email verification and resends,
 * and refusals for taken or bad codes, taken addresses and stale tokens. Register and Verify call
 * the service with no company scope, and tokens come from mail read back with app.TokenSentTo.
 */
using LanleVan.Application.Services;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using static LanleVan.Tests.Jobs.Arrange;

namespace LanleVan.Tests.Jobs;

public sealed class RegistrationTests : JobTests
{

    Task<RegisterResult> Register(string code, string email) => app.Run<RegistrationService, RegisterResult>(null,
        r => r.RegisterAsync(new("Acme", code, "Admin", email, "Admin-pass-1", "Asia/Amman"), default));
    Task<CompanyUser> Verify(string token) => app.Run<RegistrationService, CompanyUser>(null, r => r.VerifyEmailAsync(token, default));

    [Fact]
    public async Task Register_verify_and_resend()
    {
        // The code and email are stored trimmed and lowercased.
        var result = await Register(" Acme ", "Admin@Acme.test");
        var company = await app.Db(db => db.Companies.Include(c => c.Plan).SingleAsync());
        // The company starts on the default trial plan, with the registering user as its primary
        // user.
        Assert.Equal((true, "acme", result.UserId), (company.Plan.IsDefaultTrial, company.Code, company.PrimaryUserId));
        // The trial ends 14 days after the clock's current time.
        Assert.Equal(app.Clock.Now.UtcDateTime.AddDays(14), company.TrialEndsAt);
        // The employee counter starts at 1, and three leave types are seeded for the company.
        Assert.Equal(1, (await app.Db(db => db.CompanyCounters.SingleAsync(c => c.CompanyId == result.CompanyId))).NextEmployeeNumber);
        Assert.Equal(3, await app.Db(db => db.LeaveTypes.CountAsync(t => t.CompanyId == result.CompanyId)));
        var first = await app.TokenSentTo("admin@acme.test");

        app.Tick();
        await app.Run<RegistrationService>(null, r => r.ResendVerificationAsync("ADMIN@acme.test", default));
        // Resending marks the first token used, so it is refused.
        await Refused("token_used", () => Verify(first));
        var user = await Verify(await app.TokenSentTo("admin@acme.test"));
        Assert.NotNull(user.EmailVerifiedAt);
        // Verification records a support message with the company code and sends the owner exactly
        // one mail.
        Assert.Equal("acme", (await app.Db(db => db.SupportMessages.SingleAsync())).CompanyCode);
        Assert.Equal(1, await app.Db(db => db.OutboundEmails.CountAsync(e => e.To == TestApp.OwnerEmail)));

        await app.Run<RegistrationService>(null, r => r.ResendVerificationAsync("admin@acme.test", default));
        // Once verified, a resend sends nothing: the count stays at the first verification mail
        // plus the one resend.
        Assert.Equal(2, await app.Db(db => db.OutboundEmails.CountAsync(e => e.To == "admin@acme.test")));
    }

    [Fact]
    public async Task Taken_reserved_or_invalid_codes_and_stale_links_refused()
    {
        await Register("acme", "admin@acme.test");
        await Refused("code_taken", () => Register("ACME", "other@acme.test"));
        await Refused("email_taken", () => Register("acme2", "admin@acme.test"));
        // A reserved code and a code starting with a hyphen are both refused.
        await Refused("validation", () => Register("admin", "x@admin.test"));
        await Refused("validation", () => Register("-ab", "x@ab.test"));
        await Refused("invalid_token", () => Verify("nonsense"));
        // 25 × 60 = 1500 minutes, so the verification token has expired after 25 hours.
        app.Tick(25 * 60);
        await Refused("token_expired", async () => await Verify(await app.TokenSentTo("admin@acme.test")));
    }
}
