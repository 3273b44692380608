namespace Calbenex.Interfaces.Database;

/// <summary>
/// A connection to the database that hands out its providers.
/// </summary>
public interface IUnitOfWork
{
    T GetProvider<T>() where T : class;
    ITransaction BeginTransaction();
}
