namespace LanleVan.Application.Abstractions;

/// <summary>SMS provider seam.</summary>
public interface ISmsSender
{
    /// <summary>
    /// Check this before sending.
    /// </summary>
    bool IsConfigured { get; }
    /// <summary>True when the provider accepted the message.</summary>
    Task<bool> SendAsync(string phone, string text, CancellationToken ct = default);
}
