/*
 * Tests the leave, holiday and departure services through the JobTests base. Start creates a
 * company and one employee and takes the first leave type. The short helpers then run a service
 * call in that company's scope. D maps a day offset onto a fixed base date. Request and Ask create
 * records that need review, while Give and Enter record them directly. Each Refused call names the
 * code the action must fail with.
 */
using LanleVan.Application.Services;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using static LanleVan.Tests.Jobs.Arrange;

namespace LanleVan.Tests.Jobs;

public sealed class AbsenceTests : JobTests
{
    /// <summary>
    /// Set by Start, which every test calls first.
    /// </summary>
    Guid cid, emp, type;

    static DateOnly D(int day) => new DateOnly(2026, 3, 10).AddDays(day);
    async Task Start()
    {
        (cid, _) = await app.CompanyAsync();
        emp = (await app.EmployeeAsync(cid)).Id;
        type = (await app.Db(db => db.LeaveTypes.FirstAsync())).Id;
    }
    Task<T> Lv<T>(Func<LeaveService, Task<T>> call) => app.Run(cid, call);
    Task Lv(Func<LeaveService, Task> call) => app.Run(cid, call);
    Task<Leave> Request(int from, int to) => Lv(s => s.RequestLeaveAsync(emp, type, D(from), D(to), "trip", default));
    Task<Leave> Give(int from, int to) => Lv(s => s.CreateLeaveAsync(emp, type, D(from), D(to), "  ", default));
    Task<T> Dep<T>(Func<DepartureService, Task<T>> call) => app.Run(cid, call);
    Task Dep(Func<DepartureService, Task> call) => app.Run(cid, call);
    Task<Departure> Ask(int day, int from, int to) => Dep(s => s.RequestAsync(emp, D(day), new(from, 0), new(to, 0), "doctor", default));
    Task<Departure> Enter(int day, int from, int to, string reason = "errand") => Dep(s => s.CreateAsync(emp, D(day), new(from, 0), new(to, 0), reason, default));

    [Fact]
    public async Task Leave_types_leaves_and_holidays()
    {
        await Start();
        // The surrounding spaces are trimmed, which is why the list contains plain "Hajj".
        var hajj = await Lv(s => s.CreateTypeAsync(" Hajj ", true, default));
        Assert.Contains("Hajj", (await Lv(s => s.ListTypesAsync(default))).Select(t => t.Name));
        await Lv(s => s.DeleteTypeAsync(hajj.Id, default));
        // After the new type is deleted, the three types the company started with remain.
        Assert.Equal(3, (await Lv(s => s.ListTypesAsync(default))).Count);

        var given = await Give(1, 3);
        Assert.Equal((LeaveStatus.Approved, null), (given.Status, given.Note));
        var asked = await Request(10, 12);
        await Lv(s => s.ReviewLeaveAsync(asked.Id, true, "ok", default));
        await Lv(s => s.CancelLeaveAsync(given.Id, default));
        // A second cancel is accepted but changes nothing: only one leave.cancel audit entry is
        // written.
        await Lv(s => s.CancelLeaveAsync(given.Id, default));
        Assert.Equal([LeaveStatus.Approved, LeaveStatus.Cancelled], (await Lv(s => s.ListLeavesAsync(D(0), D(30), emp, null, default))).Select(l => l.Status));
        Assert.Equal(1, await app.Db(db => db.AuditLogs.CountAsync(a => a.Action == "leave.cancel")));

        // A holiday that spans the year end is listed for the following year. After it is deleted,
        // none are listed for the first year either.
        var holiday = await Lv(s => s.CreateHolidayAsync("Spring", new(2026, 12, 30), new(2027, 1, 2), default));
        Assert.Single(await Lv(s => s.ListHolidaysAsync(2027, default)));
        await Lv(s => s.DeleteHolidayAsync(holiday.Id, default));
        Assert.Empty(await Lv(s => s.ListHolidaysAsync(2026, default)));
    }

    [Fact]
    public async Task Leave_rules()
    {
        await Start();
        // Uses a type name that the company already has.
        await Refused("duplicate", () => Lv(s => s.CreateTypeAsync("إجازة سنوية", false, default)));
        var leave = await Request(5, 10);
        await Refused("overlap", () => Give(10, 12));
        await Lv(s => s.ReviewLeaveAsync(leave.Id, false, null, default));
        await Refused("not_pending", () => Lv(s => s.ReviewLeaveAsync(leave.Id, true, null, default)));
        await Give(10, 12);
        // A leave type in use cannot be deleted. An end before the start and spans that are too
        // long are rejected, for leaves and for holidays.
        await Refused("validation", () => Lv(s => s.DeleteTypeAsync(type, default)));
        await Refused("validation", () => Request(20, 19));
        await Refused("validation", () => Request(20, 386));
        await Refused("validation", () => Lv(s => s.CreateHolidayAsync("Long", D(0), D(32), default)));
    }

    [Fact]
    public async Task Departures_requested_reviewed_entered_and_cancelled()
    {
        await Start();
        var asked = await Ask(0, 10, 12);
        // 10:00 local is stored as 07:00 UTC.
        Assert.Equal((LeaveStatus.Pending, new DateTime(2026, 3, 10, 7, 0, 0)), (asked.Status, asked.FromUtc));
        // Approving the request also marks its notification as handled.
        await Dep(s => s.ReviewAsync(asked.Id, true, null, default));
        Assert.NotNull((await app.Db(db => db.Notifications.FirstAsync(n => n.EntityId == asked.Id))).HandledAt);
        // The span from 22:00 to 02:00 crosses midnight, giving 4 hours. An entered departure
        // carries the acting admin's name as reviewer.
        var entered = await Enter(0, 22, 2);
        Assert.Equal((4d, "Admin acme"), ((entered.ToUtc - entered.FromUtc).TotalHours, entered.ReviewedByName));
        await Dep(s => s.CancelAsync(entered.Id, default));
        var listed = await Dep(s => s.ListAsync(D(0), D(0), emp, null, default));
        Assert.Equal([LeaveStatus.Cancelled, LeaveStatus.Approved], listed.Select(d => d.Status));
    }

    [Fact]
    public async Task Departure_rules()
    {
        await Start();
        var asked = await Ask(0, 10, 12);
        // 11 to 13 overlaps the pending 10 to 12, but 12 to 13 only touches its end and is
        // allowed.
        await Refused("overlap", () => Enter(0, 11, 13));
        await Enter(0, 12, 13);
        // A day covered by an approved leave also blocks a departure on it.
        await Give(1, 1);
        await Refused("overlap", () => Ask(1, 10, 11));
        // Asking 91 days ahead is refused, yet entering a departure that far ahead is accepted.
        await Refused("validation", () => Ask(91, 10, 11));
        await Enter(91, 10, 11);
        // A 13-hour span, a zero-length span and a one-character reason are each rejected.
        await Refused("validation", () => Enter(2, 8, 21));
        await Refused("validation", () => Enter(2, 8, 8));
        await Refused("validation", () => Enter(2, 8, 9, "x"));

        await Dep(s => s.ReviewAsync(asked.Id, false, "busy", default));
        // A rejected departure cannot then be approved, and here the code is "validation", not
        // "not_pending".
        await Refused("validation", () => Dep(s => s.ReviewAsync(asked.Id, true, null, default)));
        // Acting as the employee, cancelling even their own departure is forbidden.
        app.Actor.Type = ActorType.Employee;
        app.Actor.Id = emp;
        await Refused("forbidden", () => Dep(s => s.CancelAsync(asked.Id, default)));
    }
}
