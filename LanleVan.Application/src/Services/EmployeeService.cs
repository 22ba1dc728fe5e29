using LanleVan.Application.Abstractions;
using LanleVan.Application.Common;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>
/// Employee management: lifecycle, assignments, device governance and the
/// profile view.
/// </summary>
public class EmployeeService
{
    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    private readonly ICurrentActor _actor;
    private readonly IPasswordService _passwords;
    private readonly AuditService _audit;
    private readonly TimeProvider _clock;
    private readonly IFileStorage _files;
    private readonly NotificationService _notifications;

    public EmployeeService(IAppDbContext db, ICurrentTenant tenant, ICurrentActor actor,
        IPasswordService passwords, AuditService audit, TimeProvider clock,
        IFileStorage files, NotificationService notifications)
    {
        _db = db; _tenant = tenant; _actor = actor; _passwords = passwords; _audit = audit;
        _clock = clock; _files = files; _notifications = notifications;
    }

    /// <summary>
    /// Every call that needs the tenant fails with Forbidden when no company is set, rather than
    /// querying with an empty id.
    /// </summary>
    private Guid CompanyId => _tenant.CompanyId ?? throw DomainException.Forbidden("لا توجد شركة محددة.");
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    // ---------------------------------------------------------------- queries

    public async Task<(List<EmployeeListItem> Items, int Total)> ListAsync(
        string? search, Guid? departmentId, EmployeeStatus? status, int page, int pageSize, CancellationToken ct)
    {
        var query = _db.Employees.Include(e => e.Department).AsQueryable();
        if (!string.IsNullOrWhiteSpace(search))
        {
            search = search.Trim();
            // A numeric search matches the employee number exactly or the name containing the
            // digits; email and phone are searched only for non-numeric text.
            if (int.TryParse(search, out var number))
                query = query.Where(e => e.EmployeeNumber == number || e.FullName.Contains(search));
            else
                query = query.Where(e => e.FullName.Contains(search) ||
                                         (e.Email != null && e.Email.Contains(search)) ||
                                         (e.Phone != null && e.Phone.Contains(search)));
        }
        if (departmentId is { } d) query = query.Where(e => e.DepartmentId == d);
        if (status is { } s) query = query.Where(e => e.Status == s);

        // Total is counted on the filtered query before paging, so it reflects all matches, not
        // just the page.
        var total = await query.CountAsync(ct);
        var (skip, take) = Paging.Clamp(page, pageSize);
        var employees = await query.OrderBy(e => e.EmployeeNumber).Skip(skip).Take(take).ToListAsync(ct);

        var ids = employees.Select(e => e.Id).ToList();
        // Only the assignment active today (UTC) is shown; if several match, the first returned is
        // used without a defined order.
        var today = DateOnly.FromDateTime(Now);
        var groups = await _db.EmployeeAssignments
            .Where(a => ids.Contains(a.EmployeeId) && a.EffectiveFrom <= today &&
                        (a.EffectiveTo == null || a.EffectiveTo >= today))
            .Select(a => new { a.EmployeeId, Name = a.AccessGroup.Name })
            .ToListAsync(ct);
        var groupByEmployee = groups.GroupBy(g => g.EmployeeId).ToDictionary(g => g.Key, g => g.First().Name);

        var items = employees.Select(e => new EmployeeListItem(e, e.Department?.Name,
            groupByEmployee.GetValueOrDefault(e.Id))).ToList();
        return (items, total);
    }

    public async Task<Employee> GetAsync(Guid id, CancellationToken ct)
        => await _db.Employees.Include(e => e.Department).FirstOrDefaultAsync(e => e.Id == id, ct)
           ?? throw DomainException.NotFound("الموظف");

    public Task<List<EmployeeAssignment>> ListAssignmentsAsync(Guid employeeId, CancellationToken ct)
        => _db.EmployeeAssignments.Where(a => a.EmployeeId == employeeId).Include(a => a.AccessGroup).ThenInclude(g => g.Shift)
            .Include(a => a.AccessGroup).ThenInclude(g => g.Location)
            .OrderByDescending(a => a.EffectiveFrom).ToListAsync(ct);

