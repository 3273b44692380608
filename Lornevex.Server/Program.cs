using Calbenex.DAL;
using Calbenex.DAL.Providers;
using Calbenex.Interfaces;
using Calbenex.Interfaces.Database;
using Lornevex.Library.AutoUpdater;
using Lornevex.Library.Logging;
using Lornevex.Server.Context;
using Lornevex.Server.Notifiers;
using Lornevex.Server.Startup.MaintenanceActions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace Lornevex.Server;

/// <summary>
/// Starts the server: its database, notifiers and maintenance, then the REST API on 127.0.0.1.
/// </summary>
/// <remarks>
/// Options: <c>--server-datafolder=PATH</c> (default: the user's application data folder) and
/// <c>--webservice-port=PORT</c> (default 8200).
/// </remarks>
public static class Program
{
    /// <summary>Goes up each time the server's data changes.</summary>
    public static long LastDataUpdateID;

    /// <summary>Goes up each time a notification is raised.</summary>
    public static long LastNotificationUpdateID;

    /// <summary>Signalled when the data or the notifications change.</summary>
    public static readonly EventPollNotify StatusEventNotifyer = new();

    /// <summary>The server's database.</summary>
    public static Database.Connection DataConnection = null!;

    internal static ApplicationContext ApplicationContext = null!;

    private static readonly string LOGTAG = Log.LogTagFromType(typeof(Program));

    public static int Main(string[] args)
    {
        var app = StartAsync(args).GetAwaiter().GetResult();
        app.WaitForShutdown();
        return 0;
    }

    /// <summary>
    /// Opens the database, runs the pending maintenance actions and starts serving.
    /// </summary>
    internal static async Task<WebApplication> StartAsync(string[] args)
    {
        var options = args.Where(a => a.StartsWith("--", StringComparison.Ordinal))
            .Select(a => a[2..].Split('=', 2))
            .ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : string.Empty, StringComparer.OrdinalIgnoreCase);
        var dataFolder = options.GetValueOrDefault("server-datafolder")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AutoUpdateSettings.AppName);
        var port = int.Parse(options.GetValueOrDefault("webservice-port") ?? "8200");
        Directory.CreateDirectory(dataFolder);

        var settings = new ApplicationSettings(dataFolder, AppContext.BaseDirectory, typeof(Program).Assembly.GetName().Version!, new DatabaseInfo());
        var dataNotifier = new LastDataUpdateNotifier();
        dataNotifier.Subscribe();
        var notificationNotifier = new NotificationEventNotifier();
        notificationNotifier.Subscribe();
        var unitOfWork = new UnitOfWork(Path.Combine(dataFolder, settings.Database.Name), settings.Database, dataNotifier);

        var services = new ServiceCollection();
        services.Register<IApplicationSettings, ApplicationSettings>(settings);
        services.Register<IUnitOfWork, UnitOfWork>(unitOfWork);
        services.Register(dataNotifier);
        services.Register(notificationNotifier);
        ApplicationContext = new ApplicationContext(settings, services.Build());
        DataConnection = new Database.Connection(unitOfWork);

        try
        {
            await new MaintenanceActionExecutor(settings,
                [new _20240506_UpdateSshFingerprint(ApplicationContext.ServiceProvider)],
                unitOfWork.GetProvider<MaintenanceActionProvider>()).ExecuteAsync();
        }
        catch (Exception ex)
        {
            // The executor has recorded the action as failed; it is run again at the next start.
            Log.WriteErrorMessage(LOGTAG, "MaintenanceActionFailed", ex, $"A maintenance action failed: {ex.Message}");
        }

        var app = WebServer.HttpServer.Create(port);
        await app.StartAsync();
        return app;
    }
}
