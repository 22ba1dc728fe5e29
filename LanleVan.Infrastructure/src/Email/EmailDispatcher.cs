/*
 * Drains the database email queue in a background loop. Each cycle opens a scope and takes up to
 * 50 messages that have neither been sent nor failed, oldest first. It sends them over one SMTP
 * connection and stores either SentAt or a shortened error on each row, all in one save. A failed
 * cycle is logged, and the loop waits the configured interval before the next one. With no Host
 * the service stops at once, RunOnceAsync returns 0, and rows stay queued.
 */
namespace LanleVan.Infrastructure.Email;

using LanleVan.Infrastructure.Persistence;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;

/// <summary>appsettings "Smtp". With no Host nothing is sent and the queue just grows.</summary>
public class SmtpOptions
{
    public string? Host { get; set; }
    public int Port { get; set; } = 25;
    /// <summary>
    /// When true, TLS starts as soon as the connection opens. When false, MailKit upgrades with
    /// STARTTLS only if the server offers it, and otherwise talks in plain text.
    /// </summary>
    public bool UseSsl { get; set; }
    public string? UserName { get; set; }
    public string? Password { get; set; }
    public string From { get; set; } = "no-reply@localhost";
    public string FromName { get; set; } = "LanleVan";
    public int IntervalSeconds { get; set; } = 30;
}

/// <summary>Sends unsent queued email over SMTP, recording SentAt or the error.</summary>
public class EmailDispatcher : BackgroundService
{
    /// <summary>
    /// Messages per cycle. For example, 120 queued rows take three cycles: 50, then 50, then 20.
    /// </summary>
    private const int Batch = 50;
    private readonly IServiceScopeFactory _scopes;
    private readonly IOptions<SmtpOptions> _options;
    private readonly ILogger<EmailDispatcher> _logger;

    public EmailDispatcher(IServiceScopeFactory scopes, IOptions<SmtpOptions> options, ILogger<EmailDispatcher> logger)
    { _scopes = scopes; _options = options; _logger = logger; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Options are read when the service starts, so a Host added later takes effect only after
        // a restart.
        if (string.IsNullOrWhiteSpace(_options.Value.Host)) return;
        // IntervalSeconds is clamped to between 1 and 3,600. For example, 0 gives one cycle per
        // second and 7,200 gives one per hour.
        var interval = TimeSpan.FromSeconds(Math.Clamp(_options.Value.IntervalSeconds, 1, 3_600));
        while (!stoppingToken.IsCancellationRequested)
        {
            // A failed cycle, such as an unreachable server, is logged and tried again after the
            // wait. The wait begins after the run ends, so cycles start one interval plus the run
            // time apart.
            try { await RunOnceAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogWarning(ex, "Email dispatch failed"); }
            try { await Task.Delay(interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>One batch; a message that fails keeps its error and is not retried.</summary>
    public async Task<int> RunOnceAsync(CancellationToken ct)
    {
        var o = _options.Value;
        if (string.IsNullOrWhiteSpace(o.Host)) return 0;
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // Ordering by CreatedAt makes the batch the oldest 50 pending rows.
        var pending = await db.OutboundEmails.Where(e => e.SentAt == null && e.Error == null)
            .OrderBy(e => e.CreatedAt).Take(Batch).ToListAsync(ct);
        if (pending.Count == 0) return 0;

        var sent = 0;
        using var client = new SmtpClient();
        // Connecting and authenticating sit outside the per-message try. A failure here throws
        // before any row is marked, so the whole batch stays pending for the next cycle.
        await client.ConnectAsync(o.Host, o.Port, o.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable, ct);
        if (!string.IsNullOrEmpty(o.UserName)) await client.AuthenticateAsync(o.UserName, o.Password, ct);
        foreach (var email in pending)
        {
            try
            {
                var message = new MimeMessage { Subject = email.Subject };
                message.From.Add(new MailboxAddress(o.FromName, o.From));
                // A malformed To address makes Parse throw. The catch below records that as the
                // row's Error, and the rest of the batch carries on.
                message.To.Add(MailboxAddress.Parse(email.To));
                message.Body = new BodyBuilder { HtmlBody = email.BodyHtml, TextBody = email.BodyText }.ToMessageBody();
                await client.SendAsync(message, ct);
                email.SentAt = DateTime.UtcNow;
                sent++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The error text is capped at 500 characters. For example, a 620-character message
                // keeps only its first 500.
                email.Error = ex.Message.Length > 500 ? ex.Message[..500] : ex.Message;
            }
        }
        await client.DisconnectAsync(true, ct);
        // One save after the loop writes every SentAt and Error in the batch together. The return
        // value counts only the messages that were sent.
        await db.SaveChangesAsync(ct);
        return sent;
    }
}
