// Stand-in for the OElite base library: the marker interfaces by which services declare their lifetime.
namespace OElite;

public interface IOEliteService
{
}

public interface IScopedService
{
}

public interface ISingletonService
{
}
