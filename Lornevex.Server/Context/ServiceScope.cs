/*
 * Owns the objects a provider has created and disposes them when the scope ends.
 */
using Calbenex.Interfaces.DependencyInjections;
using System;
using System.Collections.Generic;
using IServiceProvider = Calbenex.Interfaces.DependencyInjections.IServiceProvider;

namespace Lornevex.Server.Context;

internal class ServiceScope : IServiceScope
{
    private readonly IServiceProvider _serviceProvider;
    public IServiceProvider ServiceProvider => _serviceProvider;
    public readonly Dictionary<Type, object> RegisteredObject = new Dictionary<Type, object>();
    
    public ServiceScope(IServiceProvider services)
    {
        _serviceProvider = services;
    }
    
    public void Dispose()
    {
        // Ready-made instances are disposed too; an object cached under both its class and an
        // interface is disposed once per key.
        foreach (var disposable in RegisteredObject.Values)
        {
            if (disposable is IDisposable disposableObject)
                disposableObject.Dispose();
        }
        
        // Clearing makes the provider create fresh objects if it is used again.
        RegisteredObject.Clear();
    }
}
