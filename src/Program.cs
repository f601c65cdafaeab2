/*
 * Builds a generic host with the Orion services and runs it until shutdown.
 */
using Microsoft.Extensions.Hosting;
using Orion.Services;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddOrionServices(builder.Configuration);
await builder.Build().RunAsync();
