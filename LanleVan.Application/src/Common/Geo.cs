/*
 * Offers two coordinate helpers: an inclusive range check on latitude and longitude, and the
 * haversine distance between two points on a sphere.
 */
namespace LanleVan.Application.Common;

public static class Geo
{
    /// <summary>
    /// NaN and infinities fail the range check, so a coordinate must be a finite number inside both
    /// inclusive ranges.
    /// </summary>
    public static bool IsValidCoordinate(double latitude, double longitude) =>
        double.IsFinite(latitude) && double.IsFinite(longitude)
        && latitude is >= -90 and <= 90 && longitude is >= -180 and <= 180;

    /// <summary>Great-circle distance in metres (haversine).</summary>
    public static double DistanceMeters(double lat1, double lon1, double lat2, double lon2)
    {
        // Uses the mean Earth radius in metres, so the result is in metres.
        const double R = 6_371_000;
        double Rad(double d) => d * Math.PI / 180;
        var a = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2)
                + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lon2 - lon1) / 2), 2);
        return 2 * R * Math.Asin(Math.Sqrt(a));
    }
}
