/*
 * Purposes an auth token can serve, numbered from EmailVerification as 0 to PhoneVerification as
 * 3.
 */
namespace LanleVan.Domain.Enums;

public enum AuthTokenPurpose
{
    EmailVerification,
    PasswordReset,
    EmailChange,
    PhoneVerification,
}
