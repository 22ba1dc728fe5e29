/*
 * A company user's message to support. It stores copies of the company's name and code and the
 * sender's name and email next to the subject and body.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class SupportMessage : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public string CompanyName { get; set; } = "";
    public string CompanyCode { get; set; } = "";
    public Guid? SenderUserId { get; set; }
    public string SenderName { get; set; } = "";
    public string SenderEmail { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
}
