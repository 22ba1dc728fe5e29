/*
 * Maintains a company's departments, work locations, shifts and access groups. Each change
 * validates its input, loads the target row when there is one (throwing NotFound if it is
 * missing), changes it, writes an audit entry and then calls SaveChangesAsync. An access group
 * ties together a shift, a location and an optional department, so those three cannot be deleted
 * while a group points at them, and a group cannot be deleted while an assignment on it is still
 * active. Deletes only set DeletedAt and never remove the row. Timestamps come from the injected
 * TimeProvider in UTC, and new rows take their CompanyId from the current tenant.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>
/// Application-layer service for organisation setup; every write goes through the shared context
/// and logs an audit entry before it saves.
/// </summary>
public class OrgService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    /// <summary>
    /// Called with an action key, entity type, id, a before snapshot and an after snapshot; null
    /// stands for "no before" on create and "no after" on delete.
    /// </summary>
    private readonly AuditService _audit;
    /// <summary>
    /// Injected clock so that timestamps and the "today" used for assignment checks can be
    /// controlled.
    /// </summary>
    private readonly TimeProvider _clock;

    public OrgService(IAppDbContext db, ICurrentTenant tenant, AuditService audit, TimeProvider clock)
    {
        _db = db;
        _tenant = tenant;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>
    /// Read again on every access and throws Forbidden when the tenant has no company, so any
    /// create fails before anything is added.
    /// </summary>
    private Guid CompanyId => _tenant.CompanyId ?? throw DomainException.Forbidden("لا توجد شركة محددة.");
    /// <summary>
    /// UTC wall time from the injected clock; DeleteAccessGroupAsync turns it into a DateOnly.
    /// </summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    // ----------------------------- Departments -----------------------------

    public Task<List<Department>> ListDepartmentsAsync(CancellationToken ct) =>
        _db.Departments.OrderBy(d => d.Name).ToListAsync(ct);

    public async Task<Department> CreateDepartmentAsync(string name, CancellationToken ct)
    {
        name = RequireName(name);
        // Name uniqueness is checked on the trimmed name, so " Sales " clashes with an existing
        // "Sales".
        if (await _db.Departments.AnyAsync(d => d.Name == name, ct))
            throw DomainException.Conflict("duplicate", "يوجد قسم بنفس الاسم.");

        var dept = new Department { CompanyId = CompanyId, Name = name, CreatedAt = Now };
        _db.Departments.Add(dept);
        // Logs the department with its trimmed name and no before state.
        _audit.Log("department.create", "Department", dept.Id, null, new { dept.Name });
        await _db.SaveChangesAsync(ct);
        return dept;
    }

    public async Task UpdateDepartmentAsync(Guid id, string name, CancellationToken ct)
    {
        name = RequireName(name);
        var dept = await _db.Departments.FirstOrDefaultAsync(d => d.Id == id, ct)
            ?? throw DomainException.NotFound("القسم");
        // Leaves out the department's own id, so saving an unchanged name is not reported as a
        // duplicate.
        if (await _db.Departments.AnyAsync(d => d.Name == name && d.Id != id, ct))
            throw DomainException.Conflict("duplicate", "يوجد قسم بنفس الاسم.");
        // Logged before the assignment so the before snapshot still holds the old name.
        _audit.Log("department.update", "Department", dept.Id, new { dept.Name }, new { Name = name });
        dept.Name = name;
        dept.UpdatedAt = Now;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteDepartmentAsync(Guid id, CancellationToken ct)
    {
        var dept = await _db.Departments.FirstOrDefaultAsync(d => d.Id == id, ct)
            ?? throw DomainException.NotFound("القسم");

        // Departments with employees or access groups that point at them are refused rather than
        // left dangling.
        if (await _db.Employees.AnyAsync(e => e.DepartmentId == id, ct))
            throw DomainException.Validation("لا يمكن حذف قسم فيه موظفون. انقل الموظفين أولاً.");
        if (await _db.AccessGroups.AnyAsync(g => g.DepartmentId == id, ct))
            throw DomainException.Validation("القسم مستخدم في مجموعة وصول.");

        // Soft delete: the row stays and only DeletedAt is stamped.
        dept.DeletedAt = Now;
        _audit.Log("department.delete", "Department", dept.Id, new { dept.Name }, null);
        await _db.SaveChangesAsync(ct);
    }

    // ----------------------------- Locations -----------------------------

    public Task<List<Location>> ListLocationsAsync(CancellationToken ct) =>
        _db.Locations.OrderBy(l => l.Name).ToListAsync(ct);

    public async Task<Location> CreateLocationAsync(LocationInput input, CancellationToken ct)
    {
        ValidateLocation(input);

        // Plan limit enforced on the server.
        var company = await _db.Companies.Include(c => c.Plan).FirstAsync(c => c.Id == CompanyId, ct);
        var locationCount = await _db.Locations.CountAsync(ct);
        // Uses >= so the limit is inclusive: with MaxLocations 3 and 3 existing locations, the
        // fourth create is rejected with status 402.
        if (locationCount >= company.Plan.MaxLocations)
            throw new DomainException("plan_limit",
                $"وصلت إلى الحد الأقصى للمواقع في باقتك ({company.Plan.MaxLocations}). قم بترقية الباقة.", 402);

        var loc = new Location
        {
            CompanyId = CompanyId, Name = input.Name.Trim(), Address = input.Address?.Trim(),
            Latitude = input.Latitude, Longitude = input.Longitude, RadiusMeters = input.RadiusMeters,
            TimeZone = string.IsNullOrWhiteSpace(input.TimeZone) ? null : input.TimeZone, CreatedAt = Now
        };
        _db.Locations.Add(loc);
        // The raw input is logged as the after state, not the trimmed values that were stored.
        _audit.Log("location.create", "Location", loc.Id, null, input);
        await _db.SaveChangesAsync(ct);
        return loc;
    }

    public async Task UpdateLocationAsync(Guid id, LocationInput input, CancellationToken ct)
    {
        ValidateLocation(input);
        var loc = await _db.Locations.FirstOrDefaultAsync(l => l.Id == id, ct)
            ?? throw DomainException.NotFound("الموقع");
        // The current values are copied into a LocationInput before being overwritten, so the
        // audit before/after pair has the same shape.
        var before = new LocationInput(loc.Name, loc.Address, loc.Latitude, loc.Longitude, loc.RadiusMeters, loc.TimeZone);
        loc.Name = input.Name.Trim(); loc.Address = input.Address?.Trim();
        loc.Latitude = input.Latitude; loc.Longitude = input.Longitude; loc.RadiusMeters = input.RadiusMeters;
        loc.TimeZone = string.IsNullOrWhiteSpace(input.TimeZone) ? null : input.TimeZone;
        loc.UpdatedAt = Now;
        _audit.Log("location.update", "Location", loc.Id, before, input);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteLocationAsync(Guid id, CancellationToken ct)
    {
        var loc = await _db.Locations.FirstOrDefaultAsync(l => l.Id == id, ct)
            ?? throw DomainException.NotFound("الموقع");

        // Access groups need a valid LocationId, so a location still used by a group cannot be
        // deleted.
        if (await _db.AccessGroups.AnyAsync(g => g.LocationId == id, ct))
            throw DomainException.Validation("الموقع مستخدم في مجموعة وصول. احذف المجموعة أولاً.");

        loc.DeletedAt = Now;
        _audit.Log("location.delete", "Location", loc.Id, new { loc.Name }, null);
        await _db.SaveChangesAsync(ct);
    }

    private static void ValidateLocation(LocationInput input)
    {
        // The trimmed name returned here is discarded; callers trim input.Name again when they
        // store it.
        RequireName(input.Name);
        if (!Geo.IsValidCoordinate(input.Latitude, input.Longitude))
            throw DomainException.Validation("إحداثيات الموقع غير صالحة.");
        // Inclusive range: 20 and 5000 pass, 19 or 5001 are rejected.
        if (input.RadiusMeters is < 20 or > 5000)
            throw DomainException.Validation("نصف قطر الموقع يجب أن يكون بين 20 و 5000 متر.");
        // A time zone is checked only when one is given; an empty value means none.
        if (!string.IsNullOrWhiteSpace(input.TimeZone) && !TimeZones.IsValid(input.TimeZone))
            throw DomainException.Validation("المنطقة الزمنية غير صالحة.");
    }

    // ----------------------------- Shifts -----------------------------

    public Task<List<Shift>> ListShiftsAsync(CancellationToken ct) =>
        _db.Shifts.OrderBy(s => s.StartTime).ToListAsync(ct);

    public async Task<Shift> CreateShiftAsync(ShiftInput input, CancellationToken ct)
    {
        ValidateShift(input);
        // Only the company and creation time are set here; all user-editable fields come from
        // Apply, which create and update share.
        var shift = new Shift { CompanyId = CompanyId, CreatedAt = Now };
        Apply(shift, input);
        _db.Shifts.Add(shift);
        _audit.Log("shift.create", "Shift", shift.Id, null, input);
        await _db.SaveChangesAsync(ct);
        return shift;
    }

    public async Task UpdateShiftAsync(Guid id, ShiftInput input, CancellationToken ct)
    {
        // Validation runs before the lookup, so bad input is rejected even for an id that does not
        // exist.
        ValidateShift(input);
        var shift = await _db.Shifts.FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw DomainException.NotFound("الشفت");
        // Snapshot of every field that Apply overwrites, taken before Apply runs.
        var before = new ShiftInput(shift.Name, shift.StartTime, shift.EndTime, shift.ClockInWindowBeforeMinutes,
            shift.ClockInWindowAfterMinutes, shift.LateGraceMinutes, shift.MaxSessionHours, shift.DeductBreaks,
            shift.IsFlexible, shift.FlexRequiredMinutes);
        Apply(shift, input);
        shift.UpdatedAt = Now;
        _audit.Log("shift.update", "Shift", shift.Id, before, input);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteShiftAsync(Guid id, CancellationToken ct)
    {
        var shift = await _db.Shifts.FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw DomainException.NotFound("الشفت");
        // A shift referenced by any access group is kept, the same rule as for locations.
        if (await _db.AccessGroups.AnyAsync(g => g.ShiftId == id, ct))
            throw DomainException.Validation("الشفت مستخدم في مجموعة وصول. احذف المجموعة أولاً.");
        shift.DeletedAt = Now;
        _audit.Log("shift.delete", "Shift", shift.Id, new { shift.Name }, null);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Copies every editable field; FlexRequiredMinutes is stored for fixed shifts too, although it
    /// is validated only for flexible ones.
    /// </summary>
    private static void Apply(Shift shift, ShiftInput input)
    {
        shift.Name = input.Name.Trim();
        shift.StartTime = input.StartTime;
        shift.EndTime = input.EndTime;
        shift.ClockInWindowBeforeMinutes = input.ClockInWindowBeforeMinutes;
        shift.ClockInWindowAfterMinutes = input.ClockInWindowAfterMinutes;
        shift.LateGraceMinutes = input.LateGraceMinutes;
        shift.MaxSessionHours = input.MaxSessionHours;
        shift.DeductBreaks = input.DeductBreaks;
        shift.IsFlexible = input.IsFlexible;
        shift.FlexRequiredMinutes = input.FlexRequiredMinutes;
    }

    private static void ValidateShift(ShiftInput input)
    {
        RequireName(input.Name);
        // Equal start and end times are allowed only for flexible shifts, where the duration comes
        // from FlexRequiredMinutes.
        if (!input.IsFlexible && input.StartTime == input.EndTime)
            throw DomainException.Validation("وقت بداية الشفت ونهايته لا يمكن أن يتساويا.");
        // The pattern binds tighter than &&, so the 30 to 1440 range applies only to flexible
        // shifts: 480 passes, 20 fails, and a fixed shift skips this check.
        if (input.IsFlexible && input.FlexRequiredMinutes is < 30 or > 1440)
            throw DomainException.Validation("ساعات العمل المطلوبة للشفت المرن يجب أن تكون بين نصف ساعة و 24 ساعة.");
        if (input.ClockInWindowBeforeMinutes is < 0 or > 720)
            throw DomainException.Validation("نافذة الدخول المبكر يجب أن تكون بين 0 و 720 دقيقة.");
        if (input.ClockInWindowAfterMinutes is < 0 or > 720)
            throw DomainException.Validation("نافذة الدخول المتأخر يجب أن تكون بين 0 و 720 دقيقة.");
        if (input.LateGraceMinutes is < 0 or > 240)
            throw DomainException.Validation("فترة سماح التأخير يجب أن تكون بين 0 و 240 دقيقة.");
        // Inclusive 1 to 24 hours; a value of 0 is rejected.
        if (input.MaxSessionHours is < 1 or > 24)
            throw DomainException.Validation("الحد الأقصى لساعات الجلسة يجب أن يكون بين 1 و 24.");
    }

    // ----------------------------- Access groups -----------------------------

    public Task<List<AccessGroup>> ListAccessGroupsAsync(CancellationToken ct) =>
        _db.AccessGroups.Include(g => g.Shift).Include(g => g.Location).Include(g => g.Department)
            .OrderBy(g => g.Name).ToListAsync(ct);

    public async Task<AccessGroup> CreateAccessGroupAsync(AccessGroupInput input, CancellationToken ct)
    {
        await ValidateAccessGroupAsync(input, ct);
        // Shift, location and department ids are taken as given, since ValidateAccessGroupAsync
        // has just confirmed they exist.
        var group = new AccessGroup
        {
            CompanyId = CompanyId, Name = input.Name.Trim(), ShiftId = input.ShiftId,
            LocationId = input.LocationId, DepartmentId = input.DepartmentId, CreatedAt = Now
        };
        _db.AccessGroups.Add(group);
        _audit.Log("access_group.create", "AccessGroup", group.Id, null, input);
        await _db.SaveChangesAsync(ct);
        return group;
    }

    public async Task UpdateAccessGroupAsync(Guid id, AccessGroupInput input, CancellationToken ct)
    {
        // Checks the referenced ids before loading the group, so a missing shift or location is
        // reported before a missing group.
        await ValidateAccessGroupAsync(input, ct);
        var group = await _db.AccessGroups.FirstOrDefaultAsync(g => g.Id == id, ct)
            ?? throw DomainException.NotFound("مجموعة الوصول");
        // The before snapshot uses the same record type as the input, so the two audit states can
        // be compared field by field.
        var before = new AccessGroupInput(group.Name, group.ShiftId, group.LocationId, group.DepartmentId);
        group.Name = input.Name.Trim(); group.ShiftId = input.ShiftId;
        group.LocationId = input.LocationId; group.DepartmentId = input.DepartmentId;
        group.UpdatedAt = Now;
        _audit.Log("access_group.update", "AccessGroup", group.Id, before, input);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAccessGroupAsync(Guid id, CancellationToken ct)
    {
        var group = await _db.AccessGroups.FirstOrDefaultAsync(g => g.Id == id, ct)
            ?? throw DomainException.NotFound("مجموعة الوصول");

        // "Today" is the UTC date, not a local date for any location.
        var today = DateOnly.FromDateTime(Now);
        // An assignment counts as active if it has no end date or ends today or later; one that
        // ended yesterday does not block the delete.
        if (await _db.EmployeeAssignments.AnyAsync(a =>
                a.AccessGroupId == id && (a.EffectiveTo == null || a.EffectiveTo >= today), ct))
            throw DomainException.Validation("توجد تعيينات نشطة على هذه المجموعة. أنهِ التعيينات أولاً.");

        // Soft delete, so past assignments can still refer to the group.
        group.DeletedAt = Now;
        _audit.Log("access_group.delete", "AccessGroup", group.Id, new { group.Name }, null);
        await _db.SaveChangesAsync(ct);
    }

    private async Task ValidateAccessGroupAsync(AccessGroupInput input, CancellationToken ct)
    {
        RequireName(input.Name);
        if (!await _db.Shifts.AnyAsync(s => s.Id == input.ShiftId, ct))
            throw DomainException.Validation("الشفت غير موجود.");
        if (!await _db.Locations.AnyAsync(l => l.Id == input.LocationId, ct))
            throw DomainException.Validation("الموقع غير موجود.");
        // The department is optional: it is checked only when DepartmentId has a value, and null
        // passes.
        if (input.DepartmentId is { } depId && !await _db.Departments.AnyAsync(d => d.Id == depId, ct))
            throw DomainException.Validation("القسم غير موجود.");
    }

    private static string RequireName(string name)
    {
        // A null name is treated as empty, so it fails the length check instead of throwing a null
        // reference.
        name = (name ?? "").Trim();
        // The length is measured after trimming: "  A  " becomes "A", length 1, and is rejected;
        // 100 characters is the inclusive upper limit.
        if (name.Length is < 2 or > 100)
            throw DomainException.Validation("الاسم يجب أن يكون بين 2 و 100 حرف.");
        return name;
    }
}
