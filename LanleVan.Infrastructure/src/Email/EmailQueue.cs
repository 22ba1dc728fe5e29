namespace LanleVan.Infrastructure.Email;

using LanleVan.Application.Abstractions;
using LanleVan.Domain.Entities;

/// <summary>Stores outbound email as rows; EmailDispatcher sends them.</summary>
public class EmailQueue : IEmailSender
{
    private readonly IAppDbContext _db;
    private readonly TimeProvider _clock;

    public EmailQueue(IAppDbContext db, TimeProvider clock) { _db = db; _clock = clock; }

    public async Task QueueAsync(EmailMessage message, CancellationToken ct = default)
    {
        Enqueue(message);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Only adds the row: it is written by the caller's next save.</summary>
    public void Enqueue(EmailMessage message) => _db.OutboundEmails.Add(new OutboundEmail
    {
        To = message.To, Subject = message.Subject, BodyHtml = message.BodyHtml, BodyText = message.BodyText,
        Language = message.Language, CreatedAt = _clock.GetUtcNow().UtcDateTime,
    });
}
