/*
 * Declares how services are registered, either by instance, by a parameterless factory, or by a
 * factory that takes the provider. A service can be registered under its concrete type or under
 * one or two interfaces it implements, and Build then produces the provider.
 */
namespace Calbenex.Interfaces.DependencyInjections;

/// <summary>
/// The registrations from which a service provider is built.
/// </summary>
public interface IServiceCollection
{
    IServiceProvider Build();
    void Register<T>(T instance) where T : class;
    void Register<T>(Func<T> factory) where T : class;
    void Register<T>(Func<IServiceProvider, T> factory) where T : class;
    void Register<I, T>(T instance) where T : class, I;
    void Register<I, T>(Func<T> factory) where T : class, I;
    void Register<I, T>(Func<IServiceProvider, T> factory) where T : class, I;
    void Register<I, I2, T>(T instance) where T : class, I, I2;
    void Register<I, I2, T>(Func<T> factory) where T : class, I, I2;
    void Register<I, I2, T>(Func<IServiceProvider, T> factory) where T : class, I, I2;
}
