/*
 * Defines async save, read and delete, plus a synchronous existence check, for files addressed by
 * relative path strings.
 */
namespace LanleVan.Application.Abstractions;

/// <summary>Provider seam for stored files.</summary>
public interface IFileStorage
{
    Task<string> SaveAsync(string relativePath, Stream content, CancellationToken ct = default);
    Task<Stream> OpenReadAsync(string relativePath, CancellationToken ct = default);
    Task DeleteAsync(string relativePath, CancellationToken ct = default);
    bool Exists(string relativePath);
}
