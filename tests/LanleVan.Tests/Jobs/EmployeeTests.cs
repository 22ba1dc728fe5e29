/*
 * Tests EmployeeService for a company created per test. It covers numbering, search, profile
 * totals, soft deletion and access-group assignments. It also covers plan limits on create, import
 * and reactivation, reference photos, and device review. The cid field is assigned first in each
 * test and read by Emp and Create. Several checks read through app.Db, or IFileStorage, the state
 * the service calls leave behind, including soft-deleted rows.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Services;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static LanleVan.Tests.Jobs.Arrange;

namespace LanleVan.Tests.Jobs;

public sealed class EmployeeTests : JobTests
{
    Guid cid;

    Task<T> Emp<T>(Func<EmployeeService, Task<T>> call) => app.Run(cid, call);
    Task Emp(Func<EmployeeService, Task> call) => app.Run(cid, call);
    /// <summary>
    /// Creates with no password, group or start date.
    /// </summary>
    Task<EmployeeCreated> Create(string name) => Emp(s => s.CreateAsync(Input(name), null, null, null, default));

    [Fact]
    public async Task Create_update_list_profile_and_delete()
    {
        (cid, _) = await app.CompanyAsync();
        var dept = await app.Run<OrgService, Department>(cid, s => s.CreateDepartmentAsync("Sales", default));
        var rami = await Create("Rami Haddad");
        var lina = (await Create("Lina Saleh")).Employee;
        // Employee numbers start at 1 and rise by one per company.
        Assert.Equal((1, 2), (rami.Employee.EmployeeNumber, lina.EmployeeNumber));
        // The email is stored trimmed and lowercased, as the profile check shows.
        await Emp(s => s.UpdateAsync(lina.Id, Input("Lina Khoury", dept.Id) with { Email = " Lina@Acme.test " }, default));

        var found = await Emp(s => s.ListAsync("Khoury", null, null, 1, 20, default));
        Assert.Equal((1, "Sales"), (found.Total, Assert.Single(found.Items).DepartmentName));
        // A search term of 2 matches employee number 2.
        Assert.Equal(2, Assert.Single((await Emp(s => s.ListAsync("2", null, null, 1, 20, default))).Items).Employee.EmployeeNumber);

        await app.CorrectAsync(cid, lina.Id, 9, 6, 14);
        var profile = await Emp(s => s.ProfileAsync(lina.Id, null, null, default));
        // One correction from 06:00 to 14:00 gives one present day and 480 worked minutes.
        Assert.Equal(("lina@acme.test", 1, 480), (profile.Employee.Email, profile.PresentDays, profile.WorkedMinutes));

        var open = await app.CorrectAsync(cid, lina.Id, 10, 6, null);
        // Deleting an employee with an open session is refused until that session is force-closed.
        await Refused("validation", () => Emp(s => s.DeleteAsync(lina.Id, default)));
        await app.Run<CorrectionService>(cid, s => s.ForceCloseAsync(open.Id, new(2026, 3, 10, 7, 0, 0), "left", default));
        await Emp(s => s.DeleteAsync(lina.Id, default));
        // Deletion marks the employee Terminated instead of removing the row, and the list then
        // counts only the other employee.
        Assert.Equal(EmployeeStatus.Terminated, (await app.Db(db => db.Employees.IgnoreQueryFilters().SingleAsync(e => e.Id == lina.Id))).Status);
        Assert.Equal(1, (await Emp(s => s.ListAsync(null, null, null, 1, 20, default))).Total);
    }

    [Fact]
    public async Task Assignments_trimmed_refused_and_closed_on_delete()
    {
        (cid, _) = await app.CompanyAsync();
        var day = await app.GroupAsync(cid, "Day");
        var night = await app.GroupAsync(cid, "Night");
        var emp = await app.EmployeeAsync(cid);
        Task<EmployeeAssignment> Assign(Guid group, DateOnly from, DateOnly? to) => Emp(s => s.AddAssignmentAsync(emp.Id, group, from, to, default));
        Task<EmployeeAssignment> Row(Guid id) => app.Db(db => db.EmployeeAssignments.SingleAsync(a => a.Id == id));
        var first = await Assign(day.Id, new(2026, 1, 1), null);
        var second = await Assign(night.Id, new(2026, 3, 1), null);
        // An open-ended assignment from the 1st of the next month ends the earlier open one on the
        // day before.
        Assert.Equal(new DateOnly(2026, 2, 28), (await Row(first.Id)).EffectiveTo);
        // A range inside the trimmed first assignment is an overlap; an end before the start is a
        // validation error.
        await Refused("overlap", () => Assign(day.Id, new(2026, 2, 1), new(2026, 2, 10)));
        await Refused("validation", () => Assign(day.Id, new(2026, 5, 2), new(2026, 5, 1)));
        // Only the Night assignment covers the clock's current day, so Night is the current group.
        Assert.Equal("Night", Assert.Single((await Emp(s => s.ListAsync(null, null, null, 1, 20, default))).Items).CurrentGroupName);

        await Emp(s => s.DeleteAsync(emp.Id, default));
        // Deleting the employee ends the running assignment on the day before the clock's current
        // day.
        Assert.Equal(new DateOnly(2026, 3, 9), (await Row(second.Id)).EffectiveTo);
    }

    [Fact]
    public async Task Plan_limit_on_create_import_and_reactivation()
    {
        (cid, _) = await app.CompanyAsync();
        await app.Run<OrgService, Department>(cid, s => s.CreateDepartmentAsync("Sales", default));
        // Two departments differing only in case are both accepted.
        await app.Run<OrgService, Department>(cid, s => s.CreateDepartmentAsync("SALES", default));
        // Moves the company onto a new plan, under which, as the import shows, only two employees
        // fit.
        var plan = await app.Run<PlatformService, Plan>(null, s => s.SavePlanAsync(null, new("tiny", "Tiny", 2, 1, 30, 5m, true, false), default));
        await app.Run<PlatformService>(null, s => s.ActivateAsync(cid, plan.Id, 1, null, null, default));

        // Row numbers count the header as row 1, so the last data row is 5. The Nowhere row fails
        // and the third data row gets number 2. The fourth row, alike but for its name, fails on
        // the limit. Failed rows take no number, and lowercase sales still resolves with both
        // Sales and SALES present.
        var result = await Emp(s => s.ImportCsvAsync("Name,Email,Dept\nAli Omar,ali@acme.test,sales\nSam Nur,,Nowhere\nLina Saleh,,\nOmar Ali,,\n", default));
        Assert.Equal((2, 2, 5), (result.Created, result.Failed, result.Rows[^1].Row));
        Assert.Equal([1, null, 2, null], result.Rows.Select(r => r.EmployeeNumber));
        // The plan limit surfaces as a DomainException with status 402.
        var limit = await Assert.ThrowsAsync<DomainException>(() => Create("Omar Ali"));
        Assert.Equal(("plan_limit", 402), (limit.Code, limit.Status));

        var ali = await app.Db(db => db.Employees.SingleAsync(e => e.EmployeeNumber == 1));
        await Emp(s => s.SetStatusAsync(ali.Id, EmployeeStatus.Inactive, default));
        // An inactive employee frees a place under the limit. Numbering continues at 3 rather than
        // reusing a number.
        Assert.Equal(3, (await Create("Omar Ali")).Employee.EmployeeNumber);
        // Reactivation is then refused because the active count is back at the limit.
        await Refused("plan_limit", () => Emp(s => s.SetStatusAsync(ali.Id, EmployeeStatus.Active, default)));
    }

    [Fact]
    public async Task Reference_photos_and_device_review()
    {
        (cid, _) = await app.CompanyAsync();
        var emp = await app.EmployeeAsync(cid);
        Task<EmployeeReferencePhoto> Photo(string name) => Emp(s => s.AddReferencePhotoAsync(emp.Id, new MemoryStream([1, 2, 3]), name, default));
        var photo = await Photo("face.jpg");
        // Five photos are accepted and a sixth is refused, even though file names repeat.
        for (var i = 0; i < 4; i++) await Photo("face.png");
        await Refused("validation", () => Photo("face.jpg"));
        var files = app.Services.GetRequiredService<IFileStorage>();
        Assert.True(files.Exists(photo.StoragePath));
        await Emp(s => s.DeleteReferencePhotoAsync(photo.Id, default));
        // Deleting a photo also removes its stored file.
        Assert.False(files.Exists(photo.StoragePath));
        // A gif is refused by type, and the slot freed by the deletion then takes a webp.
        await Refused("validation", () => Photo("face.gif"));
        await Photo("face.webp");

        await app.BindDevicesAsync(cid);
        await app.LoginEmployeeAsync("phone-a");
        // With binding on, phone-a is bound at first sign-in and phone-b is left pending.
        await app.LoginEmployeeAsync("phone-b");
        var b = await app.Db(db => db.Devices.SingleAsync(d => d.Fingerprint == "phone-b"));
        await Emp(s => s.ReviewDeviceAsync(b.Id, true, default));
        var devices = await Emp(s => s.ListDevicesAsync(default));
        // Approving phone-b rejects the earlier phone-a.
        Assert.Equal([DeviceApproval.Rejected, DeviceApproval.Approved], devices.OrderBy(d => d.Fingerprint).Select(d => d.Approval));
        // The device_change notification is marked handled by the reviewing actor, and the
        // employee receives a device_approved notification.
        Assert.Equal("Admin acme", (await app.Db(db => db.Notifications.SingleAsync(n => n.Type == "device_change"))).HandledBy);
        Assert.Equal(emp.Id, (await app.Db(db => db.Notifications.SingleAsync(n => n.Type == "device_approved"))).RecipientId);

        await Emp(s => s.UpdateDeviceAsync(b.Id, " Work phone ", true, default));
        // The label is stored trimmed, and a blocked device is refused at sign-in.
        Assert.Equal("device_blocked", (await app.LoginEmployeeAsync("phone-b")).ErrorCode);
        Assert.Equal("Work phone", (await app.Db(db => db.Devices.SingleAsync(d => d.Id == b.Id))).Label);
    }
}
