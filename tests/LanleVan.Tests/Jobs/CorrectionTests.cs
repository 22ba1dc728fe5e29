/*
 * Tests CorrectionService: admin corrections that open or close attendance sessions, force-closing
 * a live session, and employee correction requests with their review. Start must run first. It
 * creates the company, a 09:00–17:00 group and one employee assigned to it, and stores cid and emp
 * for every helper. Session reads the single session of a day, so a test keeps at most one session
 * on any date it checks this way.
 */
using LanleVan.Application.Services;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using static LanleVan.Tests.Jobs.Arrange;

namespace LanleVan.Tests.Jobs;

public sealed class CorrectionTests : JobTests
{
    Guid cid, emp;

    async Task Start()
    {
        (cid, _) = await app.CompanyAsync();
        var group = await app.GroupAsync(cid);
        // The assignment starts on the 1st, before every day the tests correct.
        emp = (await app.Run<EmployeeService, EmployeeCreated>(cid, s => s.CreateAsync(Input("Rami Haddad"), null, group.Id, new(2026, 3, 1), default))).Employee.Id;
    }
    Task<T> Cor<T>(Func<CorrectionService, Task<T>> call) => app.Run(cid, call);
    Task Cor(Func<CorrectionService, Task> call) => app.Run(cid, call);
    Task<AttendanceSession> Apply(int day, int from, int? to, string reason = "forgot") => app.CorrectAsync(cid, emp, day, from, to, reason);
    Task<AttendanceCorrectionRequest> Submit(int day, int? from, int? to) =>
        Cor(s => s.SubmitRequestAsync(emp, new(2026, 3, day), At(day, from), At(day, to), "was there", default));
    Task Review(Guid id, bool approve) => Cor(s => s.ReviewRequestAsync(id, approve, "checked", default));
    Task<AttendanceSession> Session(int day) => app.Db(db => db.AttendanceSessions.SingleAsync(s => s.BusinessDate == new DateOnly(2026, 3, day)));

    [Fact]
    public async Task Manual_correction_force_close_and_reviewed_requests()
    {
        await Start();
        // Opens a session first; the next correction on the same day closes that session instead
        // of adding a second.
        await Apply(9, 7, null);
        var done = await Apply(9, 6, 14);
        // Clock-in at 06:00 and clock-out at 14:00 give 8 × 60 = 480 worked minutes. Starting
        // before the 09:00 shift leaves no late minutes.
        Assert.Equal((SessionStatus.Completed, 480, true, 0), (done.Status, done.WorkedMinutes, done.HasManualEdit, done.LateMinutes));
        Assert.Equal(DayStatus.Present, (await app.Db(db => db.AttendanceDays.SingleAsync())).Status);
        // A closed session at 03:00, then a clock-in at 07:00 with a break from 07:30, force-closed at 08:00.
        await Apply(10, 3, 4);
        // Clock events take the app clock, so Tick(30) between them puts the break start thirty
        // minutes after clock-in.
        Task Clock(AttendanceEventType type) => app.Run<AttendanceService>(cid, s =>
            s.ClockAsync(emp, new(type, null, null, null, null, null, "web", null, null, null, null), default));
        await Clock(AttendanceEventType.ClockIn);
        app.Tick(30);
        await Clock(AttendanceEventType.BreakStart);
        var open = await app.Db(db => db.AttendanceSessions.SingleAsync(s => s.ClockOutAt == null));
        await Cor(s => s.ForceCloseAsync(open.Id, At(10, 8)!.Value, "left early", default));
        var forced = await app.Db(db => db.AttendanceSessions.SingleAsync(s => s.Id == open.Id));
        Assert.Equal((At(10, 8), 30, 30), (forced.ClockOutAt, forced.BreakMinutes, forced.WorkedMinutes));

        var approved = await Submit(8, 6, 15);
        var rejected = await Submit(7, 6, 15);
        // Both requests are pending for this employee. A limit of -1 returns nothing rather than
        // everything.
        Assert.Equal(2, (await Cor(s => s.ListRequestsAsync(CorrectionStatus.Pending, emp, 10, default))).Count);
        Assert.Empty(await Cor(s => s.ListRequestsAsync(null, null, -1, default)));
        await Review(approved.Id, true);
        await Review(rejected.Id, false);
        var day8 = await Session(8);
        // Approval writes the requested hours as a session; rejection writes none.
        Assert.Equal((At(8, 6), At(8, 15)), (day8.ClockInAt, day8.ClockOutAt));
        Assert.Equal(CorrectionStatus.Rejected, Assert.Single(await Cor(s => s.ListRequestsAsync(CorrectionStatus.Rejected, null, 10, default))).Status);
        Assert.False(await app.Db(db => db.AttendanceSessions.AnyAsync(s => s.BusinessDate == new DateOnly(2026, 3, 7))));
        // A departure 09:00–10:00 approved before a manual entry from 10:00 leaves the session and the day on time.
        await app.Run<DepartureService>(cid, s => s.CreateAsync(emp, new(2026, 3, 4), new(9, 0), new(10, 0), "errand", default));
        var excused = await Apply(4, 7, 14);
        Assert.Equal((0, 0), (excused.LateMinutes, (await app.Db(db => db.AttendanceDays.SingleAsync(d => d.BusinessDate == excused.BusinessDate))).LateMinutes));
    }

    [Fact]
    public async Task Correction_rules_and_manager_override()
    {
        await Start();
        // Three corrections are refused: one with a one-character reason, one with clock-out
        // before clock-in, and one on a day after the clock's current day.
        await Refused("validation", () => Apply(9, 6, 14, "x"));
        await Refused("validation", () => Apply(9, 14, 6));
        await Refused("validation", () => Apply(11, 6, null));
        await Apply(9, 6, null);
        // Only one open session may exist at a time, so the open day 9 blocks opening day 8.
        await Refused("open_session", () => Apply(8, 6, null));
        var closed = await Apply(9, 6, 14);
        // A completed day cannot be reopened, and an already closed session cannot be
        // force-closed.
        await Refused("validation", () => Apply(9, 6, null));
        await Refused("validation", () => Cor(s => s.ForceCloseAsync(closed.Id, At(9, 15)!.Value, "again", default)));

        await Refused("validation", () => Submit(11, 6, 14));
        await Refused("validation", () => Submit(9, null, null));
        // A clock-out on a different day from the request date is refused.
        await Refused("validation", () => Cor(s => s.SubmitRequestAsync(emp, new(2026, 1, 8), null, At(9, 1), "late", default)));
        // A request with only a clock-out can be filed but not approved. It also blocks a second
        // request for the same day.
        var noClockIn = await Submit(5, null, 15);
        await Refused("pending_exists", () => Submit(5, 6, 15));
        await Refused("validation", () => Review(noClockIn.Id, true));

        var request = await Submit(8, 6, 15);
        await Review(request.Id, false);
        // The same actor cannot decide a request twice. Acting as Manager overturns the rejection,
        // and OverriddenFrom holds the name shown in the assertion.
        await Refused("validation", () => Review(request.Id, false));
        app.Actor.Type = ActorType.Manager;
        await Review(request.Id, true);
        var overridden = await app.Db(db => db.AttendanceCorrectionRequests.SingleAsync(r => r.Id == request.Id));
        Assert.Equal((CorrectionStatus.Approved, "Admin acme"), (overridden.Status, overridden.OverriddenFrom));
    }
}
