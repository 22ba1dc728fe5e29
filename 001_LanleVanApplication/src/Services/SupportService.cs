namespace LanleVan.Application.Services;

/// <summary>A company user's messages to the platform.</summary>
public class SupportService
{
}
