namespace LanleVan.Application.Services;

/// <summary>Hesap kilitleme eşiği + şifre sıfırlama penceresi (appsettings "Auth").</summary>
public class AuthOptions
{
    /// <summary>
    /// With the defaults, 5 failed attempts lead to a 15-minute lockout.
    /// </summary>
    public int MaxFailedAttempts { get; set; } = 5;
    public int LockoutMinutes { get; set; } = 15;
    public int MaxFailedAttemptsPerIp { get; set; } = 30;   // tek IP'den toplam hatalı giriş eşiği
    public int PasswordResetTokenMinutes { get; set; } = 60;
    public int LoginAttemptRetentionDays { get; set; } = 30; // LoginAttempt (ve audit) bu kadar sonra silinir
}
