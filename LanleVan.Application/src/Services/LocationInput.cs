/*
 * Immutable record grouping a location's name, address, coordinates, radius and time zone.
 */
namespace LanleVan.Application.Services
{
    /// <summary>
    /// As a positional record, two instances are equal when all six values match.
    /// </summary>
    public record LocationInput(
        string Name,
        string Address,
        double Latitude,
        double Longitude,
        int RadiusMeters,
        string TimeZone);
}
