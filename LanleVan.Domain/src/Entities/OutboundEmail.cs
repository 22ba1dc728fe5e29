using LanleVan.Domain.Common;

namespace LanleVan.Domain.Entities;

/// <summary>A queued email; the dispatcher records SentAt or Error.</summary>
public class OutboundEmail : Entity
{
    public string To { get; set; } = "";
    public string Subject { get; set; } = "";
    public string BodyHtml { get; set; } = "";
    public string BodyText { get; set; } = "";
    public string? Language { get; set; }
    public DateTime? SentAt { get; set; }
    public string? Error { get; set; }
}
