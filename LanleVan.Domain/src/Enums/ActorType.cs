namespace LanleVan.Domain.Enums;

/// <summary>Who performs an action or owns an account.</summary>
public enum ActorType
{
    System,
    PlatformUser,
    CompanyUser,
    Employee,
    Manager,
}
