/*
 * Builds one service provider for the tests from the program's own registration, records every
 * formatted log message, and hands out scopes that act as a given tenant. xUnit creates a single
 * OrionFixture for OrionCollection and passes it to every test class in that collection. It
 * disposes the fixture after they finish, which also removes the key folder.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OElite;
using Orion.Common;
using Orion.Data;
using Orion.Services;

namespace Orion.Services.Tests;

/// <summary>
/// The program's own wiring over its appsettings.json, with JWT keys in a folder of the test run.
/// </summary>
public sealed class OrionFixture : IDisposable
{
    public OrionFixture()
    {
        // A fresh temp folder for each fixture; the key paths below point into it, and Dispose
        // deletes it.
        KeyFolder = Path.Combine(Path.GetTempPath(), "orion-tests-" + Guid.NewGuid().ToString("N"));
        // The in-memory source is added after appsettings.json, so its two key paths override any
        // set there.
        Configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["orion:authentication:jwt:privateKeyPath"] = Path.Combine(KeyFolder, "private.pem"),
                ["orion:authentication:jwt:publicKeyPath"] = Path.Combine(KeyFolder, "public.pem")
            })
            .Build();
        // LogRecorder receives every category at Information and above, and the same configuration
        // is registered as IConfiguration for the services to resolve.
        Services = new ServiceCollection()
            .AddLogging(logging => logging.AddProvider(Logs).SetMinimumLevel(LogLevel.Information))
            .AddSingleton<IConfiguration>(Configuration)
            .AddOrionServices(Configuration)
            .BuildServiceProvider();
    }

    public string KeyFolder { get; }

    /// <summary>Every message the services logged, formatted.</summary>
    public LogRecorder Logs { get; } = new();
    public IConfigurationRoot Configuration { get; }
    public ServiceProvider Services { get; }
    /// <summary>
    /// Resolved from the root provider on each access.
    /// </summary>
    public OrionDbCentre Db => Services.GetRequiredService<OrionDbCentre>();

    /// <summary>A scope whose caller is the given tenant and user.</summary>
    public IServiceScope Caller(string tenantId, string? userId = null, bool isAdmin = false)
    {
        // CallerContext is resolved from the new scope and filled in before the scope is returned,
        // so services resolved from that scope act for this caller. Application id and namespace
        // are fixed, and a null userId leaves no current user.
        var scope = Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<CallerContext>();
        context.CurrentTenantId = new DbObjectId(tenantId);
        context.CurrentApplicationId = new DbObjectId("app-1");
        context.CurrentNamespace = "default";
        context.CurrentUserId = userId == null ? null : new DbObjectId(userId);
        context.IsAdmin = isAdmin;
        return scope;
    }

    public void Dispose()
    {
        Services.Dispose();
        // The fixture never creates the folder itself, so the folder is deleted only if it exists.
        if (Directory.Exists(KeyFolder))
            Directory.Delete(KeyFolder, true);
    }
}

/// <summary>
/// One object serves as both the provider and the logger for every category. It supports no scopes
/// and lets every level through, leaving filtering to the minimum level the fixture sets.
/// </summary>
public sealed class LogRecorder : ILoggerProvider, ILogger
{
    /// <summary>
    /// A concurrent queue, so messages logged from background work and the tests' reads can
    /// overlap.
    /// </summary>
    public System.Collections.Concurrent.ConcurrentQueue<string> Messages { get; } = new();

    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    /// <summary>
    /// Only the formatted text is kept; the level, event id and category are dropped.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Messages.Enqueue(formatter(state, exception));

    public void Dispose()
    {
    }
}

/// <summary>
/// xUnit runs the classes of one collection one at a time and shares the single fixture among them.
/// </summary>
[CollectionDefinition(nameof(OrionCollection))]
public class OrionCollection : ICollectionFixture<OrionFixture>
{
}
