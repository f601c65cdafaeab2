// Stand-in for the OElite base library, which no package registry serves: the document id type the
// project's entities and services use. An id is its text; a new one is 24 hex digits (time, counter).
namespace OElite;

public readonly struct DbObjectId : IEquatable<DbObjectId>
{
    private static int _counter = Random.Shared.Next();
    private readonly string? _value;

    public DbObjectId(string? value)
    {
        _value = value;
    }

    public static DbObjectId Empty => default;

    public static DbObjectId NewId()
    {
        var seconds = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var counter = (uint)Interlocked.Increment(ref _counter);
        return new DbObjectId($"{seconds:x8}{Random.Shared.Next():x8}{counter:x8}");
    }

    public bool IsNullOrEmpty() => string.IsNullOrEmpty(_value);

    public bool Equals(DbObjectId other) => string.Equals(_value ?? string.Empty, other._value ?? string.Empty, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is DbObjectId other && Equals(other);

    public override int GetHashCode() => (_value ?? string.Empty).GetHashCode(StringComparison.Ordinal);

    public override string ToString() => _value ?? string.Empty;

    public static bool operator ==(DbObjectId left, DbObjectId right) => left.Equals(right);

    public static bool operator !=(DbObjectId left, DbObjectId right) => !left.Equals(right);

    public static implicit operator DbObjectId(string? value) => new(value);

    public static implicit operator string(DbObjectId id) => id.ToString();
}
