/*
 * Records a company user's support message and alerts the platform owners. Input is trimmed and
 * length-checked first. The sender is then loaded with their company, and a message copying their
 * details is queued. Owners are notified next, and the save comes last.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>A company user's messages to the platform.</summary>
public class SupportService
{
    private readonly IAppDbContext _db;
    private readonly PlatformNotifier _owners;
    private readonly TimeProvider _clock;

    public SupportService(IAppDbContext db, PlatformNotifier owners, TimeProvider clock)
    {
        _db = db; _owners = owners; _clock = clock;
    }

    /// <summary>Stores the message and mails it to the platform owners, with one save.</summary>
    public async Task<SupportMessage> SendAsync(Guid companyUserId, string subject, string body, CancellationToken ct)
    {
        // A null input becomes empty before trimming, so null or whitespace-only text fails the
        // required checks. Length limits are measured after trimming.
        subject = (subject ?? "").Trim();
        body = (body ?? "").Trim();
        if (subject.Length == 0) throw DomainException.Validation("عنوان الرسالة مطلوب.");
        if (subject.Length > 200) throw DomainException.Validation("عنوان الرسالة طويل جداً (200 حرف كحد أقصى).");
        if (body.Length == 0) throw DomainException.Validation("نص الرسالة مطلوب.");
        if (body.Length > 5000) throw DomainException.Validation("نص الرسالة طويل جداً (5000 حرف كحد أقصى).");
        // The company is included because the message copies its name and code. An unknown user id
        // raises NotFound.
        var user = await _db.CompanyUsers.Include(u => u.Company).FirstOrDefaultAsync(u => u.Id == companyUserId, ct)
            ?? throw DomainException.NotFound("المستخدم");

        // The message stores its own copies of the company and sender details alongside the ids,
        // and stamps the creation time in UTC.
        var message = new SupportMessage
        {
            CompanyId = user.CompanyId, CompanyName = user.Company.Name, CompanyCode = user.Company.Code,
            SenderUserId = user.Id, SenderName = user.FullName, SenderEmail = user.Email,
            Subject = subject, Body = body, CreatedAt = _clock.GetUtcNow().UtcDateTime,
        };
        // The message is only queued here. If NotifyOwnersAsync throws, the SaveChangesAsync below
        // is never reached.
        _db.SupportMessages.Add(message);
        // The notice carries the subject with a prefix, two header lines for company and sender,
        // the body, and the support page path.
        await _owners.NotifyOwnersAsync("رسالة دعم: " + subject,
            [$"الشركة: {user.Company.Name} ({user.Company.Code})", $"المرسل: {user.FullName} <{user.Email}>"],
            body, "/Platform/Support", ct);
        await _db.SaveChangesAsync(ct);
        return message;
    }
}