    public async Task<EmployeeProfile> ProfileAsync(Guid id, DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        var employee = await GetAsync(id, ct);
        var company = await _db.Companies.AsNoTracking().FirstAsync(c => c.Id == CompanyId, ct);
        var end = to ?? DateOnly.FromDateTime(Now);
        // With no dates given, the profile covers the last 30 days up to today (UTC).
        var start = from ?? end.AddDays(-30);
        // Reversed bounds are swapped rather than rejected, and the window is capped at 366 days
        // counted back from the end date.
        if (start > end) (start, end) = (end, start);
        if (end.DayNumber - start.DayNumber > 366) start = end.AddDays(-366);

        var assignments = await ListAssignmentsAsync(id, ct);

        var photos = await _db.EmployeeReferencePhotos.Where(p => p.EmployeeId == id)
            .OrderByDescending(p => p.CreatedAt).ToListAsync(ct);
        var devices = await _db.Devices.Where(d => d.EmployeeId == id)
            .OrderByDescending(d => d.LastSeenAt).ToListAsync(ct);
        var days = await _db.AttendanceDays.AsNoTracking()
            .Where(d => d.EmployeeId == id && d.BusinessDate >= start && d.BusinessDate <= end)
            .OrderByDescending(d => d.BusinessDate).ToListAsync(ct);

        var photoEvents = await _db.AttendanceEvents.AsNoTracking()
            .Include(e => e.Session)
            .Where(e => e.EmployeeId == id && e.PhotoPath != null
                        && e.Session.BusinessDate >= start && e.Session.BusinessDate <= end)
            .OrderByDescending(e => e.ServerTime).Take(300).ToListAsync(ct);

        var leaves = await _db.Leaves.AsNoTracking().Include(l => l.LeaveType)
            .Where(l => l.EmployeeId == id && l.FromDate <= end && l.ToDate >= start)
            .OrderByDescending(l => l.FromDate).ToListAsync(ct);
        var corrections = await _db.AttendanceCorrectionRequests.AsNoTracking()
            .Where(r => r.EmployeeId == id && r.BusinessDate >= start && r.BusinessDate <= end)
            .OrderByDescending(r => r.BusinessDate).ToListAsync(ct);

        return new EmployeeProfile(employee, company, assignments, photos, devices, days, photoEvents, leaves, corrections,
            start, end,
            days.Count(d => d.Status is DayStatus.Present or DayStatus.Partial),
            days.Count(d => d.Status == DayStatus.Absent),
            days.Count(d => d.LateMinutes > 0),
            days.Count(d => d.Status == DayStatus.OnLeave),
            days.Sum(d => d.WorkedMinutes));
    }

    public async Task<EmployeeReferencePhoto> AddReferencePhotoAsync(Guid employeeId, Stream content, string fileName, CancellationToken ct)
    {
        await GetAsync(employeeId, ct);                          // tenant-visible check
        // The size check only applies to seekable streams; a non-seekable upload is not
        // size-checked here.
        if (content.CanSeek && content.Length > 5 * 1024 * 1024)
            throw DomainException.Validation("حجم الصورة يتجاوز 5 ميغابايت.");
        var ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        if (ext is not (".jpg" or ".jpeg" or ".png" or ".webp"))
            throw DomainException.Validation("صيغة الصورة يجب أن تكون JPG أو PNG أو WEBP.");

        // At most five reference photos per employee; the sixth upload is rejected before anything
        // is written to storage.
        var count = await _db.EmployeeReferencePhotos.CountAsync(p => p.EmployeeId == employeeId, ct);
        if (count >= 5) throw DomainException.Validation("الحد الأقصى 5 صور مرجعية للموظف.");

        var photo = new EmployeeReferencePhoto
        {
            CompanyId = CompanyId,
            EmployeeId = employeeId,
            UploadedByUserId = _actor.Id,
            CreatedAt = Now,
        };
        // The file is stored before the row is saved, so a failing save can leave an orphaned file
        // at this path keyed by the photo id.
        photo.StoragePath = await _files.SaveAsync($"companies/{CompanyId}/employees/{employeeId}/ref-{photo.Id}{ext}", content, ct);
        _db.EmployeeReferencePhotos.Add(photo);
        _audit.Log("employee.photo.add", nameof(Employee), employeeId);
        await _db.SaveChangesAsync(ct);
        return photo;
    }

