using LanleVan.Application.Abstractions;
using LanleVan.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Net;

namespace LanleVan.Application.Services;

/// <summary>
/// إشعار ملخّص لمالكي المنصة عبر البريد (طابور).
/// </summary>
public class PlatformNotifier
{
    private readonly IAppDbContext _db;
    private readonly IEmailSender _email;
    private readonly IAppUrls _urls;
    private readonly IOptions<SupportOptions> _support;
    private readonly IOptions<LocalOptions> _local;

    public PlatformNotifier(IAppDbContext db, IEmailSender email, IAppUrls urls,
        IOptions<SupportOptions> support, IOptions<LocalOptions> local)
    {
        _db = db;
        _email = email;
        _urls = urls;
        _support = support;
        _local = local;
    }

    public async Task NotifyOwnersAsync(string subject, IReadOnlyList<string> lines,
        string? userText, string? link, CancellationToken ct)
    {
        // الوضع المحلي: بلا خوادم — لا يُرسَل شيء.
        if (_local.Value.Enabled) return;

        var ownerRows = await _db.PlatformUsers
            .Where(u => u.IsActive && u.Role == Domain.Enums.PlatformRole.Owner)
            .OrderByDescending(u => u.IsPrimary)
            .Select(u => new { u.Email, u.Language })
            .ToListAsync(ct);
        var owners = ownerRows
            .Select(o => (o.Email, o.Language)).ToList();

        // ردّ الدعم عبر النظام: يُبلَّغ الدعم نفسه (حتى لو ليس مالكاً)
        var support = (_support.Value.Email ?? "").Trim();
        // The support address is added only when no owner already has it, compared
        // case-insensitively, so it never gets a duplicate copy; it takes the first owner's
        // language, which is the primary owner's because of the ordering above, or null when there
        // are no owners.
        if (support.Length > 0 &&
            !owners.Any(r => string.Equals(r.Email, support, StringComparison.OrdinalIgnoreCase)))
            owners.Add((support, ownerRows.FirstOrDefault()?.Language));

        // The link is appended to BaseUrl as-is, so it is expected to be a path relative to the
        // platform root; an empty or null link drops the dashboard paragraph from both bodies.
        var fullLink = string.IsNullOrEmpty(link) ? null : _urls.BaseUrl + link;
        var html = "<div dir=\"rtl\" style=\"font-family:Segoe UI,Tahoma,sans-serif\">" +
                   $"<h3>{WebUtility.HtmlEncode(subject)}</h3>" +
                   string.Concat(lines.Select(l => "<p>" + WebUtility.HtmlEncode(l) + "</p>")) +
                   (string.IsNullOrWhiteSpace(userText)
                       ? ""
                       : "<p style=\"white-space:pre-wrap;border-inline-start:3px solid #ccc;padding-inline-start:10px\">" +
                         WebUtility.HtmlEncode(userText) + "</p>") +
                   (fullLink == null ? "" : $"<p><a href=\"{fullLink}\">فتح في لوحة المنصة</a></p>") +
                   "</div>";
        // The plain-text body carries userText and the link unencoded, while the HTML body encodes
        // subject, lines and userText.
        var plain = subject + "\n" + string.Join("\n", lines) +
                    (string.IsNullOrWhiteSpace(userText) ? "" : "\n\n" + userText) +
                    (fullLink == null ? "" : "\n" + fullLink);

        // Messages are only queued here; nothing is sent within this call.
        foreach (var (email, lang) in owners)
            _email.Enqueue(new EmailMessage(email, subject, html, plain, lang));
    }
}
