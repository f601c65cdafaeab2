/*
 * Builds tenant invoices from the stored subscription and tracked usage, saves them as drafts,
 * then moves them through issue and payment, and renders a one-page PDF for download or email.
 * GenerateInvoiceAsync prices the subscription tier and adds an overage line for each usage key
 * that exceeds a positive limit. It then applies tax and stores the result as Draft.
 * FinalizeInvoiceAsync moves a Draft to Issued, and RecordPaymentAsync moves an Issued invoice to
 * Paid, so every invoice must pass through these calls in that order. The PDF and email paths both
 * reload the stored invoice and reuse RenderPdf, so they show whatever was last saved.
 */
using System.Net.Mail;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Orion.Common.Billing;
using Orion.Data.Interfaces;
using Orion.Services.Interfaces;
using Orion.Services.Usage;

using OElite;

using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace Orion.Services.Billing;

public class InvoiceService : IInvoiceService
{
    private readonly ILogger<InvoiceService>   _logger;
    private readonly ISubscriptionRepository   _subscriptionRepository;
    private readonly IUsageTracker             _usageTracker;
    private readonly IBillingService           _billingService;
    private readonly IInvoiceRepository        _invoiceRepository;
    private readonly IConfiguration            _configuration;

    /// <summary>
    /// Every dependency is required: a null argument throws ArgumentNullException at construction,
    /// so a missing registration fails when the service is built rather than on first use.
    /// </summary>
    public InvoiceService(
        ILogger<InvoiceService> logger,
        ISubscriptionRepository subscriptionRepository,
        IUsageTracker usageTracker,
        IBillingService billingService,
        IInvoiceRepository invoiceRepository,
        IConfiguration configuration)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _subscriptionRepository = subscriptionRepository ?? throw new ArgumentNullException(nameof(subscriptionRepository));
        _usageTracker = usageTracker ?? throw new ArgumentNullException(nameof(usageTracker));
        _billingService = billingService ?? throw new ArgumentNullException(nameof(billingService));
        _invoiceRepository = invoiceRepository ?? throw new ArgumentNullException(nameof(invoiceRepository));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    /// <summary>
    /// Builds, logs and stores a new Draft invoice for the tenant and returns it. It throws when
    /// the subscription lookup returns null, before any usage is read or anything is written.
    /// </summary>
    public async Task<Invoice> GenerateInvoiceAsync(string tenantId)
    {
        var subscription = await _subscriptionRepository.GetByTenantIdAsync(tenantId);
        if (subscription == null)
            throw new InvalidOperationException($"No active subscription found for tenant {tenantId}");

        // The tier configuration supplies both an annual and a monthly price, and only one is
        // charged, chosen by the subscription's billing period.
        var config = SubscriptionTierConfig.GetConfig(subscription.Tier);
        
        // Get usage for billing period
        var usage = await _usageTracker.GetAllUsageAsync(tenantId);
        // Usage and limits are matched by key, so a usage key with no entry in the limits gets no
        // overage line.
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
            // A limit of zero or less produces no overage line whatever the usage, so usage
            // against such a limit is never billed here.
            if (limits.TryGetValue(kvp.Key, out var limit) && limit > 0)
            {
                // Example: usage 12500 against a limit of 10000 gives an overage of 2500 units and
                // a line total of 2500 × 0.01 = 25.00.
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

        // The subtotal is the base line plus every overage line, and tax is taken on that whole
        // amount. The decimals are not rounded here: 49.99 + 25.00 = 74.99 gives tax 5.9992 and
        // total 80.9892, which the PDF and email show as 6.00 and 80.99.
        var subtotal = lineItems.Sum(x => x.Total);
        var taxRate = 0.08m; // 8% tax
        var taxAmount = subtotal * taxRate;
        var total = subtotal + taxAmount;

        // IssueDate, DueDate and CreatedAt each read the clock separately, with the due date 30
        // days after issue. The billing period spans the subscription's whole start-to-expiry
        // range.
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

        // The invoice is stored only after every amount is computed. If CreateAsync throws, the
        // exception reaches the caller and no invoice is returned.
        await _invoiceRepository.CreateAsync(invoice);
        return invoice;
    }

    /// <summary>
    /// This is allowed only from Draft. Any other status, including a second call on the same
    /// invoice, throws, so finalizing happens once.
    /// </summary>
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

    /// <summary>
    /// Requires Issued status, so a Draft must be finalized first and a Paid invoice cannot be
    /// recorded twice. The payment identifiers are stored as given.
    /// </summary>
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

    /// <summary>
    /// Returns whatever the repository returns, and the callers in this class treat null as not
    /// found.
    /// </summary>
    public async Task<Invoice> GetInvoiceByIdAsync(string invoiceId)
    {
        return await _invoiceRepository.GetByIdAsync(invoiceId);
    }

    public async Task<InvoiceCollection> GetInvoicesByTenantAsync(string tenantId)
    {
        return await _invoiceRepository.GetByTenantAsync(tenantId);
    }

    /// <summary>
    /// The PDF is rendered fresh from the stored invoice on each call and is not saved.
    /// </summary>
    public async Task<byte[]> GenerateInvoicePdfAsync(string invoiceId)
    {
        var invoice = await GetInvoiceByIdAsync(invoiceId);
        if (invoice == null)
            throw new InvalidOperationException($"Invoice {invoiceId} not found");

        return RenderPdf(invoice);
    }

    /// <summary>
    /// Returns false only when sending throws SmtpException. A missing sender or host setting, or
    /// any other exception, reaches the caller instead. The invoice status is not checked, so a
    /// Draft can be mailed as well.
    /// </summary>
    public async Task<bool> SendInvoiceByEmailAsync(string invoiceId, string recipientEmail)
    {
        var invoice = await GetInvoiceByIdAsync(invoiceId);
        if (invoice == null)
            throw new InvalidOperationException($"Invoice {invoiceId} not found");

        using var message = new MailMessage(
            _configuration["Billing:Invoices:Smtp:From"] ?? throw new InvalidOperationException("Invoice sender not configured"),
            recipientEmail,
            $"Invoice {invoice.InvoiceNumber}",
            $"Please find attached invoice {invoice.InvoiceNumber} for {invoice.Total:0.00} {invoice.Currency}, due {invoice.DueDate:yyyy-MM-dd}.");
        // The attachment's MemoryStream is released when the message is disposed by its using
        // declaration, because MailMessage disposes its attachments.
        message.Attachments.Add(new Attachment(new MemoryStream(RenderPdf(invoice)), $"{invoice.InvoiceNumber}.pdf", "application/pdf"));
        // The port falls back to 25 when Billing:Invoices:Smtp:Port is absent.
        using var smtp = new SmtpClient(
            _configuration["Billing:Invoices:Smtp:Host"] ?? throw new InvalidOperationException("SMTP host not configured"),
            _configuration.GetValue("Billing:Invoices:Smtp:Port", 25));

        try
        {
            await smtp.SendMailAsync(message);
        }
        catch (SmtpException ex)
        {
            _logger.LogError(ex, "Failed to send invoice {InvoiceNumber} to {Email}", invoice.InvoiceNumber, recipientEmail);
            return false;
        }

        _logger.LogInformation("Invoice {InvoiceNumber} sent to {Email}", 
            invoice.InvoiceNumber, recipientEmail);
        return true;
    }

    /// <summary>
    /// One PDF page: number, dates, line items, subtotal, tax and total.
    /// </summary>
    private static byte[] RenderPdf(Invoice invoice)
    {
        // The graphics block closes before Save, so all drawing is flushed to the page before the
        // document is written out.
        using var document = new PdfDocument();
        document.Info.Title = $"Invoice {invoice.InvoiceNumber}";
        var page = document.AddPage();
        using (var graphics = XGraphics.FromPdfPage(page))
        {
            var font = new XFont("DejaVu Sans", 10);
            // y is the baseline of the next text line, in points from the top of the page. Write
            // draws at y and then moves it down 18 points, and each bare y += 18 leaves one blank
            // line between the header, the items and the totals.
            var y = 50d;
            void Write(string text, double x = 50)
            {
                graphics.DrawString(text, font, XBrushes.Black, new XPoint(x, y));
                y += 18;
            }

            Write($"Invoice {invoice.InvoiceNumber}");
            Write($"Issued {invoice.IssueDate:yyyy-MM-dd}, due {invoice.DueDate:yyyy-MM-dd}");
            Write($"Billing period {invoice.BillingPeriodStart:yyyy-MM-dd} to {invoice.BillingPeriodEnd:yyyy-MM-dd}");
            y += 18;
            foreach (var item in invoice.LineItems)
            {
                Write($"{item.Description}: {item.Quantity} x {item.UnitPrice:0.00} = {item.Total:0.00} {invoice.Currency}");
            }

            y += 18;
            Write($"Subtotal: {invoice.Subtotal:0.00} {invoice.Currency}");
            // The P0 format shows the rate as a whole percentage, so 0.08 prints as 8% (spacing
            // follows the current culture).
            Write($"Tax ({invoice.TaxRate:P0}): {invoice.TaxAmount:0.00} {invoice.Currency}");
            Write($"Total: {invoice.Total:0.00} {invoice.Currency}");
        }

        using var stream = new MemoryStream();
        // Passing false keeps the stream open, so ToArray can still read it after Save.
        document.Save(stream, false);
        return stream.ToArray();
    }

    private string GenerateInvoiceNumber(string tenantId)
    {
        // The number is INV-, the upper-cased tenant id, the UTC date as yyyyMMdd, and a value
        // from 1000 to 9998, because the upper bound of Next is exclusive. For example, tenant abc
        // gives INV-ABC-<date>-4821.
        var date = DateTime.UtcNow.ToString("yyyyMMdd");
        var random = new Random().Next(1000, 9999);
        return $"INV-{tenantId.ToUpper()}-{date}-{random}";
    }
}
