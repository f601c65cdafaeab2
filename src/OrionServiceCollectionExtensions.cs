/*
 * Registers the data layer, one caller context per scope, data protection, a shared Redis
 * connection and the service classes under their interfaces. Program calls AddOrionServices once
 * on the host builder, and the hosted ScheduledJobExecutionService registered here then runs with
 * the host.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Orion.Common;
using Orion.Common.Interfaces;
using Orion.Data.Extensions;
using Orion.Services.Authentication;
using Orion.Services.Billing;
using Orion.Services.Interfaces;
using Orion.Services.Jobs;
using Orion.Services.Monitoring;
using Orion.Services.Security;
using Orion.Services.TaskComposition;
using Orion.Services.Telemetry;
using Orion.Services.Usage;
using Orion.Services.WorkflowDefinitions;
using Orion.Services.WorkflowParsing;
using Orion.Services.Workflows;
using StackExchange.Redis;

namespace Orion.Services;

public static class OrionServiceCollectionExtensions
{
    /// <summary>
    /// The program's wiring: the data layer, the caller's context, data protection, Redis and every
    /// service under its interface.
    /// </summary>
    public static IServiceCollection AddOrionServices(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        services.AddOrionData();
        services.AddDataProtection();

        // One CallerContext per scope is handed out under all three context interfaces, so tenant,
        // application and user always come from the same object within a scope.
        services.AddScoped<CallerContext>();
        services.AddScoped<ITenantContext>(sp => sp.GetRequiredService<CallerContext>());
        services.AddScoped<IApplicationContext>(sp => sp.GetRequiredService<CallerContext>());
        services.AddScoped<IUserContext>(sp => sp.GetRequiredService<CallerContext>());

        // Connects on first resolve. Without a configured connection string it uses a local
        // default, and abortConnect=false lets Connect return even when Redis cannot be reached
        // yet.
        services.AddSingleton<IConnectionMultiplexer>(_ =>
            ConnectionMultiplexer.Connect(configuration["Redis:ConnectionString"] ?? "localhost:6379,abortConnect=false"));

        services.AddSingleton<IJwtKeyService, JwtKeyService>();
        services.AddSingleton<IApiClientAuthenticationService, ApiClientAuthenticationService>();
        services.AddScoped<IAuditService, AuditService>();
        services.AddScoped<IMFAEnforcementService, MFAEnforcementService>();
        services.AddScoped<IMonitorCheckService, MonitorCheckService>();
        services.AddScoped<INotificationService, NotificationService>();

        services.AddSingleton<IWorkflowMetricsService, WorkflowMetricsService>();
        // Must stay scoped because it takes the scoped caller contexts; the singleton metrics
        // service it uses is shared across scopes.
        services.AddScoped<IJobOrchestrator, JobOrchestrator>();
        services.AddScoped<IWorkflowOrchestrator, WorkflowOrchestrator>();
        services.AddScoped<ITaskComposition, TaskCompositionService>();
        services.AddHostedService<ScheduledJobExecutionService>();

        services.AddSingleton<IWorkflowDslCache, RedisWorkflowDslCache>();
        // One parser instance is built with its own HttpClient and then exposed under two
        // IWorkflowParser interfaces from different namespaces; both resolve to that same
        // instance.
        services.AddSingleton(sp => ActivatorUtilities.CreateInstance<WorkflowParser>(sp, new HttpClient()));
        services.AddSingleton<Interfaces.IWorkflowParser>(sp => sp.GetRequiredService<WorkflowParser>());
        services.AddSingleton<WorkflowParsing.IWorkflowParser>(sp => sp.GetRequiredService<WorkflowParser>());
        services.AddSingleton<IWorkflowParserService, WorkflowParserService>();
        services.AddScoped<IWorkflowDefinitionService, WorkflowDefinitionService>();

        services.AddSingleton<IUsageTracker, RedisUsageTracker>();
        services.AddSingleton<ISubscriptionService, SubscriptionService>();
        services.AddSingleton<IBillingService>(sp =>
        {
            // The service sets Stripe's API key as it is made; a configured API base is applied after that.
            var billing = ActivatorUtilities.CreateInstance<StripeBillingService>(sp);
            // StripeConfiguration.StripeClient is process-wide, so this base address and the
            // configured secret key apply to every Stripe call, not only to this service's calls.
            if (configuration["Billing:Stripe:ApiBase"] is { Length: > 0 } apiBase)
                Stripe.StripeConfiguration.StripeClient = new Stripe.StripeClient(configuration["Billing:Stripe:SecretKey"], apiBase: apiBase);
            return billing;
        });
        // Registered as itself and then forwarded, so the concrete type and IInvoiceService share
        // one instance.
        services.AddSingleton<InvoiceService>();
        services.AddSingleton<IInvoiceService>(sp => sp.GetRequiredService<InvoiceService>());
        return services;
    }
}
