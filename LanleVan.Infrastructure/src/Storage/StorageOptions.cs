namespace LanleVan.Infrastructure.Storage;

using Microsoft.Extensions.Configuration;

/// <summary>appsettings "Storage": the folder of stored files, relative to App:DataPath unless rooted.</summary>
public class StorageOptions
{
    public string Root { get; set; } = "storage";

    /// <summary>App:DataPath (default "data"), anchored to the executable's folder when relative.</summary>
    public static string DataRoot(IConfiguration configuration)
    {
        var dataRoot = configuration["App:DataPath"] ?? "data";
        return Path.GetFullPath(Path.IsPathRooted(dataRoot) ? dataRoot : Path.Combine(AppContext.BaseDirectory, dataRoot));
    }

    public string ResolveRoot(IConfiguration configuration) =>
        Path.GetFullPath(Path.IsPathRooted(Root) ? Root : Path.Combine(DataRoot(configuration), Root));
}
