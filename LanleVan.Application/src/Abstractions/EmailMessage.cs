namespace LanleVan.Application.Abstractions;

/// <summary>
/// A localized notification email. <see cref="Language"/> is optional.
/// </summary>
public record EmailMessage(string To, string Subject, string BodyHtml, string BodyText, string? Language = null);
