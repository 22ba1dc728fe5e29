/*
 * Creates in-app notifications and, for company staff, optional emails. Notify only tracks a row.
 * The staff method fans one notice out to each active user under a shared activity-group id, while
 * the request method adds department managers with their own link. MarkHandledAsync later closes
 * every row carrying the same entity type and id.
 */
using System.Net;
using LanleVan.Application.Abstractions;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>
/// In-app notifications. Every method only adds rows to the context (the callers save), except
/// MarkHandledAsync, which saves itself.
/// </summary>
public class NotificationService
{
    private readonly IAppDbContext _db;
    private readonly IEmailSender _email;
    private readonly IAppUrls _urls;
    private readonly TimeProvider _clock;

    public NotificationService(IAppDbContext db, IEmailSender email, IAppUrls urls, TimeProvider clock)
    {
        _db = db; _email = email; _urls = urls; _clock = clock;
    }

    public void Notify(Guid companyId, RecipientType recipientType, Guid recipientId, string type,
        string title, string body, string? link, string? entityType = null, Guid? entityId = null,
        Guid? activityGroup = null)
    {
        // The row is only tracked here. The entityType and entityId stored on it are what
        // MarkHandledAsync later matches on.
        _db.Notifications.Add(new Notification
        {
            CompanyId = companyId, RecipientType = recipientType, RecipientId = recipientId, Type = type,
            Title = title, Body = body, Link = link, EntityType = entityType, EntityId = entityId,
            ActivityGroup = activityGroup, CreatedAt = _clock.GetUtcNow().UtcDateTime,
        });
    }

    /// <summary>
    /// Every active user of the company; with the company's email notifications on, each also gets
    /// the notice by email.
    /// </summary>
    public async Task NotifyCompanyStaffAsync(Guid companyId, string type, string title, string body,
        string? link, CancellationToken ct, string? entityType = null, Guid? entityId = null)
    {
        // Query filters are bypassed, so the Where clauses below name the company and exclude
        // deleted users themselves. FirstAsync throws when the company id matches no row.
        var company = await _db.Companies.IgnoreQueryFilters().FirstAsync(c => c.Id == companyId, ct);
        var users = await _db.CompanyUsers.IgnoreQueryFilters()
            .Where(u => u.CompanyId == companyId && u.IsActive && u.DeletedAt == null).ToListAsync(ct);
        // One id per call: every staff row from this call shares it. Managers' rows added by
        // NotifyRequestRecipientsAsync get no group.
        var group = Guid.NewGuid();
        foreach (var user in users)
        {
            Notify(companyId, RecipientType.CompanyUser, user.Id, type, title, body, link, entityType, entityId, group);
            // With email notifications off, the in-app row is still added and only the email is
            // skipped.
            if (!company.EmailNotifications) continue;
            // The relative link is appended to BaseUrl with no separator added, so it must bring
            // its own leading slash.
            var url = link == null ? null : _urls.BaseUrl + link;
            // The body is HTML-encoded for the right-to-left HTML part and sent as-is in the
            // plain-text part. The user's language goes with the message.
            _email.Enqueue(new EmailMessage(user.Email, title,
                $"<div dir=\"rtl\" style=\"font-family:Segoe UI,Tahoma,sans-serif\"><p>{WebUtility.HtmlEncode(body)}</p>"
                + (url == null ? "" : $"<p><a href=\"{url}\">{url}</a></p>") + "</div>",
                body + (url == null ? "" : "\n" + url), user.Language));
        }
    }

    /// <summary>The staff who handle HR matters: the company's active users.</summary>
    public Task NotifyHrAsync(Guid companyId, string type, string title, string body, string? link, CancellationToken ct) =>
        NotifyCompanyStaffAsync(companyId, type, title, body, link, ct);

    /// <summary>
    /// An employee's request: the staff get the admin link, and the active managers of the
    /// employee's department get the team link.
    /// </summary>
    public async Task NotifyRequestRecipientsAsync(Guid companyId, Employee employee, string type, string title,
        string body, string adminLink, string teamLink, CancellationToken ct, string? entityType = null, Guid? entityId = null)
    {
        // Staff are notified first, with the admin link, whether or not the employee has a
        // department.
        await NotifyCompanyStaffAsync(companyId, type, title, body, adminLink, ct, entityType, entityId);
        // Without a department, only the staff are told.
        if (employee.DepartmentId is not { } departmentId) return;
        // The requesting employee is excluded even when they are a manager of that department, so
        // they never get their own request.
        var managers = await _db.Employees.IgnoreQueryFilters()
            .Where(e => e.CompanyId == companyId && e.DepartmentId == departmentId && e.Id != employee.Id
                        && e.Role == EmployeeRole.Manager && e.Status == EmployeeStatus.Active && e.DeletedAt == null)
            .Select(e => e.Id).ToListAsync(ct);
        foreach (var managerId in managers)
            Notify(companyId, RecipientType.Employee, managerId, type, title, body, teamLink, entityType, entityId);
    }

    /// <summary>Marks every notification about the entity handled, and saves.</summary>
    public async Task MarkHandledAsync(string entityType, Guid entityId, string? handledBy, CancellationToken ct)
    {
        // Every row is stamped with the same instant.
        var now = _clock.GetUtcNow().UtcDateTime;
        // Rows are matched by entity type and id alone, with query filters bypassed. Rows already
        // handled keep their first HandledAt and HandledBy.
        foreach (var n in await _db.Notifications.IgnoreQueryFilters()
                     .Where(n => n.EntityType == entityType && n.EntityId == entityId && n.HandledAt == null).ToListAsync(ct))
        {
            n.HandledAt = now;
            n.HandledBy = handledBy;
        }
        // Saves even when nothing matched, and also writes any other changes pending in the shared
        // context.
        await _db.SaveChangesAsync(ct);
    }
}
