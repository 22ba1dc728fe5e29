using LanleVan.Application.Abstractions;
using LanleVan.Domain.Common;
using LanleVan.Domain.Entities;
using LanleVan.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace LanleVan.Application.Services;

/// <summary>
/// Pay-by-card renewals: quote a plan + months, then — when the payment gateway
/// confirms — extend the company subscription. Activation is idempotent by
/// provider transaction id.
/// </summary>
public class BillingService(IAppDbContext db, ICurrentTenant tenant, AuditService audit,
    NotificationService notifications, TimeProvider clock,
    PlatformNotifier owners)
{
    private DateTime Now => clock.GetUtcNow().UtcDateTime;

    /// <summary>Validate a renewal request and compute the cost. Throws on bad plan / seat overage.</summary>
    public async Task<CheckoutQuote> QuoteAsync(Guid planId, int months, CancellationToken ct)
    {
        if (months is < 1 or > 12) throw DomainException.Validation("عدد الأشهر يجب أن يكون بين 1 و 12.");
        var companyId = tenant.CompanyId
            ?? throw DomainException.Forbidden("لا توجد شركة محددة.");

        var company = await db.Companies.Include(c => c.Plan)
            .FirstAsync(c => c.Id == companyId, ct);
        var plan = await db.Plans.FirstOrDefaultAsync(p => p.Id == planId && p.IsActive && !p.IsDefaultTrial, ct)
                   ?? throw DomainException.Validation("الباقة غير متاحة للشراء.");
        if (plan.PriceMonthlyUsd <= 0)
            throw DomainException.Validation("هذه الباقة مجانية ولا تحتاج دفعاً.");

        // Can't buy a plan the company doesn't fit: block below current usage.
        var activeEmployees = await db.Employees.CountAsync(e => e.Status == EmployeeStatus.Active, ct);
        // A count equal to the plan limit is still allowed.
        if (activeEmployees > plan.MaxEmployees)
            throw DomainException.Validation($"عدد الموظفين النشطين ({activeEmployees}) يتجاوز حد هذه الباقة ({plan.MaxEmployees}). اختر باقة أكبر.");

        // The total is the monthly price times the months, for example 12.50 × 3 = 37.50 usd.
        return new CheckoutQuote(company, plan, months, plan.PriceMonthlyUsd * months, "usd");
    }

    /// <summary>
    /// Applies a confirmed payment. Idempotent: the provider transaction id is
    /// stored in Note and checked first. Returns false (no-op) if that same
    /// transaction was already applied.
    /// </summary>
    public async Task<bool> ActivateFromPaymentAsync(Guid companyId, Guid planId, int months,
        decimal amount, string gateway, string reference, CancellationToken ct)
    {
        // Turns off the tenant filter so the company, plan and event lookups below can match any
        // company by id, not only the current tenant's; the finally puts it back as it was, so the
        // rest of the request stays within its tenant.
        var bypass = tenant.BypassFilter;
        tenant.SetBypass(true);
        try
        {
            // The idempotency key is "gateway:reference", so the same reference from two gateways
            // counts as two different payments.
            var note = $"{gateway}:{reference}";
            // This duplicate check must run before any change, or a repeated confirmation would extend
            // the subscription a second time.
            if (await db.SubscriptionEvents.AnyAsync(e => e.CompanyId == companyId && e.Note == note, ct))
                return false; // already extended by this exact payment

            var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct)
                          ?? throw DomainException.NotFound("الشركة");
            var plan = await db.Plans.FirstOrDefaultAsync(p => p.Id == planId, ct)
                       ?? throw DomainException.NotFound("الباقة");

            var now = Now;
            // Extend from whichever is later: now or the current period end (no lost days).
            var start = company.SubscriptionEndsAt is { } end && end > now ? end : now;
            // Months are kept within 1–12 here too. For example, an end of 10 Mar plus 3 months gives
            // 10 Jun, but if that end is already past, the 3 months count from now.
            var newEnd = start.AddMonths(Math.Clamp(months, 1, 12));

            // A company with no end date counts as a first activation. Otherwise the event type
            // depends on the plan id before it is overwritten below, so this must stay above the
            // assignment.
            var type = company.SubscriptionEndsAt is null ? SubscriptionEventType.Activated
                : company.PlanId != plan.Id ? SubscriptionEventType.PlanChanged
                : SubscriptionEventType.Renewed;

            company.PlanId = plan.Id;
            company.SubscriptionEndsAt = newEnd;
            // Companies pending activation or suspended become active, as the platform's activation
            // does. Other statuses are left unchanged.
            if (company.Status is CompanyStatus.PendingActivation or CompanyStatus.Suspended) company.Status = CompanyStatus.Active;
            company.UpdatedAt = now;

            db.SubscriptionEvents.Add(new SubscriptionEvent
            {
                CompanyId = company.Id, Type = type, PlanId = plan.Id,
                PeriodStart = start, PeriodEnd = newEnd, Amount = amount, Note = note, CreatedAt = now
            });
            audit.Log("subscription.paid", "Company", company.Id, null,
                new { plan = plan.Code, months, amount, gateway, reference }, company.Id);
            await notifications.NotifyCompanyStaffAsync(company.Id, "subscription",
                "تم استلام الدفعة وتفعيل الاشتراك",
                $"تم تفعيل باقة {plan.Name} حتى {newEnd:yyyy-MM-dd} (بطاقة، مرجع {reference}).",
                "/Admin/Subscription", ct);
            await owners.NotifyOwnersAsync("دفعة بالبطاقة من " + company.Name, new[]
            {
                "الشركة: " + company.Name,
                "رمز الشركة: " + company.Code,
                $"تم تفعيل باقة {plan.Name} حتى {newEnd:yyyy-MM-dd} (بطاقة، مرجع {reference})."
            }, null, "/Platform/Companies", ct);
            // The event, the company changes and the audit entry are all persisted by this single
            // save.
            await db.SaveChangesAsync(ct);
            return true;
        }
        finally { tenant.SetBypass(bypass); }
    }
}
