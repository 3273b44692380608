namespace Calbenex.Interfaces.Database;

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
