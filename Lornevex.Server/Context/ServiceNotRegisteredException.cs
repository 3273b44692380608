/*
 * Signals that a provider was asked for a type with no registration, naming that type in a message
 * built once at construction.
 */
using System;

namespace Lornevex.Server.Context;

public class ServiceNotRegisteredException<T> : Exception
{
    private readonly string _message;
    
    public override string Message => _message;
    
    public ServiceNotRegisteredException()
    {
        var type = typeof(T);
        
        _message = $"The object with type \"{type}\" has not been registered";
    }
}
