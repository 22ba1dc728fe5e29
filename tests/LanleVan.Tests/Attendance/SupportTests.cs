/*
 * Checks that SupportService.SendAsync stores a message carrying copies of the company's and
 * sender's details and queues an email to the owner address containing the body. It calls
 * CompanyAsync directly, because no attendance setup is needed.
 */
using LanleVan.Application.Services;
using LanleVan.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Tests.Attendance;

public class SupportTests : AttendanceFixture
{
    [Fact]
    public async Task Support_message_is_stored_and_mailed_to_the_owners()
    {
        var (co, admin) = await App.CompanyAsync();
        await App.Run<SupportService, SupportMessage>(co, s => s.SendAsync(admin, "Help", "The clock refuses me.", default));
        var m = await App.Db(db => db.SupportMessages.SingleAsync(s => s.Subject == "Help"));
        // The expected names and email come from the company and admin that TestApp seeds.
        Assert.Equal((co, "Acme acme", "acme", (Guid?)admin, "Admin acme", "admin@acme.test", "Help", "The clock refuses me."),
            (m.CompanyId, m.CompanyName, m.CompanyCode, m.SenderUserId, m.SenderName, m.SenderEmail, m.Subject, m.Body));
        // The email is found by the owner address and a subject that contains the message's
        // subject.
        var mail = await App.Db(db => db.OutboundEmails.SingleAsync(e => e.To == TestApp.OwnerEmail && e.Subject.Contains("Help")));
        Assert.Contains("The clock refuses me.", mail.BodyText);
    }
}
