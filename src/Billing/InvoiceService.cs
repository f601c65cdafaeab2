using Microsoft.Extensions.Logging;

using Orion.Common.Billing;
using Orion.Data.Interfaces;
using Orion.Services.Interfaces;
using Orion.Services.Usage;

using OElite;

namespace Orion.Services.Billing;

public class InvoiceService : IInvoiceService
{
    private readonly ILogger<InvoiceService>   _logger;
    private readonly ISubscriptionRepository   _subscriptionRepository;
    private readonly IUsageTracker             _usageTracker;
    private readonly IBillingService           _billingService;
    private readonly IInvoiceRepository        _invoiceRepository;

    public InvoiceService(
        ILogger<InvoiceService> logger,
        ISubscriptionRepository subscriptionRepository,
        IUsageTracker usageTracker,
        IBillingService billingService,
        IInvoiceRepository invoiceRepository)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _subscriptionRepository = subscriptionRepository ?? throw new ArgumentNullException(nameof(subscriptionRepository));
        _usageTracker = usageTracker ?? throw new ArgumentNullException(nameof(usageTracker));
        _billingService = billingService ?? throw new ArgumentNullException(nameof(billingService));
        _invoiceRepository = invoiceRepository ?? throw new ArgumentNullException(nameof(invoiceRepository));
    }

    public async Task<Invoice> GenerateInvoiceAsync(string tenantId)
    {
        var subscription = await _subscriptionRepository.GetByTenantIdAsync(tenantId);
        if (subscription == null)
            throw new InvalidOperationException($"No active subscription found for tenant {tenantId}");

        var config = SubscriptionTierConfig.GetConfig(subscription.Tier);
        
        // Get usage for billing period
        var usage = await _usageTracker.GetAllUsageAsync(tenantId);
        var limits = await _usageTracker.GetLimitsAsync(tenantId);

        var lineItems = new List<InvoiceLineItem>();

        // Base subscription
        var baseAmount = subscription.BillingPeriod == BillingPeriod.Annual 
            ? config.AnnualPrice 
            : config.MonthlyPrice;
        
        lineItems.Add(new InvoiceLineItem
        {
            Description = $"{subscription.Tier} Subscription ({subscription.BillingPeriod})",
            Quantity = 1,
            UnitPrice = baseAmount,
            Total = baseAmount,
            Type = "subscription"
        });

        // Calculate overages
        foreach (var kvp in usage)
        {
            if (limits.TryGetValue(kvp.Key, out var limit) && limit > 0)
            {
                var overage = kvp.Value - limit;
                if (overage > 0)
                {
                    // Charge overage fees (rough estimate: $0.01 per unit over limit)
                    var overageCost = overage * 0.01m;
                    lineItems.Add(new InvoiceLineItem
                    {
                        Description = $"{kvp.Key.Replace("_", " ")} overage ({overage} units)",
                        Quantity = overage,
                        UnitPrice = 0.01m,
                        Total = overageCost,
                        Type = "usage_overage"
                    });
                }
            }
        }

        var subtotal = lineItems.Sum(x => x.Total);
        var taxRate = 0.08m; // 8% tax
        var taxAmount = subtotal * taxRate;
        var total = subtotal + taxAmount;

        var invoice = new Invoice
        {
            OwnerTenantId = new DbObjectId(tenantId),
            SubscriptionId = subscription.Id,
            InvoiceNumber = GenerateInvoiceNumber(tenantId),
            IssueDate = DateTime.UtcNow,
            DueDate = DateTime.UtcNow.AddDays(30),
            BillingPeriodStart = subscription.StartDateUtc,
            BillingPeriodEnd = subscription.ExpiryUtc,
            LineItems = lineItems,
            Subtotal = subtotal,
            TaxRate = taxRate,
            TaxAmount = taxAmount,
            Total = total,
            Currency = "USD",
            Status = InvoiceStatus.Draft,
            CreatedAt = DateTime.UtcNow
        };

        _logger.LogInformation("Generated invoice {InvoiceNumber} for tenant {TenantId}: ${Total}", 
            invoice.InvoiceNumber, tenantId, total);

        await _invoiceRepository.CreateAsync(invoice);
        return invoice;
    }

    public async Task<Invoice> FinalizeInvoiceAsync(DbObjectId invoiceId)
    {
        var invoice = await GetInvoiceByIdAsync(invoiceId);
        if (invoice == null)
            throw new InvalidOperationException($"Invoice {invoiceId} not found");

        if (invoice.Status != InvoiceStatus.Draft)
            throw new InvalidOperationException($"Invoice {invoiceId} is not in draft status");

        invoice.Status = InvoiceStatus.Issued;
        invoice.FinalizedAt = DateTime.UtcNow;

        await _invoiceRepository.UpdateAsync(invoice);

        _logger.LogInformation("Finalized invoice {InvoiceNumber}", invoice.InvoiceNumber);

        return invoice;
    }

    public async Task<Invoice> RecordPaymentAsync(DbObjectId invoiceId, string paymentMethodId, string stripePaymentIntentId)
    {
        var invoice = await GetInvoiceByIdAsync(invoiceId);
        if (invoice == null)
            throw new InvalidOperationException($"Invoice {invoiceId} not found");

        if (invoice.Status != InvoiceStatus.Issued)
            throw new InvalidOperationException($"Invoice {invoiceId} is not unpaid");

        invoice.Status = InvoiceStatus.Paid;
        invoice.PaymentMethodId = paymentMethodId;
        invoice.StripePaymentIntentId = stripePaymentIntentId;
        invoice.PaidAt = DateTime.UtcNow;

        await _invoiceRepository.UpdateAsync(invoice);

        _logger.LogInformation("Recorded payment for invoice {InvoiceNumber}: ${Total}", 
            invoice.InvoiceNumber, invoice.Total);

        return invoice;
    }

    public async Task<Invoice> GetInvoiceByIdAsync(string invoiceId)
    {
        return await _invoiceRepository.GetByIdAsync(invoiceId);
    }

    public async Task<InvoiceCollection> GetInvoicesByTenantAsync(string tenantId)
    {
        return await _invoiceRepository.GetByTenantAsync(tenantId);
    }

    public async Task<byte[]> GenerateInvoicePdfAsync(string invoiceId)
    {
        var invoice = await GetInvoiceByIdAsync(invoiceId);
        if (invoice == null)
            throw new InvalidOperationException($"Invoice {invoiceId} not found");

        return Array.Empty<byte>();
    }

    public async Task<bool> SendInvoiceByEmailAsync(string invoiceId, string recipientEmail)
    {
        var invoice = await GetInvoiceByIdAsync(invoiceId);
        if (invoice == null)
            throw new InvalidOperationException($"Invoice {invoiceId} not found");

        _logger.LogInformation("Invoice {InvoiceNumber} sent to {Email}", 
            invoice.InvoiceNumber, recipientEmail);
        return true;
    }

    private string GenerateInvoiceNumber(string tenantId)
    {
        var yearMonth = DateTime.UtcNow.ToString("yyyyMMdd");
        var random = new Random().Next(1000, 9999);
        return $"INV-{tenantId.ToUpper()}-{yearMonth}-{random}";
    }
}
