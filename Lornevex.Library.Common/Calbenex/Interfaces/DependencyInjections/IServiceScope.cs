namespace Calbenex.Interfaces.DependencyInjections;

/// <summary>
/// A scope whose provider makes its own instances, disposed with the scope.
/// </summary>
public interface IServiceScope : IDisposable
{
    IServiceProvider ServiceProvider { get; }
}
