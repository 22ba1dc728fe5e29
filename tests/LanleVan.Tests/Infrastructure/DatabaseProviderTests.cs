/*
 * Runs one migrate-and-use scenario against SQLite, PostgreSQL and MariaDB by passing provider
 * settings to TestApp. The server-backed cases read a connection string from an environment
 * variable and add a database name made fresh for each run. The finally block drops that database,
 * so runs do not share data.
 */
using LanleVan.Application.Services;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Tests.Infrastructure;

public class DatabaseProviderTests
{
    [Fact]
    public Task Sqlite_migrates_and_runs_a_job() => MigrateAndUse([]);

    [Fact]
    public Task PostgreSql_migrates_and_runs_a_job() => MigrateAndUse(new()
    {
        ["Database:Provider"] = "PostgreSQL",
        ["Database:ConnectionString"] = Server("LANLEVAN_TEST_POSTGRES"),
    });

    [Fact]
    public Task MariaDb_migrates_and_runs_a_job() => MigrateAndUse(new()
    {
        ["Database:Provider"] = "MariaDb",
        ["Database:ConnectionString"] = Server("LANLEVAN_TEST_MYSQL"),
        ["Database:ServerVersion"] = "10.11.18-mariadb",
    });

    /// <summary>
    /// An unset or empty variable fails the test instead of skipping it. The "N" Guid format is 32
    /// hex digits with no dashes, so the database name stays a plain identifier.
    /// </summary>
    private static string Server(string variable) =>
        (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } conn
            ? conn : throw new InvalidOperationException($"{variable} is not set: run the tests with `bash tests/run.sh`."))
        + $";Database=lanlevan_{Guid.NewGuid():N}";

    /// <summary>Migrating in TestApp fails on pending model changes; then a company registers and hires twice.</summary>
    private static async Task MigrateAndUse(Dictionary<string, string?> settings)
    {
        // With an empty dictionary, TestApp keeps its default provider, and the Sqlite case relies
        // on that.
        using var app = new TestApp(settings);
        try
        {
            var (companyId, _) = await app.CompanyAsync();
            foreach (var name in new[] { "Ali", "Sara" })
                await app.Run<EmployeeService, EmployeeCreated>(companyId, s => s.CreateAsync(
                    new(name, $"{name}@acme.test", "", "", null, EmployeeRole.Employee, null, null), null, null, null, default));
            var numbers = await app.Run<EmployeeService, List<int>>(companyId,
                async s => (await s.ListAsync(null, null, null, 1, 10, default)).Items.Select(i => i.Employee.EmployeeNumber).Order().ToList());
            Assert.Equal([1, 2], numbers);
        }
        finally { await app.Db(db => db.Database.EnsureDeletedAsync()); }
    }
}
