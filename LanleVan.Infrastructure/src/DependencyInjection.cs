namespace LanleVan.Infrastructure;

using System.IO;
using LanleVan.Application.Abstractions;
using LanleVan.Application.Services;
using LanleVan.Infrastructure.Backup;
using LanleVan.Infrastructure.Email;
using LanleVan.Infrastructure.Integration;
using LanleVan.Infrastructure.Jobs;
using LanleVan.Infrastructure.Licensing;
using LanleVan.Infrastructure.Persistence;
using LanleVan.Infrastructure.Security;
using LanleVan.Infrastructure.Storage;
using LanleVan.Infrastructure.Sync;
using LanleVan.Infrastructure.Tenancy;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

public class DatabaseOptions
{
    // "Sqlite" | "PostgreSQL" | "MySql" | "MariaDb". The server edition ships
    // PostgreSQL as its recommended production database; SQLite remains the
    // file-based / explicit-fallback choice.
    public string Provider { get; set; } = "Sqlite";
    public string ConnectionString { get; set; } = "Data Source=attendance.db";

    // MySQL/MariaDB server version (e.g. "8.0.36" or "10.11.6-MariaDB"). Empty =
    // auto-detect from the server; set explicitly when connecting offline.
    public string? ServerVersion { get; set; }
}

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<DatabaseOptions>(configuration.GetSection("Database"));
        services.Configure<StorageOptions>(configuration.GetSection("Storage"));
        services.Configure<SmtpOptions>(configuration.GetSection("Smtp"));
        services.Configure<PlatformOptions>(configuration.GetSection("Platform"));
        services.Configure<SchedulerOptions>(configuration.GetSection("Scheduler"));
        services.Configure<ReplicaOptions>(configuration.GetSection("Replica"));
        services.Configure<LocalOptions>(configuration.GetSection("Local"));

        // The local edition signs licenses itself, with a key kept in its data folder
        // (backed up with it; the operator may export it for the central records).
        var dataRoot = configuration["App:DataPath"] ?? "data";
        dataRoot = Path.IsPathRooted(dataRoot) ? dataRoot : Path.Combine(AppContext.BaseDirectory, dataRoot);
        services.AddSingleton<ILicenseSigner>(_ => new FileLicenseSigner(Path.Combine(dataRoot, "license-signing.key")));

        // The local sync engine.
        services.AddScoped<ISyncEngine, SyncEngine>();

        // Session inactivity timeout (Auth:SessionIdleTimeoutMinutes, 0 = disabled).
        services.Configure<LanleVan.Application.Services.AuthOptions>(configuration.GetSection("Auth"));
        services.Configure<RegistrationOptions>(configuration.GetSection("Registration"));
        services.Configure<SupportOptions>(configuration.GetSection("Support"));
        services.AddSingleton<IAppUrls, AppUrls>();
        // Data Protection keys live in the data folder, so protected secrets survive restarts.
        services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataRoot, "keys")));
        services.AddSingleton<ISecretProtector, SecretProtector>();
        services.TryAddSingleton<TimeProvider>(TimeProvider.System);
        services.AddMemoryCache();

        var dbOptions = configuration.GetSection("Database").Get<DatabaseOptions>() ?? new DatabaseOptions();
        var isPostgres = string.Equals(dbOptions.Provider, "PostgreSQL", StringComparison.OrdinalIgnoreCase);
        var isMySql = string.Equals(dbOptions.Provider, "MySql", StringComparison.OrdinalIgnoreCase)
            || string.Equals(dbOptions.Provider, "MariaDb", StringComparison.OrdinalIgnoreCase);
        if (isMySql)
        {
            services.AddDbContext<MySqlAppDbContext>(o => o.UseMySql(
                dbOptions.ConnectionString,
                MySqlAppDbContext.ResolveServerVersion(dbOptions.ServerVersion),
                m => m.MigrationsAssembly(typeof(AppDbContext).Assembly.FullName).EnableRetryOnFailure(3)
            ), ServiceLifetime.Scoped, ServiceLifetime.Scoped);
            services.AddScoped<AppDbContext>(sp => sp.GetRequiredService<MySqlAppDbContext>());
        }
        else
        {
            var connectionString = isPostgres ? dbOptions.ConnectionString : AbsoluteSqliteConnectionString(dbOptions.ConnectionString);
            services.AddDbContext<AppDbContext>(o =>
            {
                if (isPostgres) o.UseNpgsql(connectionString, n => n.MigrationsAssembly(typeof(AppDbContext).Assembly.FullName));
                else o.UseSqlite(connectionString, s => s.MigrationsAssembly(typeof(AppDbContext).Assembly.FullName));
            }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        }
        services.AddScoped<IAppDbContext>(sp => sp.GetRequiredService<AppDbContext>());

        // Tenancy is resolved per-request (JWT claim) or per-job; default safe context denies tenant-scoped rows.
        services.AddScoped<ICurrentTenant, TenantContext>();
        services.TryAddScoped<ICurrentActor, SystemActor>();

        services.AddSingleton<IPasswordService, PasswordService>();
        services.AddScoped<ISessionValidator, SessionValidator>();
        services.AddScoped<IEmailSender, EmailQueue>();
        services.AddSingleton<IFileStorage, LocalFileStorage>();

        services.Configure<SmsOptions>(configuration.GetSection("Sms"));
        services.AddSingleton<ISmsSender, SmsSender>();
        services.AddSingleton<IXlsxExporter, XlsxExporter>();
        services.AddSingleton<ISyncSignal, SyncSignal>();
        services.AddScoped<DatabaseInitializer>();

        // Standing backup: one snapshot location = one mirror, written by the background service.
        services.Configure<LanleVan.Infrastructure.Backup.BackupOptions>(configuration.GetSection("Backup"));
        services.AddSingleton<LanleVan.Infrastructure.Backup.BackupLayout>();
        services.AddSingleton<LanleVan.Infrastructure.Backup.BackupSource>();
        services.AddSingleton<LanleVan.Infrastructure.Backup.BackupMirrorStatus>();
        services.AddSingleton<LanleVan.Infrastructure.Backup.BackupMirror>();

        // Optional live PostgreSQL replica (outage protection) — off unless configured.
        services.AddSingleton<ReplicaStatus>();

        // Local edition self-updater.
        services.AddSingleton<LocalUpdater>();

        services.AddHostedService<LanleVan.Infrastructure.Backup.BackupMirrorService>();
        // In backup-only mode nothing but the backup mirror runs in the background.
        if (!configuration.GetValue<bool>("Backup:Only"))
        {
            services.AddHostedService<EmailDispatcher>();
            // SchedulerHostedService runs the day closer and the retention purges (recurring jobs).
            services.AddHostedService<SchedulerHostedService>();
            services.AddHostedService<LanleVan.Infrastructure.Persistence.ReplicaSyncService>();
            services.AddHostedService<LanleVan.Infrastructure.Sync.LocalSyncHostedService>();
        }

        return services;
    }

    /// <summary>
    /// The server edition runs as a service, whose working directory is not the
    /// install folder — so a relative SQLite path must be anchored to the
    /// executable. Otherwise the database silently moves the day the service runs.
    /// </summary>
    public static string AbsoluteSqliteConnectionString(string connectionString)
    {
        var b = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connectionString);
        if (!string.IsNullOrWhiteSpace(b.DataSource) && b.DataSource != ":memory:" && !Path.IsPathRooted(b.DataSource))
        {
            b.DataSource = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, b.DataSource));
            Directory.CreateDirectory(Path.GetDirectoryName(b.DataSource)!);
        }
        return b.ToString();
    }
}
