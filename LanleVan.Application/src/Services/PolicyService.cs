/*
 * Manages a company's published policy text and each employee's acceptance of it. Publishing adds
 * a new PolicyDocument row and points the company's PolicyDocumentId at it. An employee's
 * AcceptedPolicyDocumentId records the version they accepted, so a new publish makes earlier
 * acceptances stale without touching employee rows. Withdrawing clears the company pointer but
 * keeps the document. Every company lookup goes through the current tenant's CompanyId, and each
 * write logs an audit entry before calling SaveChangesAsync.
 */
using LanleVan.Application.Abstractions;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

public class PolicyService
{
    /// <summary>
    /// The limit is checked after line endings are normalized and the text is trimmed.
    /// </summary>
    public const int MaxLength = 20000;

    private readonly IAppDbContext _db;
    private readonly ICurrentTenant _tenant;
    private readonly ICurrentActor _actor;
    private readonly NotificationService _notifications;
    private readonly AuditService _audit;
    private readonly TimeProvider _clock;

    public PolicyService(IAppDbContext db, ICurrentTenant tenant, ICurrentActor actor,
        NotificationService notifications, AuditService audit, TimeProvider clock)
    {
        _db = db;
        _tenant = tenant;
        _actor = actor;
        _notifications = notifications;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>
    /// Evaluated on each access and throws Forbidden when the tenant has no company, so every
    /// method that uses it fails before reading data.
    /// </summary>
    private Guid CompanyId => _tenant.CompanyId ?? throw DomainException.Forbidden("لا توجد شركة محددة.");
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    public async Task<PolicyStatus> StatusAsync(CancellationToken ct)
    {
        var company = await _db.Companies.AsNoTracking().FirstAsync(c => c.Id == CompanyId, ct);
        var active = await _db.Employees.CountAsync(e => e.Status == EmployeeStatus.Active, ct);
        // With no published policy, the current document is null and the accepted count is 0, but
        // the active count is still returned.
        if (company.PolicyDocumentId is not { } id)
            return new PolicyStatus(null, 0, active);

        // FirstOrDefault returns null when no row matches, so current can be null even when the
        // company holds an id.
        var current = await _db.PolicyDocuments.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct);
        var accepted = await _db.Employees.CountAsync(
            e => e.Status == EmployeeStatus.Active && e.AcceptedPolicyDocumentId == id, ct);
        return new PolicyStatus(current, accepted, active);
    }

    public async Task SaveAsync(string? text, CancellationToken ct)
    {
        // Normalizes every line ending to \n before the length check, so "a\r\nb" becomes "a\nb"
        // (3 characters) and the equality check below ignores line-ending differences.
        text = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (text.Length > MaxLength)
            throw DomainException.Validation($"نص سياسة الشركة طويل جداً (الحد الأقصى {MaxLength} حرف).");

        var company = await _db.Companies.FirstAsync(c => c.Id == CompanyId, ct);
        var current = company.PolicyDocumentId is { } currentId
            ? await _db.PolicyDocuments.FirstOrDefaultAsync(p => p.Id == currentId, ct)
            : null;

        // Null, empty or whitespace-only input means withdraw; nothing is written when no policy
        // is published.
        if (text.Length == 0)
        {
            if (current is null) return;
            // Only the company pointer is cleared; the document row and employees' accepted ids
            // stay as they are.
            company.PolicyDocumentId = null;
            company.UpdatedAt = Now;
            _audit.Log("company.policy_text.withdraw", "PolicyDocument", entityId: current.Id);
            await _db.SaveChangesAsync(ct);
            return;
        }

        // Republishing identical text does nothing: no new version, audit entry or notifications,
        // so existing acceptances stay current.
        if (current is not null && current.Text == text) return;

        var doc = new PolicyDocument
        {
            CompanyId = CompanyId,
            Text = text,
            PublishedByName = _actor.Name,
            CreatedAt = Now,
        };
        _db.PolicyDocuments.Add(doc);
        // Pointing the company at the new version makes every employee who accepted an older
        // version need to accept again.
        company.PolicyDocumentId = doc.Id;
        company.UpdatedAt = Now;
        _audit.Log("company.policy_text.publish", "PolicyDocument", entityId: doc.Id,
            after: new { length = text.Length });

        // Each active employee gets one notification asking them to read and accept the new
        // policy; if none are active, only the document and company changes are saved.
        var activeIds = await _db.Employees
            .Where(e => e.Status == EmployeeStatus.Active)
            .Select(e => e.Id)
            .ToListAsync(ct);
        foreach (var empId in activeIds)
            _notifications.Notify(CompanyId, RecipientType.Employee, empId,
                "company_policy", "تم تحديث سياسة الشركة",
                "نشرت الشركة سياسة جديدة. يرجى الاطلاع عليها والموافقة.",
                "/Employee/Policy");

        await _db.SaveChangesAsync(ct);
    }

