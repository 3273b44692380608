namespace Calbenex.Interfaces.BusinessLayer.Entities;

public interface IBackup
{
    /// <summary>The path of the backup's local database.</summary>
    string DBPath { get; }
}
