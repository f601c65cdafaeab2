/*
 * Tenant invoice contract: generate, finalize, record a Stripe payment intent against an invoice,
 * and list invoices by tenant.
 */
using Orion.Common.Billing;
using System.Threading.Tasks;
using OElite;

namespace Orion.Services.Interfaces;

public interface IInvoiceService
{
    Task<Invoice> GenerateInvoiceAsync(string tenantId);
    Task<Invoice> FinalizeInvoiceAsync(DbObjectId invoiceId);
    Task<Invoice> RecordPaymentAsync(DbObjectId invoiceId, string paymentMethodId, string stripePaymentIntentId);
    Task<InvoiceCollection> GetInvoicesByTenantAsync(string tenantId);
}
