using Calbenex.Interfaces.Database;
using Calbenex.Interfaces.Events;
using Microsoft.Data.Sqlite;

namespace Calbenex.DAL;

/// <summary>
/// The server's SQLite database: opens or creates the file, encrypted with the database password when
/// <see cref="IDatabaseInfo.UseEncryption"/> is set, and creates its schema on first use.
/// </summary>
public sealed class UnitOfWork : IUnitOfWork, IDisposable
{
    private readonly SqliteConnection _connection;
    private readonly ChangeEventNotifier? _dataChanged;
    private readonly Dictionary<Type, object> _providers = new();
    private SqliteTransaction? _transaction;

    /// <param name="path">The database file.</param>
    /// <param name="databaseInfo">The password and whether it is used.</param>
    /// <param name="dataChanged">Raised after each write of settings or backups.</param>
    public UnitOfWork(string path, IDatabaseInfo databaseInfo, ChangeEventNotifier? dataChanged = null)
    {
        SQLitePCL.Batteries_V2.Init();
        var builder = new SqliteConnectionStringBuilder { DataSource = path };
        if (databaseInfo.UseEncryption)
            builder.Password = databaseInfo.Password;

        _dataChanged = dataChanged;
        _connection = new SqliteConnection(builder.ToString());
        _connection.Open();

        using var schema = new StreamReader(typeof(UnitOfWork).Assembly.GetManifestResourceStream("Calbenex.DAL.Schema.sql")!);
        using var command = Command(schema.ReadToEnd());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Gets the provider of this unit of work, one instance per type.
    /// </summary>
    public T GetProvider<T>() where T : class
    {
        lock (_providers)
        {
            if (!_providers.TryGetValue(typeof(T), out var provider))
                _providers[typeof(T)] = provider = Activator.CreateInstance(typeof(T), this)!;
            return (T)provider;
        }
    }

    public ITransaction BeginTransaction()
        => new Transaction(_transaction = _connection.BeginTransaction());

    /// <summary>
    /// Creates a command in the open transaction, if there is one, with its parameters.
    /// </summary>
    internal SqliteCommand Command(string sql, params (string Name, object? Value)[] parameters)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        // A committed or rolled back transaction no longer has a connection.
        command.Transaction = _transaction?.Connection is null ? null : _transaction;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    internal void NotifyDataChanged() => _dataChanged?.Notify();

    public void Dispose()
    {
        _transaction?.Dispose();
        _connection.Dispose();
    }

    private sealed class Transaction(SqliteTransaction transaction) : ITransaction
    {
        public void Commit() => transaction.Commit();
        public void Dispose() => transaction.Dispose();
    }
}
