/*
 * Posts a text message as JSON to a configured HTTP gateway and reports the outcome as a bool. It
 * returns false when no gateway URL is set, when the gateway answers with a non-success status, or
 * when the request cannot reach the gateway.
 */
namespace LanleVan.Infrastructure.Integration;

using System.Net.Http.Json;
using LanleVan.Application.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

/// <summary>appsettings "Sms": the gateway that takes a JSON post of { to, from, text }.</summary>
public class SmsOptions
{
    public string? GatewayUrl { get; set; }
    public string? ApiKey { get; set; }
    public string Sender { get; set; } = "LanleVan";
}

public class SmsSender : ISmsSender
{
    /// <summary>
    /// One client is shared by every instance, with a 30-second limit on each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly IOptions<SmsOptions> _options;
    private readonly ILogger<SmsSender> _logger;

    public SmsSender(IOptions<SmsOptions> options, ILogger<SmsSender> logger) { _options = options; _logger = logger; }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_options.Value.GatewayUrl);

    public async Task<bool> SendAsync(string phone, string text, CancellationToken ct = default)
    {
        // An unconfigured sender returns false without making any network call.
        if (!IsConfigured) return false;
        var o = _options.Value;
        using var request = new HttpRequestMessage(HttpMethod.Post, o.GatewayUrl)
        {
            Content = JsonContent.Create(new { to = phone, from = o.Sender, text })
        };
        // Buffered, so the post carries a Content-Length rather than a chunked body.
        await request.Content.LoadIntoBufferAsync(ct);
        if (!string.IsNullOrEmpty(o.ApiKey)) request.Headers.Authorization = new("Bearer", o.ApiKey);
        try
        {
            using var response = await Http.SendAsync(request, ct);
            // Any non-2xx status returns false, and nothing is logged.
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException ex)
        {
            // Only the exception message is logged, never the phone number or the text.
            _logger.LogWarning("SMS gateway unreachable: {Error}", ex.Message);
            return false;
        }
    }
}
