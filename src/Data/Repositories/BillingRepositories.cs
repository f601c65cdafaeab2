/*
 * Gives access to one tenant's invoices, sorted by newest issue date first, and to its active
 * subscription.
 */
using Orion.Common.Billing;
using Orion.Data.Interfaces;

namespace Orion.Data.Repositories;

public class InvoiceRepository : Repository<Invoice>, IInvoiceRepository
{
    public InvoiceRepository(OrionDbCentre dbCentre) : base(dbCentre.Invoices)
    {
    }

    /// <summary>
    /// AddAsync gives the invoice a new id when it has none.
    /// </summary>
    public Task<Invoice> CreateAsync(Invoice invoice) => AddAsync(invoice);

    public async Task<InvoiceCollection> GetByTenantAsync(string tenantId)
    {
        var found = await Collection.FindAsync(i => IsOwnedBy(i, tenantId));
        var invoices = new InvoiceCollection { TotalRecordsCount = found.Count };
        invoices.AddRange(found.OrderByDescending(i => i.IssueDate));
        return invoices;
    }
}

public class SubscriptionRepository : Repository<Subscription>, ISubscriptionRepository
{
    public SubscriptionRepository(OrionDbCentre dbCentre) : base(dbCentre.Subscriptions)
    {
    }

    public async Task<Subscription?> GetByTenantIdAsync(string tenantId)
    {
        // With more than one active subscription, the first that FindAsync returns is used.
        var found = await Collection.FindAsync(s => s.IsActive && IsOwnedBy(s, tenantId));
        return found.FirstOrDefault();
    }
}
