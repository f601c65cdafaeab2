using OElite;
using OElite.Restme.MongoDb;
using Orion.Common;

namespace Orion.Data.Repositories;

/// <summary>
/// Get, add, update and delete by id over one collection; an entity added without an id gets a new one.
/// </summary>
public abstract class Repository<T> where T : OrionEntity
{
    protected Repository(DocumentCollection<T> collection)
    {
        Collection = collection ?? throw new ArgumentNullException(nameof(collection));
    }

    protected DocumentCollection<T> Collection { get; }

    public Task<T?> GetByIdAsync(DbObjectId id) => Collection.GetAsync(id);

    public async Task<T> AddAsync(T entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (entity.Id.IsNullOrEmpty())
            entity.Id = DbObjectId.NewId();
        return await Collection.InsertAsync(entity);
    }

    public async Task<T> UpdateAsync(T entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        entity.UpdatedOnUtc = DateTime.UtcNow;
        if (!await Collection.ReplaceAsync(entity))
            throw new KeyNotFoundException($"{typeof(T).Name} {entity.Id} not found");
        return entity;
    }

    public Task<bool> DeleteAsync(DbObjectId id) => Collection.DeleteAsync(id);

    /// <summary>Tenant isolation: the entity belongs to exactly this tenant (none when the id is empty).</summary>
    protected static bool IsOwnedBy(T entity, string? tenantId) =>
        (entity.OwnerTenantId?.ToString() ?? string.Empty) == (tenantId ?? string.Empty);

    protected static (List<T> Page, int Total) Page(IEnumerable<T> source, int pageNumber, int pageSize)
    {
        var all = source.ToList();
        var page = all.Skip((Math.Max(pageNumber, 1) - 1) * pageSize).Take(pageSize).ToList();
        return (page, all.Count);
    }
}
