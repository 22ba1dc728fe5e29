namespace LanleVan.Application.Abstractions;

/// <summary>Resolves the public base URL of the app.</summary>
public interface IAppUrls
{
    /// <summary>
    /// Public base URL used when building absolute links.
    /// </summary>
    string BaseUrl { get; }
}
