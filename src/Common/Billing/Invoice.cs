/*
 * Invoice model: a subscription reference, issue and due dates, the billing window, line items and
 * money totals, with Draft, Issued and Paid status plus finalised and paid stamps.
 */
using OElite;

namespace Orion.Common.Billing;

public enum InvoiceStatus
{
    Draft,
    Issued,
    Paid
}

public class Invoice : OrionEntity
{
    public DbObjectId SubscriptionId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime IssueDate { get; set; }
    public DateTime DueDate { get; set; }
    public DateTime BillingPeriodStart { get; set; }
    public DateTime BillingPeriodEnd { get; set; }
    public List<InvoiceLineItem> LineItems { get; set; } = new();
    /// <summary>
    /// Subtotal, TaxAmount and Total are stored values that nothing here computes, so whoever
    /// builds an invoice must keep them consistent with LineItems and TaxRate.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// Defaults to USD. The amounts are decimal, so sums of prices carry no binary rounding.
    /// </summary>
    public string Currency { get; set; } = "USD";
    public InvoiceStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? FinalizedAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public string? PaymentMethodId { get; set; }
    public string? StripePaymentIntentId { get; set; }
}

public class InvoiceCollection : List<Invoice>
{
    public int TotalRecordsCount { get; set; }
}

public class InvoiceLineItem
{
    public string Description { get; set; } = string.Empty;
    public long Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Stored separately; this type does not derive it from Quantity times UnitPrice.
    /// </summary>
    public decimal Total { get; set; }
    public string Type { get; set; } = string.Empty;
}
