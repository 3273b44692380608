namespace Calbenex.Interfaces.BusinessLayer.Entities.Backups;

/// <summary>
/// A backup's configuration as it is exported and imported.
/// </summary>
public interface IImportExportBackup
{
    IBackup Backup { get; }
}
