namespace Lornevex.Server.Serialization.Interface;

/// <summary>
/// A backup as the server hands it on.
/// </summary>
public interface IBackup
{
    /// <summary>
    /// The path of the backup's local database.
    /// </summary>
    string DBPath { get; }
}
