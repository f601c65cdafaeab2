/*
 * Looks up API clients by their ClientId and records when a client was last used, on top of the
 * shared id-based repository.
 */
using OElite;
using Orion.Common.ApiClients;
using Orion.Common.ApiClients.Requests;
using Orion.Data.Interfaces;

namespace Orion.Data.Repositories;

public class ApiClientRepository : Repository<OrionApiClient>, IApiClientRepository
{
    public ApiClientRepository(OrionDbCentre dbCentre) : base(dbCentre.ApiClients)
    {
    }

    public async Task<OrionApiClient?> GetApiClientAsync(ApiClientQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // When several clients share a ClientId, the first one FindAsync returns wins; no match
        // gives null.
        var found = await Collection.FindAsync(c => c.ClientId == query.ClientId);
        return found.FirstOrDefault();
    }

    public async Task<bool> UpdateLastUsedAsync(DbObjectId id, DateTime lastUsedUtc)
    {
        var client = await GetByIdAsync(id);
        if (client == null)
            return false;

        client.LastUsedUtc = lastUsedUtc;
        // Goes through UpdateAsync, so UpdatedOnUtc is stamped too, and a client deleted since the
        // read throws KeyNotFoundException instead of returning false.
        await UpdateAsync(client);
        return true;
    }
}
