using Calbenex.Interfaces.Database;

namespace Calbenex.Interfaces
{
    /// <summary>
    /// The settings with which the server was started.
    /// </summary>
    public interface IApplicationSettings
    {
        IDatabaseInfo Database { get; }
        string DataFolder { get; }
        string StartupPath { get; }
        Version Version { get; }
    }
}

namespace Calbenex.Interfaces.Database
{
    /// <summary>
    /// The server's database file and its encryption.
    /// </summary>
    public interface IDatabaseInfo
    {
        /// <summary>The file name in the data folder.</summary>
        string Name { get; }
        string Password { get; }
        bool UseEncryption { get; }
    }

    /// <summary>
    /// A connection to the database that hands out its providers.
    /// </summary>
    public interface IUnitOfWork
    {
        T GetProvider<T>() where T : class;
        ITransaction BeginTransaction();
    }

    /// <summary>
    /// A transaction of a unit of work; what is not committed is rolled back.
    /// </summary>
    public interface ITransaction : IDisposable
    {
        void Commit();
    }
}

namespace Calbenex.Interfaces.DependencyInjections
{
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

    /// <summary>
    /// Resolves registered services, one instance per provider.
    /// </summary>
    public interface IServiceProvider
    {
        T Get<T>();
        T? TryGet<T>();
        IServiceScope CreateScope();
    }

    /// <summary>
    /// A scope whose provider makes its own instances, disposed with the scope.
    /// </summary>
    public interface IServiceScope : IDisposable
    {
        IServiceProvider ServiceProvider { get; }
    }
}

namespace Calbenex.Interfaces.Events
{
    /// <summary>
    /// An event that is raised when something changes, and to which the notifier subscribes its handler.
    /// </summary>
    public abstract class ChangeEventNotifier
    {
        public event EventHandler? NewEvent;

        /// <summary>
        /// Subscribes the notifier's own handler to <see cref="NewEvent"/>.
        /// </summary>
        public abstract void Subscribe();

        /// <summary>
        /// Raises <see cref="NewEvent"/>.
        /// </summary>
        public void Notify() => NewEvent?.Invoke(this, EventArgs.Empty);
    }
}

namespace Calbenex.Interfaces.Serialization
{
    public interface ISerializer<T>
    {
        string Serialize(T value);
    }
}

namespace Calbenex.Interfaces.BusinessLayer.Entities
{
    public interface IBackup
    {
        /// <summary>The path of the backup's local database.</summary>
        string DBPath { get; }
    }

    public interface IAlert
    {
        string Recipient { get; }
        IEnumerable<string> TriggerLevels { get; }
    }
}

namespace Calbenex.Interfaces.BusinessLayer.Entities.Backups
{
    /// <summary>
    /// A backup's configuration as it is exported and imported.
    /// </summary>
    public interface IImportExportBackup
    {
        IBackup Backup { get; }
    }
}
