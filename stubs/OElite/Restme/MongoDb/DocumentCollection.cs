// Stand-in for the MongoDB document collection of the OElite base library. No MongoDB server can be
// had here, so this keeps documents in memory, keyed by their id; it is thread-safe. As a database
// would, it stores its own copy of what is inserted or replaced and hands each read a copy of its
// own (of the entity's fields: lists and other objects they hold are shared).
using System.Collections.Concurrent;
using System.Reflection;

namespace OElite.Restme.MongoDb;

public class DocumentCollection<T> where T : class
{
    private static readonly Func<object, object> CloneFields = (Func<object, object>)Delegate.CreateDelegate(
        typeof(Func<object, object>), typeof(object).GetMethod(nameof(MemberwiseClone), BindingFlags.Instance | BindingFlags.NonPublic)!);

    private readonly ConcurrentDictionary<DbObjectId, T> _documents = new();
    private readonly Func<T, DbObjectId> _idOf;

    public DocumentCollection(Func<T, DbObjectId> idOf)
    {
        _idOf = idOf ?? throw new ArgumentNullException(nameof(idOf));
    }

    public Task<T?> GetAsync(DbObjectId id) =>
        Task.FromResult(_documents.TryGetValue(id, out var document) ? Copy(document) : null);

    public Task<List<T>> FindAsync(Func<T, bool> filter) =>
        Task.FromResult(_documents.Values.Where(filter).Select(Copy).ToList());

    public Task<T> InsertAsync(T entity)
    {
        if (!_documents.TryAdd(_idOf(entity), Copy(entity)))
            throw new InvalidOperationException($"A document with id {_idOf(entity)} already exists");
        return Task.FromResult(entity);
    }

    /// <summary>Replaces the document with the entity's id; adds it when missing and upsert is set.</summary>
    public Task<bool> ReplaceAsync(T entity, bool upsert = false)
    {
        var id = _idOf(entity);
        if (upsert)
        {
            _documents[id] = Copy(entity);
            return Task.FromResult(true);
        }

        return Task.FromResult(_documents.TryGetValue(id, out var current) && _documents.TryUpdate(id, Copy(entity), current));
    }

    public Task<bool> DeleteAsync(DbObjectId id) => Task.FromResult(_documents.TryRemove(id, out _));

    public Task<long> DeleteManyAsync(Func<T, bool> filter)
    {
        long removed = 0;
        foreach (var pair in _documents.Where(p => filter(p.Value)).ToList())
        {
            if (_documents.TryRemove(pair.Key, out _))
                removed++;
        }

        return Task.FromResult(removed);
    }

    private static T Copy(T document) => (T)CloneFields(document);
}
