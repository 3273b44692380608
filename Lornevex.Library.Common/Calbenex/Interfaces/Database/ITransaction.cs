namespace Calbenex.Interfaces.Database;

/// <summary>
/// A transaction of a unit of work; what is not committed is rolled back.
/// </summary>
public interface ITransaction : IDisposable
{
    void Commit();
}
