/*
 * Lookup criteria for GetApiClientAsync; ClientId may be null.
 */
namespace Orion.Common.ApiClients.Requests;

public class ApiClientQuery
{
    public string? ClientId { get; set; }
}
