namespace LanleVan.Infrastructure.Integration;

using LanleVan.Application.Abstractions;
using Microsoft.Extensions.Options;

/// <summary>appsettings "Platform": the public base URL used in links, and the first owner's sign-in.</summary>
public class PlatformOptions
{
    public string BaseUrl { get; set; } = "http://localhost:5080";
    public string? OwnerEmail { get; set; }
    public string? OwnerPassword { get; set; }
    public string OwnerName { get; set; } = "مالك المنصة";
}

public class AppUrls : IAppUrls
{
    private readonly IOptions<PlatformOptions> _options;

    public AppUrls(IOptions<PlatformOptions> options) { _options = options; }

    public string BaseUrl => _options.Value.BaseUrl.TrimEnd('/');
}
