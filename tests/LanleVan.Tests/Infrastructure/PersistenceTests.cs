/*
 * Integration tests of persistence and background jobs on a real TestApp. They cover the tenant
 * and soft-delete query filters, timestamp stamping and its suppression, recovery from a stale
 * employee-number counter, the SQLite replica copy, the scheduler writing an absent day, and sync
 * export and import between two apps, where the newer UpdatedAt wins. Hosted pulls a background
 * service out of dependency injection so a test can call RunOnceAsync directly rather than wait on
 * its timer.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Services;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using LanleVan.Infrastructure.Jobs;
using LanleVan.Infrastructure.Persistence;
using LanleVan.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace LanleVan.Tests.Infrastructure;

public class PersistenceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own TestApp,
    /// released in Dispose.
    /// </summary>
    private readonly TestApp _app = new();
    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Only the name, the email built from it and the days off vary. The other inputs stay empty or
    /// null.
    /// </summary>
    private static EmployeeInput Person(string name, WeekDays? off = null) =>
        new(name, $"{name}@acme.test", "", "", null, EmployeeRole.Employee, null, off);

    private Task<EmployeeCreated> Hire(Guid companyId, string name) =>
        _app.Run<EmployeeService, EmployeeCreated>(companyId, s => s.CreateAsync(Person(name), null, null, null, default));

    /// <summary>
    /// Single throws unless exactly one hosted service of that type is registered.
    /// </summary>
    private T Hosted<T>() => _app.Services.GetServices<IHostedService>().OfType<T>().Single();

    [Fact]
    public async Task Tenant_and_soft_delete_filters_and_timestamps()
    {
        var (companyId, _) = await _app.CompanyAsync();
        var dept = await _app.Run<OrgService, Department>(companyId, s => s.CreateDepartmentAsync("Sales", default));
        // Sees opens a scope for the given tenant, optionally turns on bypass or ignores all query
        // filters, and reports whether the department is visible.
        async Task<bool> Sees(Guid? tenant, bool bypass = false, bool ignore = false)
        {
            await using var scope = _app.Scope(tenant);
            scope.ServiceProvider.GetRequiredService<ICurrentTenant>().SetBypass(bypass);
            var set = scope.ServiceProvider.GetRequiredService<AppDbContext>().Departments;
            return await (ignore ? set.IgnoreQueryFilters() : set).AnyAsync(d => d.Id == dept.Id);
        }
        Assert.True(await Sees(companyId));
        // Another tenant and no tenant both see nothing; bypass lifts only the tenant restriction.
        Assert.False(await Sees(Guid.NewGuid()));
        Assert.False(await Sees(null));
        Assert.True(await Sees(null, bypass: true));
        await _app.Run<OrgService>(companyId, s => s.DeleteDepartmentAsync(dept.Id, default));
        // After the delete the row still exists, since IgnoreQueryFilters finds it. It stays
        // hidden even with bypass, so the soft-delete filter is separate from tenant bypass.
        Assert.False(await Sees(companyId));
        Assert.False(await Sees(null, bypass: true));
        Assert.True(await Sees(null, ignore: true));

        // The rest of the test uses one context so SuppressTimestamps can be switched between
        // saves.
        await using var scope = _app.Scope(companyId);
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var stamped = new Department { CompanyId = companyId, Name = "A" };
        var plain = new Department { CompanyId = companyId, Name = "B" };
        db.Departments.Add(stamped);
        await db.SaveChangesAsync();
        db.SuppressTimestamps = true;
        db.Departments.Add(plain);
        await db.SaveChangesAsync();
        Assert.NotEqual(default, stamped.CreatedAt);
        Assert.Equal(default, plain.CreatedAt);
        stamped.Name = plain.Name = "C";
        await db.SaveChangesAsync();
        Assert.Null(stamped.UpdatedAt);
        db.SuppressTimestamps = false;
        // With suppression off again, the same kind of rename does set UpdatedAt.
        stamped.Name = "D";
        await db.SaveChangesAsync();
        Assert.NotNull(stamped.UpdatedAt);
    }

    [Fact]
    public async Task Employee_number_survives_a_counter_conflict()
    {
        var (companyId, _) = await _app.CompanyAsync();
        await using var scope = _app.Scope(companyId);
        var stale = scope.ServiceProvider.GetRequiredService<EmployeeService>();
        Assert.Equal(1, (await stale.CreateAsync(Person("Ali"), null, null, null, default)).Employee.EmployeeNumber);
        // Another request takes number 2; this scope still tracks the counter at Version 1.
        Assert.Equal(2, (await Hire(companyId, "Sara")).Employee.EmployeeNumber);
        // Although this scope still tracks the counter at the old version, creating an employee
        // still succeeds with number 3. It does not fail and it does not reuse 2.
        Assert.Equal(3, (await stale.CreateAsync(Person("Omar"), null, null, null, default)).Employee.EmployeeNumber);
        // NextEmployeeNumber holds the next number to hand out, so it is 4 after three hires.
        Assert.Equal(4, await _app.Db(db => db.CompanyCounters.Where(c => c.CompanyId == companyId).Select(c => c.NextEmployeeNumber).SingleAsync()));
    }

    [Fact]
    public async Task Replica_copies_the_live_rows()
    {
        var (companyId, _) = await _app.CompanyAsync();
        await Hire(companyId, "Ali");
        var options = _app.Services.GetRequiredService<IOptions<ReplicaOptions>>().Value;
        var status = _app.Services.GetRequiredService<ReplicaStatus>();
        var replica = Hosted<ReplicaSyncService>();

        // A replica path of app.db in the app root is refused. The run records LastError, and the
        // source still holds its one employee.
        options.SqlitePath = Path.Combine(_app.Root, "app.db");
        await replica.RunOnceAsync(default);
        Assert.NotNull(status.LastError);
        Assert.Equal(1, await _app.Db(db => db.Employees.CountAsync()));

        // A path under a replica subdirectory succeeds, and the status records the time, the path
        // and the row count.
        options.SqlitePath = Path.Combine(_app.Root, "replica", "r.db");
        await replica.RunOnceAsync(default);
        Assert.Null(status.LastError);
        Assert.NotNull(status.LastSuccessUtc);
        Assert.Equal(options.SqlitePath, status.Path);
        // The replica is opened with a separate context. Bypass is needed because a context
        // without a tenant sees no rows, as the first test shows.
        var tenant = new TenantContext();
        tenant.SetBypass(true);
        await using var copy = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite("Data Source=" + options.SqlitePath).Options, tenant);
        Assert.Equal("Ali", (await copy.Employees.SingleAsync()).FullName);
        Assert.Equal("acme", (await copy.Companies.SingleAsync()).Code);
        // More than two rows are copied: at least the company and the employee, plus whatever
        // CompanyAsync created.
        Assert.True(status.LastRows > 2);
    }

    /// <summary>
    /// A fixed +3 offset matching Amman on the test dates, used to read the test clock as a local
    /// date.
    /// </summary>
    private static readonly TimeSpan Amman = TimeSpan.FromHours(3);

    [Fact]
    public async Task Scheduler_writes_an_absent_day()
    {
        var (companyId, _) = await _app.CompanyAsync();
        var yesterday = DateOnly.FromDateTime(_app.Clock.Now.ToOffset(Amman).DateTime).AddDays(-1);
        var group = await _app.Run<OrgService, AccessGroup>(companyId, async s =>
        {
            var loc = await s.CreateLocationAsync(new("HQ", "Amman", 31.95, 35.91, 100, "Asia/Amman"), default);
            var shift = await s.CreateShiftAsync(new("Day", new(9, 0), new(17, 0), 30, 60, 10, 12, true), default);
            return await s.CreateAccessGroupAsync(new("Main", shift.Id, loc.Id, null), default);
        });
        var hired = await _app.Run<EmployeeService, EmployeeCreated>(companyId,
            s => s.CreateAsync(Person("Ali", WeekDays.None), null, group.Id, yesterday, default));
        // 19:00 in Amman: the 09:00-17:00 shift ended two hours ago, past the one-hour settle delay.
        _app.Clock.Now = new(yesterday.ToDateTime(new(19, 0)), Amman);

        // Runs a single scheduler pass. SingleAsync below also checks that only one day row was
        // written for that date.
        await Hosted<SchedulerHostedService>().RunOnceAsync(default);

        var day = await _app.Db(db => db.AttendanceDays.SingleAsync(d => d.EmployeeId == hired.Employee.Id && d.BusinessDate == yesterday));
        Assert.Equal(DayStatus.Absent, day.Status);
    }

    [Fact]
    public async Task Sync_export_imports_into_another_database()
    {
        var (companyId, _) = await _app.CompanyAsync();
        var ali = (await Hire(companyId, "Ali")).Employee;
        var photo = await _app.Run<EmployeeService, EmployeeReferencePhoto>(companyId,
            s => s.AddReferencePhotoAsync(ali.Id, new MemoryStream([1, 2, 3]), "ali.png", default));
        // A second app with Local:Enabled set acts as the import target, with its own database.
        using var local = new TestApp(new() { ["Local:Enabled"] = "true" });
        // Sync exports the whole company from the central app (null cursors, up to 1000 rows) and
        // imports those rows into the local app under the given company id.
        async Task<SyncImportResult> Sync(Guid into)
        {
            var export = await _app.Run<ISyncEngine, SyncExport>(companyId, e => e.ExportAsync(companyId, null, null, 1000, default));
            return await local.Run<ISyncEngine, SyncImportResult>(into, e => e.ImportAsync(into, export.Rows, default));
        }
        Task<Employee> Local() => local.Db(db => db.Employees.SingleAsync(e => e.Id == ali.Id));
        // Rename sets UpdatedAt to a chosen time, which controls which side counts as newer.
        async Task Rename(TestApp app, string name, DateTime at) => await app.Db(async db =>
        {
            var e = await db.Employees.SingleAsync(x => x.Id == ali.Id);
            (e.FullName, e.UpdatedAt) = (name, at);
            return await db.SaveChangesAsync();
        });

        var first = await Sync(companyId);
        Assert.Empty(first.Errors);
        // The import reports the stored photo path in FilePaths, so the file itself can be fetched
        // separately.
        Assert.Equal([photo.StoragePath], first.FilePaths);
        Assert.Equal("Ali", (await Local()).FullName);
        // Importing under a different company id applies no rows, and the error names the employee
        // id.
        var other = await Sync(Guid.NewGuid());
        Assert.Equal(0, other.Applied);
        Assert.Contains(other.Errors, e => e.Contains(ali.Id.ToString()));

        var now = DateTime.UtcNow;
        await Rename(_app, "Ali central", now);
        // The local edit is one minute newer, so the next sync keeps the local name. The central
        // edit at +2 minutes then wins, and its timestamp is copied as well.
        await Rename(local, "Ali local", now.AddMinutes(1));
        await Sync(companyId);
        Assert.Equal("Ali local", (await Local()).FullName);
        await Rename(_app, "Ali newer", now.AddMinutes(2));
        await Sync(companyId);
        var synced = await Local();
        Assert.Equal(("Ali newer", now.AddMinutes(2)), (synced.FullName, synced.UpdatedAt));
    }
}
