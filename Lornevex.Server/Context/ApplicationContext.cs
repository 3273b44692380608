/*
 * Holds the application's settings and its service provider together so both can be handed on as
 * one object; each is set once in the constructor and never replaced.
 */
using Calbenex.Interfaces;
using Calbenex.Interfaces.DependencyInjections;
using IServiceProvider = Calbenex.Interfaces.DependencyInjections.IServiceProvider;

namespace Lornevex.Server.Context;

internal class ApplicationContext
{
    public readonly IApplicationSettings ApplicationSettings;

    private readonly IServiceProvider _serviceProvider;
    public IServiceProvider ServiceProvider => _serviceProvider;

    public ApplicationContext(IApplicationSettings applicationSettings, IServiceProvider serviceProvider)
    {
        ApplicationSettings = applicationSettings;
        _serviceProvider = serviceProvider;
    }
}
