/*
 * Tests OrgService create, update, list and delete for departments, locations, shifts and access
 * groups, then the refusals for each kind. Site and Shift build inputs with fixed coordinates and
 * fixed shift numbers, varying only the name, radius or times. Deletes run in dependency order
 * with the access group first, because a location, shift or department still in use cannot be
 * deleted.
 */
using LanleVan.Application.Services;
using LanleVan.Domain.Common;
using static LanleVan.Tests.Jobs.Arrange;

namespace LanleVan.Tests.Jobs;

public sealed class OrgTests : JobTests
{
    Guid cid;

    Task<T> Org<T>(Func<OrgService, Task<T>> call) => app.Run(cid, call);
    Task Org(Func<OrgService, Task> call) => app.Run(cid, call);
    /// <summary>
    /// Fixed coordinates and time zone; the radius defaults to 200 metres.
    /// </summary>
    static LocationInput Site(string name, int radius = 200) => new(name, "Main st", 31.95, 35.91, radius, "Asia/Amman");
    static ShiftInput Shift(TimeOnly start, TimeOnly end) => new("Day", start, end, 30, 60, 10, 12, true);

    [Fact]
    public async Task Departments_locations_shifts_and_access_groups()
    {
        (cid, _) = await app.CompanyAsync();
        var dept = await Org(s => s.CreateDepartmentAsync(" Sales ", default));
        await Org(s => s.UpdateDepartmentAsync(dept.Id, "People", default));
        var site = await Org(s => s.CreateLocationAsync(Site("HQ"), default));
        await Org(s => s.UpdateLocationAsync(site.Id, Site("Head office", 300), default));
        // An overnight shift from 22:00 to 06:00 is accepted; equal start and end times are
        // refused in the next test.
        var shift = await Org(s => s.CreateShiftAsync(Shift(new(22, 0), new(6, 0)), default));
        await Org(s => s.UpdateShiftAsync(shift.Id, Shift(new(9, 0), new(17, 0)), default));
        var group = await Org(s => s.CreateAccessGroupAsync(new("Office", shift.Id, site.Id, dept.Id), default));
        var listed = Assert.Single(await Org(s => s.ListAccessGroupsAsync(default)));
        // The group listing loads the department, location and shift with their updated values.
        Assert.Equal(("People", "Head office", 300, new TimeOnly(17, 0)),
            (listed.Department!.Name, listed.Location!.Name, listed.Location.RadiusMeters, listed.Shift.EndTime));

        await Org(s => s.DeleteAccessGroupAsync(group.Id, default));
        await Org(s => s.DeleteDepartmentAsync(dept.Id, default));
        await Org(s => s.DeleteLocationAsync(site.Id, default));
        await Org(s => s.DeleteShiftAsync(shift.Id, default));
        Assert.Empty(await Org(s => s.ListAccessGroupsAsync(default)));
        Assert.Empty(await Org(s => s.ListDepartmentsAsync(default)));
        Assert.Empty(await Org(s => s.ListLocationsAsync(default)));
        Assert.Empty(await Org(s => s.ListShiftsAsync(default)));
    }

    [Fact]
    public async Task Each_kind_refused()
    {
        (cid, _) = await app.CompanyAsync();
        var dept = await Org(s => s.CreateDepartmentAsync("Sales", default));
        // Names are trimmed before the duplicate check.
        await Refused("duplicate", () => Org(s => s.CreateDepartmentAsync(" Sales ", default)));
        // A radius of 19 is refused, where 200 and 300 are accepted.
        await Refused("validation", () => Org(s => s.CreateLocationAsync(Site("Far", 19), default)));
        await Refused("validation", () => Org(s => s.CreateShiftAsync(Shift(new(9, 0), new(9, 0)), default)));
        var group = await app.GroupAsync(cid);
        // An unknown shift id gives validation.
        await Refused("validation", () => Org(s => s.CreateAccessGroupAsync(new("Lost", Guid.NewGuid(), group.LocationId, null), default)));
        await Refused("validation", () => Org(s => s.DeleteLocationAsync(group.LocationId, default)));
        await Refused("validation", () => Org(s => s.DeleteShiftAsync(group.ShiftId, default)));

        await Org(s => s.CreateLocationAsync(Site("Two"), default));
        await Org(s => s.CreateLocationAsync(Site("Three"), default));
        // The group's site plus Two and Three make three locations; the fourth hits the plan limit
        // with status 402.
        var limit = await Assert.ThrowsAsync<DomainException>(() => Org(s => s.CreateLocationAsync(Site("Four"), default)));
        Assert.Equal(("plan_limit", 402), (limit.Code, limit.Status));

        // An employee in the department, assigned to the group from an early date, blocks deleting
        // either one.
        await app.Run<EmployeeService, EmployeeCreated>(cid, s => s.CreateAsync(Input("Rami", dept.Id), null, group.Id, new(2020, 1, 1), default));
        await Refused("validation", () => Org(s => s.DeleteDepartmentAsync(dept.Id, default)));
        await Refused("validation", () => Org(s => s.DeleteAccessGroupAsync(group.Id, default)));
    }
}
