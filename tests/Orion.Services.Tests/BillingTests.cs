/*
 * Exercises billing through services resolved from the shared fixture: usage counters and limits,
 * a tenant's subscription and its invoices, calls made through the Stripe library, and signed
 * Stripe webhooks that change the tenant's subscription. Each test makes its own tenant with
 * NewTenant, so counters, subscriptions and invoices left by other tests in the shared fixture do
 * not affect its assertions. Services come from the root provider through Get rather than from a
 * Caller scope, so the tenant is passed to each call as an argument.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Orion.Common.Billing;
using Orion.Services.Billing;
using Orion.Services.Usage;
using Stripe;
using InvoiceService = Orion.Services.Billing.InvoiceService;

namespace Orion.Services.Tests;

[Collection(nameof(OrionCollection))]
public class BillingTests
{
    private readonly OrionFixture _fixture;

    public BillingTests(OrionFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Resolves from the fixture's root provider and throws if the service is not registered.
    /// </summary>
    private T Get<T>() where T : notnull => _fixture.Services.GetRequiredService<T>();

    /// <summary>
    /// A random tenant id of 13 characters: "t" plus the first 12 hex digits of a dashless GUID.
    /// </summary>
    private static string NewTenant() => "t" + Guid.NewGuid().ToString("N")[..12];

    [Fact]
    public async Task Usage_counters_are_listed_reset_and_measured_against_limits_that_survive_a_reset()
    {
        var usage = Get<IUsageTracker>();
        var tenant = NewTenant();
        // Limits are stored before any usage so the exceeded checks and percentages below have
        // something to measure against; storage gets no limit.
        await usage.SetLimitsAsync(tenant, new Dictionary<string, long> { ["api_calls"] = 10, ["jobs"] = 4 });
        await usage.IncrementUsageAsync(tenant, "api_calls", 5);
        await usage.IncrementUsageAsync(tenant, "jobs", 4);
        // Usage on a second, throwaway tenant must not show up in this tenant's counters.
        await usage.IncrementUsageAsync(NewTenant(), "jobs");

        // Only this tenant's two counters come back.
        Assert.Equal(new Dictionary<string, long> { ["api_calls"] = 5, ["jobs"] = 4 }, await usage.GetAllUsageAsync(tenant));
        // With 4 jobs used against a limit of 4, the check for an amount of 4 reports the limit
        // exceeded.
        Assert.True(await usage.IsLimitExceededAsync(tenant, "jobs", 4));
        // Storage has no limit set, so even 1000 is not reported as exceeded.
        Assert.False(await usage.IsLimitExceededAsync(tenant, "storage", 1000));
        var metrics = await usage.GetUsageMetricsAsync(tenant);
        // Percentages are used over limit times 100: 5 of 10 gives 50, and 4 of 4 gives 100.
        Assert.Equal((50d, 100d), (metrics.UsagePercentage["api_calls"], metrics.UsagePercentage["jobs"]));

        await usage.RecordDailyUsageAsync(tenant, "jobs", 3, new DateTime(2026, 3, 1));
        await usage.RecordDailyUsageAsync(tenant, "jobs", 4, new DateTime(2026, 3, 2));
        await usage.RecordDailyUsageAsync(tenant, "jobs", 9, new DateTime(2026, 3, 9));
        // The range sums the daily records inside it. The 3 and the 4 fall within it, and the 9,
        // recorded a week after the first, lies past its end, so the total is 7.
        Assert.Equal(7, await usage.GetUsageInRangeAsync(tenant, "jobs", new DateTime(2026, 3, 1), new DateTime(2026, 3, 8)));

        // Reset empties the counters but keeps both limits that were set above.
        await usage.ResetUsageAsync(tenant);
        Assert.Empty(await usage.GetAllUsageAsync(tenant));
        Assert.Equal(2, (await usage.GetLimitsAsync(tenant)).Count);
    }

    [Fact]
    public async Task Invoice_bills_the_tier_and_overage_with_tax_then_is_finalized_once_and_paid()
    {
        var subscriptions = Get<ISubscriptionService>();
        // The alias at the top picks Orion's InvoiceService over the Stripe library's class of the
        // same name.
        var invoices = Get<InvoiceService>();
        var tenant = NewTenant();
        await subscriptions.CreateSubscriptionAsync(tenant, SubscriptionTier.Starter, BillingPeriod.Annual);
        // A second create for a tenant that already has a subscription throws, so the change of
        // tier goes through an upgrade.
        await Assert.ThrowsAsync<InvalidOperationException>(() => subscriptions.CreateSubscriptionAsync(tenant, SubscriptionTier.Free, BillingPeriod.Monthly));
        var subscription = await subscriptions.UpgradeSubscriptionAsync(tenant, SubscriptionTier.Professional, BillingPeriod.Monthly);
        // Switching to monthly billing sets the expiry one month after the start date.
        Assert.Equal(subscription.StartDateUtc.AddMonths(1), subscription.ExpiryUtc);
        // Limits are set through the usage tracker while usage is counted through the subscription
        // service, so both must read the same counters. 150 calls against a limit of 100 exceed
        // it, while 2 jobs against 10 do not.
        await Get<IUsageTracker>().SetLimitsAsync(tenant, new Dictionary<string, long> { ["api_calls"] = 100, ["jobs"] = 10 });
        await subscriptions.IncrementUsageAsync(tenant, "api_calls", 150);
        await subscriptions.IncrementUsageAsync(tenant, "jobs", 2);
        Assert.True(await subscriptions.IsUsageExceededAsync(tenant, "api_calls"));
        Assert.False(await subscriptions.IsUsageExceededAsync(tenant, "jobs"));

        var invoice = await invoices.GenerateInvoiceAsync(tenant);
        // Line items come in order: the Professional tier's 99 for the month, then the overage.
        // Jobs stay under their limit and add no line.
        Assert.Equal(new[] { (99m, "subscription"), (0.50m, "usage_overage") }, invoice.LineItems.Select(i => (i.Total, i.Type)));
        // The overage quantity is the 50 calls above the limit of 100, and its 0.50 total works
        // out to one cent per call.
        Assert.Equal(50, invoice.LineItems[1].Quantity);
        // The expected tax is 8% of the subtotal: 99.50 × 0.08 = 7.96, and 99.50 + 7.96 = 107.46.
        // A newly generated invoice starts as a draft.
        Assert.Equal((99.50m, 7.96m, 107.46m, InvoiceStatus.Draft), (invoice.Subtotal, invoice.TaxAmount, invoice.Total, invoice.Status));

        Assert.Equal(InvoiceStatus.Issued, (await invoices.FinalizeInvoiceAsync(invoice.Id)).Status);
        // An invoice that has already been issued cannot be finalized again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => invoices.FinalizeInvoiceAsync(invoice.Id));
        // Payment marks the invoice paid and keeps the payment intent id passed in.
        var paid = await invoices.RecordPaymentAsync(invoice.Id, "pm_1", "pi_1");
        Assert.Equal((InvoiceStatus.Paid, "pi_1"), (paid.Status, paid.StripePaymentIntentId));
        // This fresh tenant has exactly the one invoice generated above.
        Assert.Single(await invoices.GetInvoicesByTenantAsync(tenant));

        await subscriptions.CancelSubscriptionAsync(tenant, "moving on");
        // A cancelled subscription is no longer returned, and without one no invoice can be
        // generated.
        Assert.Null(await subscriptions.GetSubscriptionAsync(tenant));
        await Assert.ThrowsAsync<InvalidOperationException>(() => invoices.GenerateInvoiceAsync(tenant));
    }

    [Fact]
    public async Task Invoice_is_rendered_as_a_PDF_and_mailed_with_it_to_the_recipient()
    {
        var tenant = NewTenant();
        await Get<ISubscriptionService>().CreateSubscriptionAsync(tenant, SubscriptionTier.Starter, BillingPeriod.Monthly);
        var invoices = Get<InvoiceService>();
        // The Starter monthly subscription gives the invoice something to bill.
        var invoice = await invoices.GenerateInvoiceAsync(tenant);

        var pdf = await invoices.GenerateInvoicePdfAsync(invoice.Id);
        // A PDF file begins with the ASCII bytes %PDF.
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        // The document's title, "Invoice <number>", is written as UTF-16 in hex.
        Assert.Contains(Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(invoice.InvoiceNumber)), Encoding.ASCII.GetString(pdf).Replace("\n", ""));

        // The send reports success; the delivered message is then looked for on disk.
        Assert.True(await invoices.SendInvoiceByEmailAsync(invoice.Id, "owner@example.com"));
        // scripts/services.sh runs the mail server with its maildir here.
        var mail = Directory.GetFiles("/tmp/orion-mail/new").Select(System.IO.File.ReadAllText).Single(m => m.Contains(invoice.InvoiceNumber));
        // The message was picked out from every test's mail by its invoice number, and it must
        // name the recipient and carry a PDF part.
        Assert.Contains("owner@example.com", mail);
        Assert.Contains("application/pdf", mail);
    }

    [Fact]
    public async Task Stripe_calls_reach_the_stand_in_and_payments_stay_unpaid()
    {
        // The cast reaches StripeBillingService's own methods and fails if the container registers
        // another implementation.
        var billing = (StripeBillingService)Get<IBillingService>();
        var customer = await billing.CreateCustomerAsync("tenant-stripe", "owner@example.com", "Owner");
        // The tenant id passed in is stored in the customer's metadata under tenant_id.
        Assert.Equal("tenant-stripe", customer.Metadata["tenant_id"]);

        // A GUID in the name keeps this product apart from products made by earlier runs or other
        // tests.
        var name = "Professional " + Guid.NewGuid().ToString("N");
        // Product and price are made directly with the library's services, so the lookups below
        // are checked against data the billing service did not create.
        var product = await new ProductService().CreateAsync(new ProductCreateOptions { Name = name });
        var monthly = await new PriceService().CreateAsync(new PriceCreateOptions
        {
            Product = product.Id, UnitAmount = 9900, Currency = "usd", Recurring = new PriceRecurringOptions { Interval = "month" }
        });
        // Looking up the upper-cased name still finds the product, so the name match ignores case.
        Assert.Equal(product.Id, (await billing.GetProductAsync(name.ToUpperInvariant()))!.Id);
        Assert.Equal(monthly.Id, (await billing.GetPriceAsync(product.Id, BillingPeriod.Monthly))!.Id);
        // Only a monthly recurring price exists on the product, so no annual price is found.
        Assert.Null(await billing.GetPriceAsync(product.Id, BillingPeriod.Annual));

        var subscription = await billing.CreateSubscriptionAsync(customer.Id, monthly.Id, BillingPeriod.Monthly);
        // With no payment made, the new subscription is incomplete, and its one item carries the
        // chosen price.
        Assert.Equal((customer.Id, "incomplete", monthly.Id), (subscription.CustomerId, subscription.Status, subscription.Items.Data[0].Price.Id));
        var other = await new PriceService().CreateAsync(new PriceCreateOptions { Product = product.Id, UnitAmount = 500, Currency = "usd" });
        // Updating swaps the subscription's item to the other price.
        Assert.Equal(other.Id, (await billing.UpdateSubscriptionAsync(subscription.Id, other.Id)).Items.Data[0].Price.Id);
        var ending = await billing.CancelSubscriptionAsync(subscription.Id);
        // A plain cancel only sets cancel-at-period-end and leaves the status as it was. Passing
        // immediately: true ends the subscription at once.
        Assert.Equal(("incomplete", true, other.Id), (ending.Status, ending.CancelAtPeriodEnd, ending.Items.Data[0].Price.Id));
        Assert.Equal("canceled", (await billing.CancelSubscriptionAsync(subscription.Id, immediately: true)).Status);

        var session = await billing.CreateCheckoutSessionAsync(customer.Id, monthly.Id, "http://localhost/ok", "http://localhost/no");
        // Checkout opens in subscription mode and stays unpaid.
        Assert.Equal(("unpaid", "subscription"), (session.PaymentStatus, session.Mode));
        var invoice = await billing.CreateInvoiceAsync(customer.Id);
        Assert.Equal("open", (await billing.FinalizeInvoiceAsync(invoice.Id)).Status);
        // An invoice that is already open cannot be finalized a second time, and the library
        // raises StripeException.
        await Assert.ThrowsAsync<StripeException>(() => billing.FinalizeInvoiceAsync(invoice.Id));
        var intent = await billing.CreatePaymentIntentAsync(2500, "usd", customer.Id);
        // The amount is in the smallest currency unit, 2500 cents, and the new intent still needs
        // a payment method.
        Assert.Equal((2500L, "requires_payment_method"), (intent.Amount, intent.Status));
    }

    [Fact]
    public async Task Signed_subscription_webhooks_create_move_and_cancel_the_tenants_subscription_and_a_bad_signature_throws()
    {
        var billing = (StripeBillingService)Get<IBillingService>();
        var subscriptions = Get<ISubscriptionService>();
        var tenant = NewTenant();
        var customer = await billing.CreateCustomerAsync(tenant, "owner@example.com", "Owner");
        // Makes a new product named after a tier and puts a recurring price on it. The events
        // below change only this name and the interval to move the tenant's tier and billing
        // period.
        async Task<Price> PriceOf(string tier, string interval) => await new PriceService().CreateAsync(new PriceCreateOptions
        {
            Product = (await new ProductService().CreateAsync(new ProductCreateOptions { Name = tier })).Id,
            UnitAmount = 100, Currency = "usd", Recurring = new PriceRecurringOptions { Interval = interval }
        });
        // One timestamp serves every send. It is current, so it falls inside the library's
        // signature tolerance.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The HMAC key is the configured webhook secret that the handler checks signatures
        // against.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_fixture.Configuration["Billing:Stripe:WebhookSecret"]!));
        Task Send(string type, Stripe.Subscription subscription, string? signature = null)
        {
            // The event's api_version matches the library's own, so parsing does not reject it as
            // a version mismatch. data.object holds the subscription serialised by the library.
            var payload = "{\"id\":\"evt_1\",\"object\":\"event\",\"created\":1,\"livemode\":false,\"request\":{},\"api_version\":\"" + StripeConfiguration.ApiVersion +
                "\",\"type\":\"" + type + "\",\"data\":{\"object\":" + subscription.ToJson() + "}}";
            // This follows Stripe's signing scheme: the lower-case hex HMAC-SHA256 of the
            // timestamp, a dot and the exact payload, sent in the header as t=…,v1=….
            signature ??= Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{timestamp}.{payload}"))).ToLowerInvariant();
            return billing.HandleWebhookAsync(payload, $"t={timestamp},v1={signature}");
        }

        var stripeSubscription = await billing.CreateSubscriptionAsync(customer.Id, (await PriceOf("Starter", "month")).Id, BillingPeriod.Monthly);
        // A 64-character signature that is not the computed HMAC makes the handler throw, and
        // nothing is stored for the tenant.
        await Assert.ThrowsAsync<StripeException>(() => Send("customer.subscription.created", stripeSubscription, new string('0', 64)));
        Assert.Null(await subscriptions.GetSubscriptionAsync(tenant));
        // Once correctly signed, the created event makes a Starter monthly subscription for the
        // tenant behind the customer.
        await Send("customer.subscription.created", stripeSubscription);
        var created = await subscriptions.GetSubscriptionAsync(tenant);
        Assert.Equal((SubscriptionTier.Starter, BillingPeriod.Monthly), (created!.Tier, created.BillingPeriod));

        // A Professional product with a yearly price moves the tenant to Professional, billed
        // annually.
        await Send("customer.subscription.updated", await billing.UpdateSubscriptionAsync(stripeSubscription.Id, (await PriceOf("Professional", "year")).Id));
        var moved = await subscriptions.GetSubscriptionAsync(tenant);
        Assert.Equal((SubscriptionTier.Professional, BillingPeriod.Annual), (moved!.Tier, moved.BillingPeriod));
        // Gold matches no tier, so the tenant stays on Professional.
        await Send("customer.subscription.updated", await billing.UpdateSubscriptionAsync(stripeSubscription.Id, (await PriceOf("Gold", "month")).Id));
        Assert.Equal(SubscriptionTier.Professional, (await subscriptions.GetSubscriptionAsync(tenant))!.Tier);

        await Send("customer.subscription.deleted", stripeSubscription);
        // The deleted event keeps the record but marks it inactive, with a reason naming the
        // Stripe subscription. The record is read from the database directly because
        // GetSubscriptionAsync does not return a cancelled subscription.
        var cancelled = Assert.Single(await _fixture.Db.Subscriptions.FindAsync(s => s.OwnerTenantId == tenant));
        Assert.Equal((false, true), (cancelled.IsActive, cancelled.CancellationReason!.Contains(stripeSubscription.Id)));

        // A customer made without the billing service carries no tenant id, so its subscription
        // event is logged as having no tenant.
        var stranger = await new CustomerService().CreateAsync(new CustomerCreateOptions { Email = "x@example.com" });
        await Send("customer.subscription.created", await billing.CreateSubscriptionAsync(stranger.Id, (await PriceOf("Starter", "month")).Id, BillingPeriod.Monthly));
        Assert.Contains(_fixture.Logs.Messages, m => m.Contains(stranger.Id) && m.Contains("has no tenant"));
    }
}
