/*
 * Immutable records with value equality that carry two-factor setup data and an actor's security
 * settings.
 */
using LanleVan.Domain.Enums;
namespace LanleVan.Application.Services;

public record TwoFactorSetup(string Secret, string OtpAuthUri);
/// <summary>
/// The nullable strings allow the login and contact details to be absent.
/// </summary>
public record SecurityProfile(ActorType Type, Guid Id, string Name, string? Login, string? Email,
    bool TwoFactorEnabled, int RecoveryCodesLeft, string? RecoveryEmail, string? RecoveryPhone,
    bool PhoneVerified, bool IsPrimary, bool CanChangeEmail, bool CanTransfer);
