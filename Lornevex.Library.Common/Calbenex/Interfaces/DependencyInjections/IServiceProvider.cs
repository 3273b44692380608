namespace Calbenex.Interfaces.DependencyInjections;

/// <summary>
/// Resolves registered services, one instance per provider.
/// </summary>
public interface IServiceProvider
{
    T Get<T>();
    T? TryGet<T>();
    IServiceScope CreateScope();
}
