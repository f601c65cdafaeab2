/*
 * Dependency-injection setup for the data layer: registers OrionDbCentre and nine repositories,
 * all as singletons.
 */
using Microsoft.Extensions.DependencyInjection;
using Orion.Data.Interfaces;
using Orion.Data.Repositories;

namespace Orion.Data.Extensions;

public static class DataServiceCollectionExtensions
{
    /// <summary>
    /// Registers the document store and the repositories over it, one instance each for the process.
    /// </summary>
    public static IServiceCollection AddOrionData(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Registered as its concrete type without an interface, so every service that resolves
        // OrionDbCentre gets this one instance.
        services.AddSingleton<OrionDbCentre>();
        // Each interface maps to one implementation that is created on first use and then shared
        // by all callers for the life of the container.
        services.AddSingleton<IApiClientRepository, ApiClientRepository>();
        services.AddSingleton<IAuditLogRepository, AuditLogRepository>();
        services.AddSingleton<IInvoiceRepository, InvoiceRepository>();
        services.AddSingleton<ISubscriptionRepository, SubscriptionRepository>();
        services.AddSingleton<IJobRepository, JobRepository>();
        services.AddSingleton<IMonitorRepository, MonitorRepository>();
        services.AddSingleton<IUserRepository, UserRepository>();
        services.AddSingleton<IWorkflowDefinitionRepository, WorkflowDefinitionRepository>();
        services.AddSingleton<IWorkflowRepository, WorkflowRepository>();
        // Returns the same collection so registration calls can be chained.
        return services;
    }
}
