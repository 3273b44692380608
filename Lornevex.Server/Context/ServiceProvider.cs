/*
 * Resolves services from a ServiceCollection and caches each result in its own scope, so a type is
 * created at most once per provider.
 */
using System;
using Calbenex.Interfaces.DependencyInjections;
using IServiceProvider = Calbenex.Interfaces.DependencyInjections.IServiceProvider;

namespace Lornevex.Server.Context;

internal class ServiceProvider : IServiceProvider
{
    private readonly ServiceCollection _services;
    private readonly ServiceScope _scope;
    
    public ServiceProvider(ServiceCollection services)
    {
        _services = services;
        _scope = new ServiceScope(this);
    }
    
    public T Get<T>()
    {
        var type = typeof(T);

        // The lock is on the scope and is re-entrant, so a factory that calls Get on this provider
        // from the same thread resolves its dependencies without deadlock.
        lock (_scope)
        {
            if (_scope.RegisteredObject.ContainsKey(type))
                return (T)_scope.RegisteredObject[type];

            if (_services.RegisteredFactoryObject.ContainsKey(type))
            {
                var result = (T)_services.RegisteredFactoryObject[type](this);
                _scope.RegisteredObject.Add(type, result);
                return result;
            }
        }

        throw new ServiceNotRegisteredException<T>();
    }

    public T? TryGet<T>()
    {
        var type = typeof(T);

        lock (_scope)
        {
            if (_scope.RegisteredObject.ContainsKey(type))
                return (T)_scope.RegisteredObject[type];

            if (_services.RegisteredFactoryObject.ContainsKey(type))
            {
                var result = (T)_services.RegisteredFactoryObject[type](this);
                _scope.RegisteredObject.Add(type, result);
                return result;
            }
        }

        // Unlike Get, an unregistered type yields default, which is null for reference types; a
        // factory that throws still throws here.
        return default;
    }

    public IServiceScope CreateScope()
    {
        // A new provider over the same registrations, so objects resolved through the returned
        // scope get a fresh cache and are disposed with that scope.
        return new ServiceProvider(this._services)._scope;
    }
}
