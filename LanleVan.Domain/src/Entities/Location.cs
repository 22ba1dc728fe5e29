/*
 * Holds a company work location with a fence centre and radius. It can be soft-deleted.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class Location : Entity, ICompanyOwned, ISoftDeletable
{
    public Guid CompanyId { get; set; }
    public string Name { get; set; } = "";
    public string? Address { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    /// <summary>
    /// The fence radius around the point, in metres.
    /// </summary>
    public int RadiusMeters { get; set; }
    /// <summary>IANA id; null uses the company's zone.</summary>
    public string? TimeZone { get; set; }
    public DateTime? DeletedAt { get; set; }
}