    public async Task DeleteReferencePhotoAsync(Guid photoId, CancellationToken ct)
    {
        var photo = await _db.EmployeeReferencePhotos.FirstOrDefaultAsync(p => p.Id == photoId, ct)
                     ?? throw DomainException.NotFound("الصورة");
        _db.EmployeeReferencePhotos.Remove(photo);
        _audit.Log("employee.photo.delete", nameof(Employee), photo.EmployeeId);
        await _db.SaveChangesAsync(ct);
        // The row is removed first; storage deletion runs after save and any failure is swallowed,
        // so a leftover file is possible but a missing-file error never undoes the delete.
        try { await _files.DeleteAsync(photo.StoragePath, ct); } catch { /* best-effort */ }
    }

    public async Task ReviewDeviceAsync(Guid deviceId, bool approve, CancellationToken ct)
    {
        var device = await _db.Devices.FirstOrDefaultAsync(d => d.Id == deviceId, ct)
                     ?? throw DomainException.NotFound("الجهاز");
        var now = Now;
        device.Approval = approve ? DeviceApproval.Approved : DeviceApproval.Rejected;
        device.ReviewedAt = now;
        device.ReviewedByName = _actor.Name;

        // Rejection, or a device without an employee, changes only this device and sends no
        // notification.
        if (approve && device.EmployeeId is { } employeeId)
        {
            // At most one approved device per employee — the previous is superseded.
            var others = await _db.Devices.Where(d =>
                    d.EmployeeId == employeeId && d.Id != device.Id && d.Approval == DeviceApproval.Approved)
                .ToListAsync(ct);
            foreach (var other in others)
            {
                other.Approval = DeviceApproval.Rejected;
                other.ReviewedAt = now;
                other.ReviewedByName = _actor.Name;
            }

            _notifications.Notify(CompanyId, RecipientType.Employee, employeeId, "device_approved",
                "تم اعتماد جهازك الجديد",
                "وافقت الإدارة على جهازك الجديد. يمكنك تسجيل الدخول منه الآن.", "/Employee");
        }

        _audit.Log(approve ? "device.approve" : "device.reject", nameof(Device), device.Id, after: new { device.EmployeeId });
        await _db.SaveChangesAsync(ct);
        // Pending notifications about this device are marked handled only after the review is
        // saved, so a failed save leaves them open.
        await _notifications.MarkHandledAsync("Device", device.Id, _actor.Name, ct);
    }

    // -------------------------------------------------------------- commands

    public async Task<EmployeeCreated> CreateAsync(EmployeeInput input, string? password, Guid? accessGroupId,
        DateOnly? effectiveFrom, CancellationToken ct)
    {
        Validate(input);
        await EnsureDepartmentAsync(input.DepartmentId, ct);
        await EnsurePlanLimitAsync(ct);

        // A supplied password must pass the same validation as a generated one; the plain value is
        // returned once to the caller and only its hash is stored.
        var temp = string.IsNullOrEmpty(password) ? _passwords.GenerateTemporary() : password;
        if (_passwords.Validate(temp) is { } pwError) throw DomainException.Validation(pwError);

        var now = Now;
        var employee = new Employee
        {
            CompanyId = CompanyId,
            PasswordHash = _passwords.Hash(temp),
            MustChangePassword = true,
            CreatedAt = now,
        };
        Apply(employee, input);

        // The number is reserved inside the same transaction as the employee insert, so a failure
        // in assignment or save rolls the counter back too and no number is consumed without an
        // employee.
        return await _db.InTransactionAsync(async () =>
        {
            // Reserve a monotonically increasing employee number inside the transaction.
            employee.EmployeeNumber = await NextEmployeeNumberAsync(ct);
            _db.Employees.Add(employee);

            if (accessGroupId is { } groupId)
                await AddAssignmentCoreAsync(employee.Id, groupId, effectiveFrom ?? DateOnly.FromDateTime(now), null, ct);

            _audit.Log("employee.create", nameof(Employee), employee.Id,
                after: new { employee.EmployeeNumber, employee.FullName, employee.DepartmentId, employee.Role });
            await _db.SaveChangesAsync(ct);
            return new EmployeeCreated(employee, temp);
        }, ct);
    }

