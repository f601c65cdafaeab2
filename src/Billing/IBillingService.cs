/*
 * Payment-provider contract built on Stripe.net types. It creates customers, subscriptions,
 * checkout sessions, invoices and payment intents, and takes raw webhook payloads together with
 * their signature. Payment-intent amounts are a long in the currency's smallest unit, as Stripe
 * expects.
 */
using Stripe;
using System.Threading.Tasks;

namespace Orion.Services.Billing;

public interface IBillingService
{
    Task<Customer> CreateCustomerAsync(string tenantId, string email, string name);
    Task<Subscription> CreateSubscriptionAsync(string customerId, string planId, Orion.Common.Billing.BillingPeriod period);
    Task<Stripe.Checkout.Session> CreateCheckoutSessionAsync(string customerId, string planId, string successUrl, string cancelUrl);
    Task<Subscription> CancelSubscriptionAsync(string subscriptionId, bool immediately = false);
    Task<Subscription> UpdateSubscriptionAsync(string subscriptionId, string newPlanId);
    Task<Invoice> CreateInvoiceAsync(string customerId);
    Task<Invoice> FinalizeInvoiceAsync(string invoiceId);
    Task<PaymentIntent> CreatePaymentIntentAsync(long amount, string currency, string customerId);
    Task HandleWebhookAsync(string payload, string signature);
}
