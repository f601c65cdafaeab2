/*
 * Wraps the Stripe API for customers, subscriptions, checkout sessions, invoices and payment
 * intents, and turns signed Stripe webhook events into changes to the platform's own
 * subscriptions. The constructor reads the API key and webhook secret from configuration and fails
 * when either is missing. It sets the key on the Stripe library's static configuration, which
 * every Stripe service object created in the methods then uses. HandleWebhookAsync verifies each
 * payload and dispatches on the event type. The subscription handlers find the tenant through the
 * tenant_id metadata that CreateCustomerAsync writes, and derive tier and period from the Stripe
 * product name and price interval.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Orion.Common.Billing;

using Stripe;
using Stripe.Checkout;

using OElite;

namespace Orion.Services.Billing;

public class StripeBillingService : IBillingService
{
    private readonly ILogger<StripeBillingService>     _logger;
    private readonly IConfiguration                    _configuration;
    private readonly ISubscriptionService              _subscriptionService;
    private readonly string                            _stripeSecretKey;
    /// <summary>
    /// Used only to verify incoming event signatures in HandleWebhookAsync.
    /// </summary>
    private readonly string                            _stripeWebhookSecret;

    public StripeBillingService(
        ILogger<StripeBillingService> logger,
        IConfiguration configuration,
        ISubscriptionService subscriptionService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));

        _stripeSecretKey = _configuration["Billing:Stripe:SecretKey"]
            ?? throw new InvalidOperationException("Stripe secret key not configured");
        _stripeWebhookSecret = _configuration["Billing:Stripe:WebhookSecret"]
            ?? throw new InvalidOperationException("Stripe webhook secret not configured");

        // StripeConfiguration.ApiKey is static, so building this service sets the key for every
        // Stripe call in the process, not just for this instance.
        StripeConfiguration.ApiKey = _stripeSecretKey;
    }

    /// <summary>
    /// The tenant_id metadata written here is what GetTenantIdAsync later reads to map webhook
    /// events back to a tenant. The subscription handlers ignore customers that lack it.
    /// </summary>
    public async Task<Customer> CreateCustomerAsync(string tenantId, string email, string name)
    {
        var options = new CustomerCreateOptions
        {
            Email    = email,
            Name     = name,
            Metadata = new Dictionary<string, string>
                       {
                           { "tenant_id", tenantId },
                           { "source", "orion_platform" }
                       }
        };

        var service  = new CustomerService();
        var customer = await service.CreateAsync(options);

        _logger.LogInformation("Created Stripe customer {CustomerId} for tenant {TenantId}", customer.Id, tenantId);
        return customer;
    }

    public async Task<Stripe.Subscription> CreateSubscriptionAsync(
        string customerId,
        string planId,
        BillingPeriod billingPeriod)
    {
        // planId is passed as a Stripe price id, so the price decides the billing interval. The
        // cycle is anchored at the current time, and always_invoice has Stripe invoice prorations
        // immediately rather than at the next cycle.
        var options = new SubscriptionCreateOptions
        {
            Customer = customerId,
            Items    = new List<SubscriptionItemOptions>
                       {
                           new()
                           {
                               Price    = planId,
                               Quantity = 1
                           }
                       },
            BillingCycleAnchor = DateTime.UtcNow,
            ProrationBehavior  = "always_invoice"
        };

        var service      = new Stripe.SubscriptionService();
        var subscription = await service.CreateAsync(options);

        _logger.LogInformation("Created Stripe subscription {SubscriptionId} for customer {CustomerId}", subscription.Id,
            customerId);
        return subscription;
    }

    /// <summary>
    /// Creates a hosted Checkout session in subscription mode for one unit of the price. The Stripe
    /// subscription exists only once the customer completes checkout, and it reaches
    /// HandleSubscriptionChanged if its created event is delivered to this service.
    /// </summary>
    public async Task<Session> CreateCheckoutSessionAsync(string customerId, string planId, string successUrl,
                                                          string cancelUrl)
    {
        var options = new SessionCreateOptions
        {
            Customer   = customerId,
            Mode       = "subscription",
            SuccessUrl = successUrl,
            CancelUrl  = cancelUrl,
            LineItems  = new List<SessionLineItemOptions>
                         {
                             new()
                             {
                                 Price    = planId,
                                 Quantity = 1
                             }
                         },
            SubscriptionData = new SessionSubscriptionDataOptions
                               {
                                   ProrationBehavior = "always_invoice"
                               }
        };

        var service = new SessionService();
        var session = await service.CreateAsync(options);

        _logger.LogInformation("Created checkout session {SessionId} for customer {CustomerId}", session.Id, customerId);
        return session;
    }

    /// <summary>
    /// When immediately is true, the subscription is cancelled now with proration. Otherwise it is
    /// only flagged to cancel at the end of its current period and stays active until then, and the
    /// Prorate option is not used on that path.
    /// </summary>
    public async Task<Stripe.Subscription> CancelSubscriptionAsync(string subscriptionId, bool immediately = false)
    {
        var options = new SubscriptionCancelOptions
        {
            Prorate = true
        };

        var service      = new Stripe.SubscriptionService();
        var subscription = immediately
            ? await service.CancelAsync(subscriptionId, options)
            : await service.UpdateAsync(subscriptionId, new SubscriptionUpdateOptions { CancelAtPeriodEnd = true });

        _logger.LogInformation("Cancelled Stripe subscription {SubscriptionId}", subscriptionId);
        return subscription;
    }

    public async Task<Stripe.Subscription> UpdateSubscriptionAsync(string subscriptionId, string newPlanId)
    {
        var service      = new Stripe.SubscriptionService();
        var current      = await service.GetAsync(subscriptionId);
        var options = new SubscriptionUpdateOptions
        {
            Items = new List<SubscriptionItemOptions>
                    {
                        new()
                        {
                            // Passing the first item's id with the new price swaps the price on
                            // that item instead of adding a second one. Only the first item
                            // changes, and a subscription with no items throws on the index.
                            Id      = current.Items.Data[0].Id,
                            Price   = newPlanId,
                            Deleted = false
                        }
                    },
            ProrationBehavior = "always_invoice"
        };

        var subscription = await service.UpdateAsync(subscriptionId, options);

        _logger.LogInformation("Updated Stripe subscription {SubscriptionId} to plan {PlanId}", subscriptionId,
            newPlanId);
        return subscription;
    }

    public async Task<Stripe.Invoice> CreateInvoiceAsync(string customerId)
    {
        // AutoAdvance set to true lets Stripe move the draft invoice on by itself, including
        // finalization and the payment attempt, without a call to FinalizeInvoiceAsync.
        var options = new InvoiceCreateOptions
        {
            Customer            = customerId,
            AutoAdvance         = true
        };

        var service = new Stripe.InvoiceService();
        var invoice = await service.CreateAsync(options);

        _logger.LogInformation("Created invoice {InvoiceId} for customer {CustomerId}", invoice.Id, customerId);
        return invoice;
    }

    public async Task<Stripe.Invoice> FinalizeInvoiceAsync(string invoiceId)
    {
        var options = new InvoiceFinalizeOptions();

        var service = new Stripe.InvoiceService();
        var invoice = await service.FinalizeInvoiceAsync(invoiceId, options);

        _logger.LogInformation("Finalized invoice {InvoiceId}", invoiceId);
        return invoice;
    }

    public async Task<Stripe.PaymentIntent> CreatePaymentIntentAsync(long amount, string currency, string customerId)
    {
        // amount is in the currency's smallest unit, as Stripe expects, so 79.92 USD is passed as
        // 7992. Automatic payment methods let Stripe choose which methods to offer the customer.
        var options = new PaymentIntentCreateOptions
        {
            Amount                 = amount,
            Currency               = currency,
            Customer               = customerId,
            AutomaticPaymentMethods = new PaymentIntentAutomaticPaymentMethodsOptions
                                      {
                                          Enabled = true
                                      }
        };

        var service       = new PaymentIntentService();
        var paymentIntent = await service.CreateAsync(options);

        _logger.LogInformation("Created payment intent {PaymentIntentId} for amount {Amount} {Currency}",
            paymentIntent.Id, amount, currency);
        return paymentIntent;
    }

    public async Task HandleWebhookAsync(string payload, string signature)
    {
        try
        {
            // ConstructEvent checks the signature against the webhook secret and throws on a
            // mismatch or a malformed payload. That exception, like any failure in a handler, is
            // logged below and rethrown to the caller.
            var stripeEvent = EventUtility.ConstructEvent(
                payload,
                signature,
                _stripeWebhookSecret);

            _logger.LogInformation("Received Stripe webhook event: {EventType}", stripeEvent.Type);

            // Each case casts Data.Object with as, so an object of another type arrives as null
            // and the handler returns without doing anything.
            switch (stripeEvent.Type)
            {
                case "customer.subscription.created":
                case "customer.subscription.updated":
                    await HandleSubscriptionChanged(stripeEvent.Data.Object as Stripe.Subscription);
                    break;

                case "customer.subscription.deleted":
                    await HandleSubscriptionDeleted(stripeEvent.Data.Object as Stripe.Subscription);
                    break;

                case "invoice.payment_succeeded":
                    await HandlePaymentSucceeded(stripeEvent.Data.Object as Stripe.Invoice);
                    break;

                case "invoice.payment_failed":
                    await HandlePaymentFailed(stripeEvent.Data.Object as Stripe.Invoice);
                    break;

                case "customer.updated":
                    await HandleSubscriptionExpired(stripeEvent.Data.Object as Stripe.Subscription);
                    break;

                default:
                    _logger.LogWarning("Unhandled webhook event type: {EventType}", stripeEvent.Type);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling Stripe webhook");
            throw;
        }
    }

    private async Task HandleSubscriptionChanged(Stripe.Subscription? subscription)
    {
        if (subscription == null) return;

        var customerId = subscription.CustomerId;
        // When the customer has no tenant_id the event is dropped here, and GetTenantIdAsync has
        // already logged it.
        if (await GetTenantIdAsync(customerId, subscription.Id) is not { } tenantId) return;

        // The tier is the name of the first item's product, the period its price's recurring interval.
        var price    = subscription.Items.Data[0].Price;
        var product  = await new ProductService().GetAsync(price.ProductId);
        // The product name is compared with the enum names case-insensitively, so a name differing
        // only in case still maps to that member. A name that matches no member is logged and the
        // event is dropped.
        var tierName = Enum.GetNames<SubscriptionTier>().FirstOrDefault(n => n.Equals(product.Name, StringComparison.OrdinalIgnoreCase));
        if (tierName == null)
        {
            _logger.LogWarning("Product {ProductName} of Stripe subscription {SubscriptionId} names no tier; event left alone",
                product.Name, subscription.Id);
            return;
        }

        // The name found above is an exact enum name, so this parse cannot fail.
        var tier   = Enum.Parse<SubscriptionTier>(tierName);
        // Any interval other than year, including a missing Recurring, is treated as Monthly.
        var period = price.Recurring?.Interval == "year" ? BillingPeriod.Annual : BillingPeriod.Monthly;
        // Creates the platform subscription when the tenant has none. Otherwise the upgrade call
        // runs for any derived tier and period, including a lower or an identical tier, because no
        // comparison is made here.
        if (await _subscriptionService.GetSubscriptionAsync(tenantId) == null)
            await _subscriptionService.CreateSubscriptionAsync(tenantId, tier, period);
        else
            await _subscriptionService.UpgradeSubscriptionAsync(tenantId, tier, period);
    }

    private async Task HandleSubscriptionDeleted(Stripe.Subscription? subscription)
    {
        if (subscription == null) return;

        _logger.LogInformation("Subscription deleted: {SubscriptionId}", subscription.Id);
        // A customer without tenant metadata leaves the platform subscription untouched. Otherwise
        // the subscription is cancelled with a reason naming the Stripe subscription.
        if (await GetTenantIdAsync(subscription.CustomerId, subscription.Id) is { } tenantId)
            await _subscriptionService.CancelSubscriptionAsync(tenantId, $"Stripe subscription {subscription.Id} was deleted");
    }

    /// <summary>The tenant that the customer carries in its metadata; null, and logged, when it carries none.</summary>
    private async Task<string?> GetTenantIdAsync(string customerId, string subscriptionId)
    {
        // The customer is fetched from Stripe on every event, and a Stripe error here propagates
        // out of HandleWebhookAsync.
        var customer = await new CustomerService().GetAsync(customerId);
        if (customer.Metadata.TryGetValue("tenant_id", out var tenantId))
            return tenantId;

        _logger.LogWarning("Customer {CustomerId} of Stripe subscription {SubscriptionId} has no tenant; event left alone",
            customerId, subscriptionId);
        return null;
    }

    /// <summary>
    /// Only logs the event; nothing is stored or changed.
    /// </summary>
    private async Task HandlePaymentSucceeded(Stripe.Invoice? invoice)
    {
        if (invoice == null) return;

        _logger.LogInformation("Payment succeeded for invoice {InvoiceId}", invoice.Id);
    }

    /// <summary>
    /// Only logs a warning; no subscription or invoice state changes.
    /// </summary>
    private async Task HandlePaymentFailed(Stripe.Invoice? invoice)
    {
        if (invoice == null) return;

        _logger.LogWarning("Payment failed for invoice {InvoiceId}", invoice.Id);
    }

    private async Task HandleSubscriptionExpired(Stripe.Subscription? subscription)
    {
        if (subscription == null) return;

        _logger.LogInformation("Subscription expired: {SubscriptionId}", subscription.Id);
    }

    public async Task<Product?> GetProductAsync(string productName)
    {
        // Only the first page of at most 100 active products is searched, so a product beyond it
        // is not found. The name match ignores case and returns null when nothing matches.
        var options = new ProductListOptions
                      {
                          Active = true,
                          Limit  = 100
                      };

        var service  = new ProductService();
        var products = await service.ListAsync(options);

        return products.FirstOrDefault(p => p.Name.Equals(productName, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<Stripe.Price?> GetPriceAsync(string productId, BillingPeriod period)
    {
        // Annual maps to Stripe's year interval and any other period to month. The method returns
        // the first active recurring price of the product with that interval, or null, searching
        // only the first page of the list at Stripe's default page size.
        var recurring = period == BillingPeriod.Annual ? "year" : "month";
        var options = new PriceListOptions
                      {
                          Product = productId,
                          Active = true,
                          Type = "recurring"
                      };

        var service = new PriceService();
        var prices  = await service.ListAsync(options);

        return prices.FirstOrDefault(p => p.Recurring?.Interval == recurring);
    }
}
