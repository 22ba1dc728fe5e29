using System;
using LanleVan.Application.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace LanleVan.Infrastructure.Persistence;

/// <summary>MySQL/MariaDB context for SaaS deployments.</summary>
public class MySqlAppDbContext : AppDbContext
{
    public MySqlAppDbContext(DbContextOptions<MySqlAppDbContext> options, ICurrentTenant tenant) : base(options, tenant) { }

    /// <summary>
    /// MySQL and MariaDB lack partial indexes, so the base model must not add index filters.
    /// </summary>
    protected override bool SupportsFilteredIndexes => false;

    /// <summary>Resolve the server version: honor an explicit MYSQL_VERSION such as "8.0.36" or
    /// "mariadb-11.4.0"; otherwise default to MariaDB 11.4.0. Set MYSQL_VERSION for genuine MySQL.</summary>
    public static ServerVersion ResolveServerVersion(string? configured)
    {
        // ServerVersion.Parse takes strings like "8.0.36" or "mariadb-11.4.0"; malformed text
        // throws here at startup.
        if (!string.IsNullOrWhiteSpace(configured)) return ServerVersion.Parse(configured);
        return new MariaDbServerVersion(new Version(11, 4, 0));
    }
}

/// <summary>Design-time factory so `dotnet ef` can work against MySQL.</summary>
public class MySqlAppDbContextFactory : IDesignTimeDbContextFactory<MySqlAppDbContext>
{
    public MySqlAppDbContext CreateDbContext(string[] args)
    {
        // The fallback connection is only used to build the model for schema tools; migrations can
        // be generated without reaching a server.
        var conn = Environment.GetEnvironmentVariable("MYSQL_CONN") ?? "Server=localhost;Database=design;User=root;Password=x";
        var options = new DbContextOptionsBuilder<MySqlAppDbContext>()
            .UseMySql(conn, MySqlAppDbContext.ResolveServerVersion(Environment.GetEnvironmentVariable("MYSQL_VERSION")), o => o.MigrationsAssembly(typeof(AppDbContext).Assembly.FullName))
            .Options;
        // A fresh tenant context has no tenant set, which is enough for design-time work.
        return new MySqlAppDbContext(options, new Tenancy.TenantContext());
    }
}
