namespace LanleVan.Domain.Enums;

/// <summary>Unknown: no usable position (none sent, or less accurate than the company allows).</summary>
public enum GeofenceResult
{
    NotApplicable,
    Inside,
    Outside,
    Unknown,
}