    public async Task<EmployeePolicyView> ForEmployeeAsync(Guid employeeId, CancellationToken ct)
    {
        var employee = await _db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.Id == employeeId, ct)
            ?? throw DomainException.NotFound("الموظف");
        var company = await _db.Companies.AsNoTracking().FirstAsync(c => c.Id == CompanyId, ct);

        // Collects at most two distinct ids so both documents load in one query; when the employee
        // accepted the current version, the list holds a single id.
        var ids = new[] { company.PolicyDocumentId, employee.AcceptedPolicyDocumentId }
            .Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
        // Skips the query when neither the company nor the employee has a policy id.
        var docs = ids.Count == 0
            ? new List<PolicyDocument>()
            : await _db.PolicyDocuments.AsNoTracking().Where(p => ids.Contains(p.Id)).ToListAsync(ct);

        return new EmployeePolicyView(
            company.Name,
            docs.FirstOrDefault(p => p.Id == company.PolicyDocumentId),
            docs.FirstOrDefault(p => p.Id == employee.AcceptedPolicyDocumentId),
            employee.PolicyAcceptedAt,
            employee.PrivacyConsentAt);
    }

    /// <summary>
    /// The id of the company's current policy version, if one is published.
    /// </summary>
    public Task<Guid?> CurrentPolicyIdAsync(CancellationToken ct) =>
        _db.Companies.AsNoTracking().Where(c => c.Id == CompanyId)
            .Select(c => c.PolicyDocumentId).FirstOrDefaultAsync(ct);

    /// <summary>
    /// Returns null both when the employee does not exist and when they have accepted nothing.
    /// </summary>
    public Task<Guid?> AcceptedPolicyIdAsync(Guid employeeId, CancellationToken ct) =>
        _db.Employees.AsNoTracking().Where(e => e.Id == employeeId)
            .Select(e => e.AcceptedPolicyDocumentId).FirstOrDefaultAsync(ct);

    /// <summary>
    /// Is there a policy and the accepted version is not the current version?
    /// And when there is no policy, there is no requirement, either.
    /// </summary>
    public async Task<bool> NeedsAcceptanceAsync(Guid employeeId, CancellationToken ct)
    {
        var current = await _db.Companies.AsNoTracking().Where(c => c.Id == CompanyId)
            .Select(c => c.PolicyDocumentId).FirstOrDefaultAsync(ct);
        // No published policy means nothing to accept.
        if (current is null) return false;
        var accepted = await _db.Employees.AsNoTracking().Where(e => e.Id == employeeId)
            .Select(e => e.AcceptedPolicyDocumentId).FirstOrDefaultAsync(ct);
        return accepted is null || accepted != current;
    }

    /// <summary>
    /// Records the employee's acceptance of the current policy version.
    /// </summary>
    public async Task AcceptAsync(Guid employeeId, CancellationToken ct)
    {
        var current = await _db.Companies.AsNoTracking().Where(c => c.Id == CompanyId)
            .Select(c => c.PolicyDocumentId).FirstOrDefaultAsync(ct);
        // Without a published policy, nothing is recorded and no error is raised.
        if (current is not { } id) return;

        var employee = await _db.Employees.FirstOrDefaultAsync(e => e.Id == employeeId, ct)
            ?? throw DomainException.NotFound("الموظف");
        if (employee.AcceptedPolicyDocumentId == id) return;   // already accepted this version
        employee.AcceptedPolicyDocumentId = id;
        // The timestamp changes only when a new version is accepted, so repeated accepts keep the
        // first acceptance time.
        employee.PolicyAcceptedAt = Now;
        _audit.Log("company.policy_text.accept", "PolicyDocument", entityId: id,
            after: new { employeeId });
        await _db.SaveChangesAsync(ct);
    }
}
