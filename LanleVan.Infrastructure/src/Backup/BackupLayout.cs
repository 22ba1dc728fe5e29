namespace LanleVan.Infrastructure.Backup;

using LanleVan.Infrastructure.Persistence;
using LanleVan.Infrastructure.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

/// <summary>Where the backed-up things live: the data folder, the stored files (the same root
/// LocalFileStorage uses) and the replica database file.</summary>
public class BackupLayout
{
    public BackupLayout(IConfiguration configuration, IOptions<StorageOptions> storage, IOptions<ReplicaOptions> replica)
    {
        DataRoot = StorageOptions.DataRoot(configuration);
        StorageRoot = Path.TrimEndingDirectorySeparator(storage.Value.ResolveRoot(configuration));
        ReplicaPath = ReplicaCopier.ResolvePath(replica.Value.SqlitePath);
    }

    public string DataRoot { get; }
    public string StorageRoot { get; }
    public string ReplicaPath { get; }

    /// <summary>Every stored file with its '/'-separated path relative to the storage root.</summary>
    public IEnumerable<(string Relative, FileInfo Info)> Enumerate()
    {
        var root = new DirectoryInfo(StorageRoot);
        if (!root.Exists) return [];
        return root.EnumerateFiles("*", SearchOption.AllDirectories)
            .Select(f => (Path.GetRelativePath(StorageRoot, f.FullName).Replace(Path.DirectorySeparatorChar, '/'), f));
    }

    /// <summary>The full path of a relative one, or null when it is rooted, empty or leaves the root.</summary>
    public string? Resolve(string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) return null;
        var full = Path.GetFullPath(Path.Combine(StorageRoot, relative));
        return full.StartsWith(StorageRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    public static long Stamp(FileInfo info) => info.LastWriteTimeUtc.Ticks;
}

/// <summary>One portion of the files changed since a cursor, and the database's current stamp.</summary>
public record BackupManifest(long ServerTicks, BackupDatabase? Database, List<BackupFile> Files, bool More);

/// <summary>A stored file: relative path, size and stamp (last write, UTC ticks).</summary>
public record BackupFile(string P, long Size, long T);

public record BackupDatabase(long Stamp, long Size);
