/*
 * Holds the licence terms that LicenseCodec writes as JSON with default serializer settings.
 * Property names therefore appear in the signed text exactly as declared here.
 */
namespace LanleVan.Application.Licensing;

/// <summary>The terms sealed into a licence when it is issued.</summary>
public class LicensePayload
{
    public Guid LicenseId { get; set; }
    public Guid CompanyId { get; set; }
    public string CompanyCode { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string PlanCode { get; set; } = "";
    public int MaxEmployees { get; set; }
    public DateTime IssuedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public int GraceDays { get; set; }
    public string CentralUrl { get; set; } = "";
}
