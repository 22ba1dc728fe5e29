using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Application.Services;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using LanleVan.Infrastructure.Integration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LanleVan.Infrastructure.Persistence;

/// <summary>
/// Migrates the database, then seeds what an empty one needs for its jobs to start: a default
/// trial plan and the first platform owner from the Platform settings.
/// </summary>
public class DatabaseInitializer
{
    private readonly AppDbContext _db;
    private readonly IPasswordService _passwords;
    private readonly IOptions<PlatformOptions> _platform;
    private readonly IOptions<LocalOptions> _local;
    private readonly ILogger<DatabaseInitializer> _logger;

    public DatabaseInitializer(AppDbContext db, IPasswordService passwords, IOptions<PlatformOptions> platform,
        IOptions<LocalOptions> local, ILogger<DatabaseInitializer> logger)
    { _db = db; _passwords = passwords; _platform = platform; _local = local; _logger = logger; }

    public async Task InitializeAsync(CancellationToken ct)
    {
        await _db.Database.MigrateAsync(ct);

        // The local edition takes its company's plan from the central pull; a seeded plan would hold
        // the same unique code and refuse it.
        if (!_local.Value.Enabled && !await _db.Plans.AnyAsync(ct))
            _db.Plans.Add(new Plan
            {
                Code = "trial", Name = "الباقة التجريبية", MaxEmployees = 25, MaxLocations = 3,
                PhotoRetentionDays = 30, IsActive = true, IsDefaultTrial = true,
            });

        // The owner is seeded only when both the email and the password are configured.
        var o = _platform.Value;
        if (!await _db.PlatformUsers.AnyAsync(ct) && !string.IsNullOrWhiteSpace(o.OwnerEmail)
            && !string.IsNullOrWhiteSpace(o.OwnerPassword))
        {
            _db.PlatformUsers.Add(new PlatformUser
            {
                Email = Normalize.Email(o.OwnerEmail), FullName = o.OwnerName, Role = PlatformRole.Owner,
                PasswordHash = _passwords.Hash(o.OwnerPassword), IsPrimary = true,
            });
            _logger.LogInformation("Platform owner {Email} created", o.OwnerEmail);
        }
        await _db.SaveChangesAsync(ct);
        await PlatformUserService.EnsurePrimaryAsync(_db, ct);
    }
}
