using LanleVan.Domain.Enums;

namespace LanleVan.Application.Services;

/// <summary>Login olan aktörün kimliği (JWT payload'undan üretilir).</summary>
public record AuthPrincipal(
    ActorType Type,
    Guid Id,
    Guid? CompanyId,
    string Name,
    string? Role,
    // JWT'de istiflenir; DB'deki stamp ile kıyaslanınca iptaller anında etki eder.
    string? SecurityStamp,
    // Yeni şirket / başkası tarafından oluşturulan kişi → şifre değiştirme zorunlu.
    bool MustChangePassword,
    // Onboarding: kvkk/kullanim/ceza onayı henüz verilmemiş → uygulama sadece bunu göstersin.
    bool NeedsPrivacyConsent,
    bool SetupCompleted,
    // Çok-aktörlü (aynı telefon) akışta, kimin hangi şirket altında giriş yaptığı; eski tokenlarda null.
    string? CompanyCode);

/// <summary>
/// Failure carries Error text and ErrorCode, success carries Principal; Fail and Ok keep those
/// fields consistent.
/// </summary>
public record LoginResult(
    bool Success,
    string? Error,
    AuthPrincipal? Principal,
    string? ErrorCode = null,      // makine kodu
    // Süper Admin 2FA açık: kod e-postaya gönderildi — principal yok, ara durum.
    bool RequiresTwoFactor = false)
{
    /// <summary>
    /// Takes code before message, the reverse of the record's Error-then-ErrorCode order; Principal
    /// is always null.
    /// </summary>
    public static LoginResult Fail(string code, string message) => new(false, message, null, code);
    /// <summary>
    /// Never sets Error or ErrorCode.
    /// </summary>
    public static LoginResult Ok(AuthPrincipal p, bool twoFactor = false) => new(true, null, p, null, twoFactor);
}
