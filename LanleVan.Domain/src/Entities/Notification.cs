using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class Notification : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public RecipientType RecipientType { get; set; }
    public Guid RecipientId { get; set; }
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? Link { get; set; }
    /// <summary>The request this notification is about, so it can be marked handled with it.</summary>
    public string? EntityType { get; set; }
    public Guid? EntityId { get; set; }
    /// <summary>Ties together the copies of one notice sent to several recipients.</summary>
    public Guid? ActivityGroup { get; set; }
    public DateTime? HandledAt { get; set; }
    public string? HandledBy { get; set; }
}
