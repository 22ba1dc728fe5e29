using LanleVan.Application;
using LanleVan.Application.Abstractions;
using LanleVan.Application.Services;
using LanleVan.Domain.Enums;
using LanleVan.Infrastructure;
using LanleVan.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LanleVan.Tests;

/// <summary>Who acts in a test, as the host's caller would hand it in.</summary>
public class TestActor : ICurrentActor
{
    public ActorType Type { get; set; } = ActorType.System;
    public Guid? Id { get; set; }
    public string? Name { get; set; }
    public Guid? ImpersonatorId { get; set; }
    public string? IpAddress { get; set; } = "127.0.0.1";
    public string? UserAgent { get; set; }
    public bool IsAuthenticated => Id != null;
}

/// <summary>A settable clock, starting at the real time.</summary>
public class TestClock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>
/// The program's own wiring (AddApplication + AddInfrastructure) on a fresh database in a temp
/// folder, migrated and seeded by DatabaseInitializer.
/// </summary>
public sealed class TestApp : IDisposable
{
    public const string OwnerEmail = "owner@lanlevan.test", OwnerPassword = "Owner-pass-1";
    public string Root { get; } = Directory.CreateTempSubdirectory("lanlevan-").FullName;
    public TestActor Actor { get; } = new();
    public TestClock Clock { get; } = new();
    public IConfiguration Configuration { get; }
    public ServiceProvider Services { get; }

    public TestApp(Dictionary<string, string?>? settings = null)
    {
        var values = new Dictionary<string, string?>
        {
            ["App:DataPath"] = Root,
            ["Database:ConnectionString"] = $"Data Source={Root}/app.db",
            ["Platform:BaseUrl"] = "http://127.0.0.1:5080",
            ["Platform:OwnerEmail"] = OwnerEmail,
            ["Platform:OwnerPassword"] = OwnerPassword,
        };
        foreach (var (k, v) in settings ?? new()) values[k] = v;
        Configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(Configuration);
        services.AddSingleton<ICurrentActor>(Actor);
        services.AddSingleton<TimeProvider>(Clock);
        services.AddApplication();
        services.AddInfrastructure(Configuration);
        Services = services.BuildServiceProvider();
        using var scope = Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<DatabaseInitializer>().InitializeAsync(default).GetAwaiter().GetResult();
    }

    /// <summary>A request's scope: the tenant is the company, when one is given.</summary>
    public AsyncServiceScope Scope(Guid? companyId = null)
    {
        var scope = Services.CreateAsyncScope();
        if (companyId is { } id) scope.ServiceProvider.GetRequiredService<ICurrentTenant>().SetCompany(id);
        return scope;
    }

    /// <summary>Runs one call in a fresh scope of the company.</summary>
    public async Task<TResult> Run<TService, TResult>(Guid? companyId, Func<TService, Task<TResult>> call) where TService : notnull
    {
        await using var scope = Scope(companyId);
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public async Task Run<TService>(Guid? companyId, Func<TService, Task> call) where TService : notnull
    {
        await using var scope = Scope(companyId);
        await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>Reads the database with every filter lifted.</summary>
    public async Task<T> Db<T>(Func<AppDbContext, Task<T>> read)
    {
        await using var scope = Scope();
        scope.ServiceProvider.GetRequiredService<ICurrentTenant>().SetBypass(true);
        return await read(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    /// <summary>
    /// A registered company whose admin verified the email (through RegistrationService); the admin is the actor.
    /// </summary>
    public async Task<(Guid CompanyId, Guid AdminId)> CompanyAsync(string code = "acme", string timeZone = "Asia/Amman")
    {
        var result = await Run<RegistrationService, RegisterResult>(null, r => r.RegisterAsync(
            new RegisterRequest("Acme " + code, code, "Admin " + code, $"admin@{code}.test", "Admin-pass-1", timeZone), default));
        // The link in the queued verification email, as the admin would open it.
        var token = await TokenSentTo($"admin@{code}.test");
        await Run<RegistrationService, LanleVan.Domain.Entities.CompanyUser>(null, r => r.VerifyEmailAsync(token, default));
        Actor.Type = ActorType.CompanyUser;
        Actor.Id = result.UserId;
        Actor.Name = "Admin " + code;
        return (result.CompanyId, result.UserId);
    }

    /// <summary>The token in the link of the newest email to the address.</summary>
    public async Task<string> TokenSentTo(string to)
    {
        var mail = await Db(db => db.OutboundEmails.Where(e => e.To == to).OrderBy(e => e.CreatedAt).LastAsync());
        return Uri.UnescapeDataString(mail.BodyText.Split("token=")[1].Split('\n')[0].Trim());
    }

    public void Dispose()
    {
        Services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
