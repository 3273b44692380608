/*
 * Records how to create each service, keyed by the type a caller will ask for, and hands that
 * table to a provider that builds and caches the objects. Every Register overload locks the table,
 * ignores a type that is already present, and stores a factory that receives the resolving
 * provider. The overloads with interface parameters add an entry for the concrete type plus
 * forwarding entries for each interface, so every key resolves to one cached object.
 */
using System;
using System.Collections.Generic;
using Calbenex.Interfaces.DependencyInjections;
using IServiceProvider = Calbenex.Interfaces.DependencyInjections.IServiceProvider;

namespace Lornevex.Server.Context;

internal class ServiceCollection : IServiceCollection
{
    /// <summary>
    /// Maps a requested type to a factory taking the resolving provider; ServiceProvider reads this
    /// table directly, and entries are only ever added, never replaced or removed.
    /// </summary>
    internal readonly Dictionary<Type, Func<IServiceProvider, object>> RegisteredFactoryObject = new Dictionary<Type, Func<IServiceProvider, object>>();
    
    /// <summary>
    /// Each call returns a new provider with its own empty cache over this same table, so
    /// registrations made after Build are still visible to it.
    /// </summary>
    public IServiceProvider Build()
    {
        return new ServiceProvider(this);
    }

    /// <summary>
    /// The first registration for a type wins: a later Register for the same T returns without
    /// change or error. The one instance is handed out by every provider built from this
    /// collection.
    /// </summary>
    public void Register<T>(T instance) where T : class
    {
        lock (RegisteredFactoryObject)
        {
            var type = typeof(T);
            if (RegisteredFactoryObject.ContainsKey(type))
                return;
            
            RegisteredFactoryObject.Add(type, _ => instance);
        }
    }

    /// <summary>
    /// The factory runs the first time a provider resolves T; the provider caches the result, so it
    /// runs once per provider or scope, not once per Get.
    /// </summary>
    public void Register<T>(Func<T> factory) where T : class
    {
        lock (RegisteredFactoryObject)
        {
            var type = typeof(T);
            if (RegisteredFactoryObject.ContainsKey(type))
                return;

            RegisteredFactoryObject.Add(type, _ => factory());
        }
    }

    /// <summary>
    /// The provider passed to the factory is the one resolving, so the factory's own Get calls use
    /// and fill that provider's cache.
    /// </summary>
    public void Register<T>(Func<IServiceProvider, T> factory) where T : class
    {
        lock (RegisteredFactoryObject)
        {
            var type = typeof(T);
            if (RegisteredFactoryObject.ContainsKey(type))
                return;

            RegisteredFactoryObject.Add(type, (a) => factory(a));
        }
    }

    public void Register<I, T>(T instance) where T : class, I
    {
        lock (RegisteredFactoryObject)
        {
            var type = typeof(T);
            var interfaceType = typeof(I);

            // If either the concrete or the interface type is already taken, nothing is added, so
            // the pair is never half-registered.
            if (RegisteredFactoryObject.ContainsKey(type) || RegisteredFactoryObject.ContainsKey(interfaceType))
                return;

            RegisteredFactoryObject.Add(type, (_) => instance);
            // The interface entry forwards to Get<T>: with Register<IFoo, Foo>(x), Get<IFoo>()
            // first resolves and caches Foo as x, then caches x again under IFoo, so both keys
            // give the same object.
            RegisteredFactoryObject.Add(interfaceType, (a) => a.Get<T>());
        }
    }

    public void Register<I, T>(Func<T> factory) where T : class, I
    {
        lock (RegisteredFactoryObject)
        {
            var type = typeof(T);
            var interfaceType = typeof(I);

            if (RegisteredFactoryObject.ContainsKey(type) || RegisteredFactoryObject.ContainsKey(interfaceType))
                return;

            RegisteredFactoryObject.Add(type, (_) => factory());
            RegisteredFactoryObject.Add(interfaceType, (a) => a.Get<T>());
        }
    }

    public void Register<I, T>(Func<IServiceProvider, T> factory) where T : class, I
    {
        lock (RegisteredFactoryObject)
        {
            var type = typeof(T);
            var interfaceType = typeof(I);

            if (RegisteredFactoryObject.ContainsKey(type) || RegisteredFactoryObject.ContainsKey(interfaceType))
                return;

            RegisteredFactoryObject.Add(type, (a) => factory(a));
            RegisteredFactoryObject.Add(interfaceType, (a) => a.Get<T>());
        }
    }

    public void Register<I, I2, T>(T instance) where T : class, I, I2
    {
        lock (RegisteredFactoryObject)
        {
            var type = typeof(T);
            var interfaceType = typeof(I);
            var interfaceType2 = typeof(I2);

            if (RegisteredFactoryObject.ContainsKey(type) || RegisteredFactoryObject.ContainsKey(interfaceType) ||
                RegisteredFactoryObject.ContainsKey(interfaceType2))
                return;

            RegisteredFactoryObject.Add(type, _ => instance);
            RegisteredFactoryObject.Add(interfaceType, a => a.Get<T>());
            RegisteredFactoryObject.Add(interfaceType2, (a) => a.Get<T>());
        }
    }

    public void Register<I, I2, T>(Func<T> factory) where T : class, I, I2
    {
        lock (RegisteredFactoryObject)
        {
            var type = typeof(T);
            var interfaceType = typeof(I);
            var interfaceType2 = typeof(I2);

            if (RegisteredFactoryObject.ContainsKey(type) || RegisteredFactoryObject.ContainsKey(interfaceType) ||
                RegisteredFactoryObject.ContainsKey(interfaceType2))
                return;

            RegisteredFactoryObject.Add(type, (_) => factory());
            RegisteredFactoryObject.Add(interfaceType, (a) => a.Get<T>());
            RegisteredFactoryObject.Add(interfaceType2, (a) => a.Get<T>());
        }
    }

    public void Register<I, I2, T>(Func<IServiceProvider, T> factory) where T : class, I, I2
    {
        lock (RegisteredFactoryObject)
        {
            var type = typeof(T);
            var interfaceType = typeof(I);
            var interfaceType2 = typeof(I2);

            if (RegisteredFactoryObject.ContainsKey(type) || RegisteredFactoryObject.ContainsKey(interfaceType) || RegisteredFactoryObject.ContainsKey(interfaceType2))
                return;

            RegisteredFactoryObject.Add(type, (a) => factory(a));
            RegisteredFactoryObject.Add(interfaceType, (a) => a.Get<T>());
            RegisteredFactoryObject.Add(interfaceType2, (a) => a.Get<T>());
        }
    }
}
