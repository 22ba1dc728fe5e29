/*
 * Copies every table of the source database into a separate SQLite replica file. CopyAsync
 * resolves the target path and refuses to use the live SQLite file. It then migrates the target
 * and, inside one transaction on the target, calls CopyTableAsync once per root entity type. The
 * count it returns is the total number of rows copied. ReplicaOptions and ReplicaStatus are plain
 * holders for the replica settings and run results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LanleVan.Infrastructure.Tenancy;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Infrastructure.Persistence;

public class ReplicaOptions
{
    public bool Enabled { get; set; }
    public string SqlitePath { get; set; } = "replica/attendance-replica.db";
    public int IntervalMinutes { get; set; } = 15;
}

public class ReplicaStatus
{
    public DateTime? LastRunUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public int LastRows { get; set; }
    public string? LastError { get; set; }
    public string? Path { get; set; }
}

public static class ReplicaCopier
{
    /// <summary>
    /// Relative paths resolve against the application's base directory, not the working directory,
    /// so "replica/x.db" lands beside the binaries.
    /// </summary>
    public static string ResolvePath(string configured) =>
        Path.GetFullPath(Path.IsPathRooted(configured) ? configured : Path.Combine(AppContext.BaseDirectory, configured));

    /// <summary>Copy all tenant data from the source context into the replica SQLite file. Runs migrations on the
    /// target, clears each table, then copies every EF entity type without tenant filters, all within one
    /// transaction on the target.</summary>
    public static async Task<int> CopyAsync(AppDbContext source, string sqliteFile, CancellationToken ct)
    {
        var path = ResolvePath(sqliteFile);
        if (source.Database.IsSqlite())
        {
            var b = new SqliteConnectionStringBuilder(source.Database.GetConnectionString());
            // Without this check, the per-table delete would run against the live data; the
            // comparison ignores case.
            if (string.Equals(Path.GetFullPath(b.DataSource), path, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Replica path is the live SQLite database itself.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Foreign keys are turned off so tables can be cleared and filled in whatever order the
        // model lists entity types.
        var opts = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite("Data Source=" + path + ";Foreign Keys=False", o => o.MigrationsAssembly(typeof(AppDbContext).Assembly.FullName))
            .Options;
        var tenant = new TenantContext();
        tenant.SetBypass(true);
        await using var target = new AppDbContext(opts, tenant);
        await target.Database.MigrateAsync(ct);

        var total = 0;
        await using var tx = await target.Database.BeginTransactionAsync(ct);
        foreach (var et in source.Model.GetEntityTypes())
        {
            // Owned types are stored with their owner, and derived types come through their base
            // set. Keyless types and property bags have no set to copy.
            if (et.IsOwned() || et.BaseType != null || et.FindPrimaryKey() == null || et.IsPropertyBag) continue;
            ct.ThrowIfCancellationRequested();
            // The generic CopyTableAsync is closed over each CLR type at runtime, and its row
            // count is awaited and added to the total.
            total += await (Task<int>)CopyTable.MakeGenericMethod(et.ClrType).Invoke(null, new object[] { source, target, ct })!;
        }
        await tx.CommitAsync(ct);
        return total;
    }

    private static readonly MethodInfo CopyTable = typeof(ReplicaCopier)
        .GetMethod(nameof(CopyTableAsync), BindingFlags.Static | BindingFlags.NonPublic)!;

    /// <summary>Clear the target row set (bypassing query filters) and copy every row from the source,
    /// read untracked with query filters ignored.</summary>
    private static async Task<int> CopyTableAsync<T>(AppDbContext source, AppDbContext target, CancellationToken ct) where T : class
    {
        // Clearing first makes each run replace the replica's rows rather than append to them.
        await target.Set<T>().IgnoreQueryFilters().ExecuteDeleteAsync(ct);
        var rows = await source.Set<T>().AsNoTracking().IgnoreQueryFilters().ToListAsync(ct);
        if (rows.Count == 0) return 0;
        target.Set<T>().AddRange(rows);
        await target.SaveChangesAsync(ct);
        // Clearing the tracker stops tracked entities from building up across tables during the
        // run.
        target.ChangeTracker.Clear();
        return rows.Count;
    }
}