    public async Task UpdateAsync(Guid id, EmployeeInput input, CancellationToken ct)
    {
        Validate(input);
        await EnsureDepartmentAsync(input.DepartmentId, ct);
        var employee = await GetAsync(id, ct);
        var before = new { employee.FullName, employee.Email, employee.Phone, employee.JobTitle, employee.DepartmentId, employee.Role, employee.JoinedOn, employee.WeeklyOffDaysOverride };
        Apply(employee, input);
        employee.UpdatedAt = Now;
        _audit.Log("employee.update", nameof(Employee), employee.Id, before, input);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Enabling a disabled employee re-checks the plan limit; terminating bumps the
    /// security stamp so an existing bearer token cannot be silently resumed.
    /// </summary>
    public async Task SetStatusAsync(Guid id, EmployeeStatus status, CancellationToken ct)
    {
        var employee = await GetAsync(id, ct);
        // The limit is checked only on a transition into Active; re-saving an already active
        // employee does not count against the plan again.
        if (status == EmployeeStatus.Active && employee.Status != EmployeeStatus.Active)
            await EnsurePlanLimitAsync(ct);
        employee.Status = status;
        if (status == EmployeeStatus.Terminated)
            employee.SecurityStamp = Guid.NewGuid().ToString("N");
        employee.UpdatedAt = Now;
        _audit.Log("employee.status", nameof(Employee), employee.Id, after: new { Status = status });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Soft delete — attendance history is preserved.</summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct)
    {
        var employee = await GetAsync(id, ct);
        // Deletion is refused while a session has no clock-out, so no open attendance session is
        // left belonging to a deleted employee.
        if (await _db.AttendanceSessions.AnyAsync(s => s.EmployeeId == id && s.ClockOutAt == null, ct))
            throw DomainException.Validation("الموظف لديه جلسة دوام مفتوحة. أغلقها أولاً.");

        var now = Now;
        var today = DateOnly.FromDateTime(now);
        // Current and future assignments are closed as of yesterday, but never before their own
        // start, so one starting today or later ends on its start date rather than getting an end
        // before its beginning.
        foreach (var a in await _db.EmployeeAssignments.Where(a => a.EmployeeId == id && (a.EffectiveTo == null || a.EffectiveTo >= today)).ToListAsync(ct))
            a.EffectiveTo = today.AddDays(-1) < a.EffectiveFrom ? a.EffectiveFrom : today.AddDays(-1);

        employee.DeletedAt = now;
        employee.Status = EmployeeStatus.Terminated;
        // Rotating the security stamp makes existing tokens for this employee stop matching, in
        // addition to the Terminated status.
        employee.SecurityStamp = Guid.NewGuid().ToString("N");
        _audit.Log("employee.delete", nameof(Employee), employee.Id, before: new { employee.EmployeeNumber, employee.FullName });
        await _db.SaveChangesAsync(ct);
    }

    // ------------------------------------------------------------ assignments

    public async Task<EmployeeAssignment> AddAssignmentAsync(Guid employeeId, Guid accessGroupId,
        DateOnly effectiveFrom, DateOnly? effectiveTo, CancellationToken ct)
    {
        await GetAsync(employeeId, ct);
        var assignment = await AddAssignmentCoreAsync(employeeId, accessGroupId, effectiveFrom, effectiveTo, ct);
        await _db.SaveChangesAsync(ct);
        return assignment;
    }

    private async Task<EmployeeAssignment> AddAssignmentCoreAsync(Guid employeeId, Guid accessGroupId,
        DateOnly effectiveFrom, DateOnly? effectiveTo, CancellationToken ct)
    {
        if (effectiveTo is { } to && to < effectiveFrom)
            throw DomainException.Validation("تاريخ نهاية التعيين قبل بدايته.");
        if (!await _db.AccessGroups.AnyAsync(g => g.Id == accessGroupId, ct))
            throw DomainException.Validation("مجموعة الوصول غير موجودة.");

        // Any existing assignment whose range intersects the new one is examined; open ends are
        // treated as DateOnly.MaxValue so an open range overlaps everything from its start onward.
        foreach (var other in await _db.EmployeeAssignments.Where(a => a.EmployeeId == employeeId).ToListAsync(ct))
        {
            var otherEnd = other.EffectiveTo ?? DateOnly.MaxValue;
            var newEnd = effectiveTo ?? DateOnly.MaxValue;
            var overlaps = other.EffectiveFrom <= newEnd && effectiveFrom <= otherEnd;
            if (!overlaps) continue;

            // Only an open-ended assignment that started strictly earlier is trimmed to end the
            // day before the new start; e.g. an open assignment from 1 Jan and a new one from 10
            // Mar gives the old one an end of 9 Mar. Every other overlap is a conflict.
            if (other.EffectiveTo == null && other.EffectiveFrom < effectiveFrom)
            {
                // Open-ended current assignment: close it the day before the new one starts.
                other.EffectiveTo = effectiveFrom.AddDays(-1);
                other.UpdatedAt = Now;
            }
            else
            {
                // Throwing here may leave earlier open assignments already trimmed in the change
                // tracker; they are only persisted if the caller later saves.
                throw DomainException.Conflict("overlap",
                    $"يتعارض التعيين مع تعيين آخر من {other.EffectiveFrom:yyyy-MM-dd} إلى {other.EffectiveTo?.ToString("yyyy-MM-dd") ?? "مفتوح"}.");
            }
        }

        var assignment = new EmployeeAssignment
        {
            CompanyId = CompanyId,
            EmployeeId = employeeId,
            AccessGroupId = accessGroupId,
            EffectiveFrom = effectiveFrom,
            EffectiveTo = effectiveTo,
            CreatedByUserId = _actor.Id,
            CreatedAt = Now,
        };
        _db.EmployeeAssignments.Add(assignment);
        _audit.Log("assignment.create", nameof(EmployeeAssignment), assignment.Id,
            after: new { employeeId, accessGroupId, effectiveFrom, effectiveTo });
        return assignment;
    }

    public async Task EndAssignmentAsync(Guid assignmentId, DateOnly effectiveTo, CancellationToken ct)
    {
        var assignment = await _db.EmployeeAssignments.FirstOrDefaultAsync(x => x.Id == assignmentId, ct)
                         ?? throw DomainException.NotFound("التعيين");
        if (effectiveTo < assignment.EffectiveFrom)
            throw DomainException.Validation("تاريخ النهاية قبل تاريخ البداية.");
        _audit.Log("assignment.end", nameof(EmployeeAssignment), assignment.Id,
            before: new { assignment.EffectiveTo }, after: new { effectiveTo });
        assignment.EffectiveTo = effectiveTo;
        assignment.UpdatedAt = Now;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAssignmentAsync(Guid assignmentId, CancellationToken ct)
    {
        var assignment = await _db.EmployeeAssignments.FirstOrDefaultAsync(x => x.Id == assignmentId, ct)
                         ?? throw DomainException.NotFound("التعيين");
        _db.EmployeeAssignments.Remove(assignment);
        _audit.Log("assignment.delete", nameof(EmployeeAssignment), assignment.Id,
            before: new { assignment.EmployeeId, assignment.AccessGroupId, assignment.EffectiveFrom, assignment.EffectiveTo });
        await _db.SaveChangesAsync(ct);
    }

    // ---------------------------------------------------------------- devices

    public Task<List<Device>> ListDevicesAsync(CancellationToken ct)
        => _db.Devices.OrderByDescending(d => d.LastSeenAt).Take(500).ToListAsync(ct);

    public async Task<Dictionary<Guid, Employee>> EmployeesByIdAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        // Query filters are bypassed so soft-deleted employees still resolve, and the company
        // condition is applied by hand to keep results within the current tenant.
        return await _db.Employees.IgnoreQueryFilters()
            .Where(e => e.CompanyId == CompanyId && list.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, ct);
    }

    public async Task UpdateDeviceAsync(Guid deviceId, string? label, bool isBlocked, CancellationToken ct)
    {
        var device = await _db.Devices.FirstOrDefaultAsync(d => d.Id == deviceId, ct)
                     ?? throw DomainException.NotFound("الجهاز");
        var oldValues = new { device.Label, device.IsBlocked };
        device.Label = NullIfEmpty(label);
        device.IsBlocked = isBlocked;
        device.UpdatedAt = Now;
        _audit.Log("device.update", nameof(Device), device.Id, oldValues, new { device.Label, device.IsBlocked });
        await _db.SaveChangesAsync(ct);
    }

    // ---------------------------------------------------------------- import

    /// <summary>
    /// CSV bulk onboarding. Header row is mandatory; column names (any case) map to:
    /// Name|FullName → Name, Email → Email, Phone|Mobile → Phone, JobTitle|Title → Job,
    /// Department|Dept → Department (name), AccessGroup|Group → AccessGroup (name),
    /// Password → Password (optional, else temporary generated), JoinedOn|JoinDate → date.
    /// Plan limit is enforced per row; rows fail independently.
    /// </summary>
    public async Task<ImportResult> ImportCsvAsync(string csvText, CancellationToken ct)
    {
        // Fewer than two parsed rows means there is at least no data row after the header, so an
        // empty file and a header-only file are rejected the same way.
        var rows = LanleVan.Application.Common.Csv.Parse(csvText ?? "");
        if (rows.Count < 2) throw DomainException.Validation("الملف فارغ أو لا يحتوي على صف رأس.");

        var header = rows[0].Select(NormalizeHeader).ToArray();
        int Col(string name) => Array.IndexOf(header, name);
        string Get(string[] row, int i) => i < 0 || i >= row.Length ? "" : row[i].Trim();

        var nameCol = Col("fullname");
        if (nameCol < 0) throw DomainException.Validation("عمود الاسم (FullName / الاسم) مفقود في الملف.");
        var emailCol = Col("email");
        var phoneCol = Col("phone");
        var jobCol = Col("jobtitle");
        var deptCol = Col("department");
        var groupCol = Col("accessgroup");
        var passwordCol = Col("password");
        var joinedCol = Col("joinedon");

        // Departments and access groups are looked up by trimmed name ignoring case; of two entries
        // whose names differ only by case or surrounding spaces, the first is used.
        var departments = (await _db.Departments.ToListAsync(ct)).DistinctBy(d => d.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(d => d.Name.Trim(), d => d.Id, StringComparer.OrdinalIgnoreCase);
        var groups = (await _db.AccessGroups.ToListAsync(ct)).DistinctBy(g => g.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Name.Trim(), g => g.Id, StringComparer.OrdinalIgnoreCase);
        var company = await _db.Companies.Include(c => c.Plan).FirstAsync(c => c.Id == CompanyId, ct);

        var activeCount = await _db.Employees.CountAsync(e => e.Status == EmployeeStatus.Active, ct);
        var results = new List<ImportRowResult>();
        var created = 0;
        var today = DateOnly.FromDateTime(Now);

        for (var i = 1; i < rows.Count; i++)
        {
            var row = rows[i];
            try
            {
                var name = Get(row, nameCol);
                if (name.Length < 2) throw DomainException.Validation("الاسم مفقود.");
                // The head-count is tracked in memory as the starting active count plus rows
                // created so far, so a plan allowing 50 with 48 active accepts two rows and
                // rejects every later row with plan_limit, while earlier rows stay created.
                if (activeCount + created >= company.Plan.MaxEmployees)
                    throw new DomainException("plan_limit", $"تم بلوغ حد الباقة ({company.Plan.MaxEmployees} موظف).", 402);

                Guid? deptId = null;
                var deptName = Get(row, deptCol);
                if (!string.IsNullOrEmpty(deptName))
                {
                    if (!departments.TryGetValue(deptName, out var id)) throw DomainException.Validation($"القسم غير موجود: {deptName}");
                    deptId = id;
                }
                Guid? groupId = null;
                var groupName = Get(row, groupCol);
                if (!string.IsNullOrEmpty(groupName))
                {
                    if (!groups.TryGetValue(groupName, out var id)) throw DomainException.Validation($"مجموعة الوصول غير موجودة: {groupName}");
                    groupId = id;
                }
                DateOnly? joined = null;
                var joinedText = Get(row, joinedCol);
                if (!string.IsNullOrEmpty(joinedText))
                {
                    if (!DateOnly.TryParse(joinedText, System.Globalization.CultureInfo.InvariantCulture, out var d))
                        throw DomainException.Validation($"تاريخ الالتحاق غير صالح: {joinedText}");
                    joined = d;
                }

                var email = Get(row, emailCol);
                // Role is passed as default and all extended fields as null, so imported employees
                // always get the enum's default role and no personal details.
                var input = new EmployeeInput(name, string.IsNullOrEmpty(email) ? null : email,
                    NullIfEmpty(Get(row, phoneCol)), NullIfEmpty(Get(row, jobCol)), deptId, default, joined,
                    null, null, null, null, null, null, null, null, null);
                var password = Get(row, passwordCol);
                // Each row goes through CreateAsync, so it gets its own transaction, number
                // reservation and plan check; a DomainException on one row is recorded and the
                // loop continues with the next.
                var createdEmployee = await CreateAsync(input, string.IsNullOrEmpty(password) ? null : password, groupId,
                    joined ?? today, ct);
                created++;
                // Row numbers are reported one-based counting the header, so the first data row
                // (index 1) is reported as row 2, matching what a spreadsheet shows.
                results.Add(new ImportRowResult(i + 1, true, "تمت الإضافة", createdEmployee.Employee.EmployeeNumber, createdEmployee.TempPassword));
            }
            catch (DomainException ex)
            {
                results.Add(new ImportRowResult(i + 1, false, ex.Message, null, null));
            }
        }

        _audit.Log("employee.import", nameof(Employee), null, after: new { created, failed = results.Count - created });
        await _db.SaveChangesAsync(ct);
        return new ImportResult(created, results.Count - created, results);
    }

    // --------------------------------------------------------------- helpers

    private static string NormalizeHeader(string h)
        => h.Trim().ToLowerInvariant().Replace(" ", "").Replace("_", "") switch
        {
            "fullname" or "name" or "الاسم" or "اسمالموظف" => "fullname",
            "email" or "البريد" or "الايميل" or "الإيميل" => "email",
            "phone" or "mobile" or "الموبايل" or "الهاتف" or "الجوال" => "phone",
            "jobtitle" or "title" or "المسمى" or "المسمىالوظيفي" => "jobtitle",
            "department" or "dept" or "القسم" => "department",
            "accessgroup" or "group" or "المجموعة" or "مجموعةالوصول" => "accessgroup",
            "password" or "كلمةالسر" or "كلمةالمرور" => "password",
            "joinedon" or "joindate" or "تاريخالالتحاق" or "تاريخالتعيين" => "joinedon",
            var other => other,
        };

    /// <summary>Reserves the next employee number inside an optimistic-concurrency retry loop.</summary>
    private async Task<int> NextEmployeeNumberAsync(CancellationToken ct)
    {
        // Up to five attempts: each reads the counter, bumps the number and Version, and saves; a
        // concurrency conflict reloads the row and retries, and after five conflicts the request
        // fails with 503 rather than issuing a duplicate number.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var counter = await _db.CompanyCounters.FirstOrDefaultAsync(c => c.CompanyId == CompanyId, ct);
            // The first employee of a company has no counter row yet, so one is created here and
            // its default NextEmployeeNumber is handed out.
            if (counter == null)
            {
                counter = new CompanyCounter { CompanyId = CompanyId };
                _db.CompanyCounters.Add(counter);
            }
            var number = counter.NextEmployeeNumber;
            counter.NextEmployeeNumber = number + 1;
            counter.Version++;
            try
            {
                await _db.SaveChangesAsync(ct);
                return number;
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                // Reloading discards the local increment and picks up the winner's values, so the
                // next attempt starts from the number the other writer left.
                await _db.ReloadAsync(counter, ct);
            }
        }
        throw new DomainException("counter_conflict", "تعذر توليد رقم الموظف، حاول مرة أخرى.", 503);
    }

    private async Task EnsurePlanLimitAsync(CancellationToken ct)
    {
        var company = await _db.Companies.Include(c => c.Plan).FirstAsync(c => c.Id == CompanyId, ct);
        var active = await _db.Employees.CountAsync(e => e.Status == EmployeeStatus.Active, ct);
        if (active >= company.Plan.MaxEmployees)
            throw new DomainException("plan_limit",
                $"وصلت إلى الحد الأقصى للموظفين النشطين في باقتك ({company.Plan.MaxEmployees}). قم بترقية الباقة.", 402);
    }

    private async Task EnsureDepartmentAsync(Guid? departmentId, CancellationToken ct)
    {
        if (departmentId is { } d && !await _db.Departments.AnyAsync(x => x.Id == d, ct))
            throw DomainException.Validation("القسم غير موجود.");
    }

    private static void Validate(EmployeeInput input)
    {
        // A null name is treated as empty, so it fails the 2 to 150 character rule instead of
        // throwing; the length is measured after trimming.
        if ((input.FullName ?? "").Trim().Length is < 2 or > 150)
            throw DomainException.Validation("اسم الموظف يجب أن يكون بين 2 و 150 حرفاً.");
        if (!string.IsNullOrWhiteSpace(input.Email) && !Normalize.EmailRegex().IsMatch(input.Email.Trim()))
            throw DomainException.Validation("البريد الإلكتروني غير صالح.");
    }

    private static void Apply(Employee e, EmployeeInput input)
    {
        e.FullName = input.FullName.Trim();
        e.Email = string.IsNullOrWhiteSpace(input.Email) ? null : Normalize.Email(input.Email);
        e.Phone = NullIfEmpty(input.Phone);
        e.JobTitle = NullIfEmpty(input.JobTitle);
        e.DepartmentId = input.DepartmentId;
        e.Role = input.Role;
        e.JoinedOn = input.JoinedOn;
        e.WeeklyOffDaysOverride = input.WeeklyOffDaysOverride;
        e.NationalId = NullIfEmpty(input.NationalId);
        e.BirthDate = input.BirthDate;
        e.Gender = NullIfEmpty(input.Gender);
        e.Nationality = NullIfEmpty(input.Nationality);
        e.Address = NullIfEmpty(input.Address);
        e.EmergencyContactName = NullIfEmpty(input.EmergencyContactName);
        e.EmergencyContactPhone = NullIfEmpty(input.EmergencyContactPhone);
        e.Notes = NullIfEmpty(input.Notes);
    }

    /// <summary>
    /// Whitespace-only strings become null and other values are trimmed, so blank optional fields
    /// are stored as null.
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
