/*
 * Stores, opens, checks and deletes files under one root folder, which is resolved once from
 * options and configuration. Every public method sends its path through FullPath, which refuses
 * empty, rooted or escaping paths with a validation error before the disk is touched. SaveAsync
 * returns the stored path with forward slashes, the form that callers pass back later.
 */
namespace LanleVan.Infrastructure.Storage;

using LanleVan.Application.Abstractions;
using LanleVan.Domain.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

/// <summary>Files on the local disk under the storage root, addressed by '/'-separated relative paths.</summary>
public class LocalFileStorage : IFileStorage
{
    private readonly string _root;

    public LocalFileStorage(IOptions<StorageOptions> options, IConfiguration configuration)
    {
        _root = options.Value.ResolveRoot(configuration);
    }

    /// <summary>The full path, refused when the relative path is rooted or leaves the root.</summary>
    private string FullPath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            throw DomainException.Validation("مسار الملف غير صالح.");
        // GetFullPath collapses ".." segments, so a path such as "a/../../x" resolves outside the
        // root and the next check refuses it.
        var full = Path.GetFullPath(Path.Combine(_root, relativePath));
        // The separator suffix stops a sibling folder that shares the root's prefix from passing:
        // with root /data/files, /data/files2/x is refused. A path that resolves to the root
        // itself is refused too.
        if (!full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw DomainException.Validation("مسار الملف غير صالح.");
        return full;
    }

    public async Task<string> SaveAsync(string relativePath, Stream content, CancellationToken ct = default)
    {
        var full = FullPath(relativePath);
        // Missing parent folders are created, so callers can save to a new company or date folder
        // directly.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // FileMode.Create overwrites an existing file. FileShare.None keeps other handles off the
        // file while it is written.
        await using (var file = new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.None))
            await content.CopyToAsync(file, ct);
        return Path.GetRelativePath(_root, full).Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// A missing file makes the FileStream constructor throw. The caller owns the returned stream
    /// and must dispose it.
    /// </summary>
    public Task<Stream> OpenReadAsync(string relativePath, CancellationToken ct = default) =>
        Task.FromResult<Stream>(new FileStream(FullPath(relativePath), FileMode.Open, FileAccess.Read, FileShare.Read));

    public Task DeleteAsync(string relativePath, CancellationToken ct = default)
    {
        var full = FullPath(relativePath);
        // Deleting a file that isn't there does nothing.
        if (File.Exists(full)) File.Delete(full);
        return Task.CompletedTask;
    }

    public bool Exists(string relativePath) => File.Exists(FullPath(relativePath));
}
