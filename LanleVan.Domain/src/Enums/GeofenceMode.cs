namespace LanleVan.Domain.Enums;

/// <summary>Off ignores location; Warn records a violation; Enforce refuses a clock-in or out outside the fence.</summary>
public enum GeofenceMode
{
    Off,
    Warn,
    Enforce,
}
