using System.Data.Common;
using LanleVan.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace LanleVan.Infrastructure.Backup;

public class BackupSource
{
    private readonly BackupLayout _layout;
    private readonly IOptions<ReplicaOptions> _replica;
    private readonly IOptions<DatabaseOptions> _database;

    public BackupSource(BackupLayout layout, IOptions<ReplicaOptions> replica, IOptions<DatabaseOptions> database)
    { _layout = layout; _replica = replica; _database = database; }

    private string? DatabaseFile()
    {
        // The replica is preferred when enabled and present; otherwise only a SQLite provider, or
        // none set, yields a file.
        if (_replica.Value.Enabled && File.Exists(_layout.ReplicaPath)) return _layout.ReplicaPath;
        if (string.Equals(_database.Value.Provider, "Sqlite", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(_database.Value.Provider))
        {
            var source = new SqliteConnectionStringBuilder(
                DependencyInjection.AbsoluteSqliteConnectionString(_database.Value.ConnectionString)).DataSource;
            if (File.Exists(source)) return source;
        }
        return null;
    }

    /// Cursor-based: the smallest `limit` files modified after `sinceTicks`.
    /// Walking forward one cursor value at a time means files written while a
    /// pass runs are never skipped over and left behind forever.
    public BackupManifest Manifest(long sinceTicks, int limit)
    {
        // Values outside 1..2000 are pulled into range, so zero or a negative limit still returns
        // at least one file.
        limit = Math.Clamp(limit, 1, 2_000);
        var files = _layout.Enumerate()
            .Select(x => new BackupFile(x.Relative, x.Info.Length, BackupLayout.Stamp(x.Info)))
            .Where(f => f.T > sinceTicks)
            .OrderBy(f => f.T).ThenBy(f => f.P, StringComparer.Ordinal)
            .ToList();
        // A portion never ends between two files with the same stamp: the next call asks for
        // stamps above the last one sent, so a split group would lose its tail. With limit 2 and
        // stamps 5, 7, 7, 9 the portion grows to three files.
        var take = Math.Min(limit, files.Count);
        while (take < files.Count && files[take].T == files[take - 1].T) take++;

        BackupDatabase? database = null;
        var path = DatabaseFile();
        if (path != null)
        {
            var file = new FileInfo(path);
            var wal = new FileInfo(path + "-wal");
            // The stamp is the newer of the main file and its write-ahead log, so commits still
            // held in the log also count as a change.
            database = new BackupDatabase(
                Math.Max(file.LastWriteTimeUtc.Ticks, wal.Exists ? wal.LastWriteTimeUtc.Ticks : 0), file.Length);
        }

        // More is true only when files were left out of this portion.
        return new BackupManifest(DateTime.UtcNow.Ticks, database, files.Take(take).ToList(), take < files.Count);
    }

    /// The caller disposes it.
    public FileStream? OpenFile(string relative)
    {
        var path = _layout.Resolve(relative);
        if (path == null || !File.Exists(path)) return null;
        // Opened with shared write and delete so the live service can keep writing or removing the
        // file while it is streamed.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
    }

    /// A consistent copy of the live database for shipping to the mirror:
    /// SQLite itself dumps the whole set of tables, so whatever is mid-write
    /// on the source is never copied half-done. The caller disposes the
    /// stream; the temp file goes with it.
    public FileStream? OpenDatabaseSnapshot()
    {
        var source = DatabaseFile();
        if (source == null) return null;
        // A fresh name per call keeps two snapshots running at once from sharing a file.
        var temp = Path.Combine(Path.GetTempPath(), $"swf-snapshot-{Guid.NewGuid():N}.db");
        using (var from = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = source, Pooling = false }.ToString()))
        using (var to = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString()))
        {
            from.Open(); to.Open();
            // Both connections close before the stream opens, so the finished copy is fully
            // written and no handle still holds it. A failed copy closes and removes its
            // half-written temp file before the error goes on.
            try { from.BackupDatabase(to); }
            catch { to.Close(); File.Delete(temp); throw; }
        }
        // DeleteOnClose removes the temp file when the caller disposes the stream.
        return new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, FileOptions.DeleteOnClose);
    }
}
