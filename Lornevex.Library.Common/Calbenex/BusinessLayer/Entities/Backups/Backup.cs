namespace Calbenex.BusinessLayer.Entities.Backups;

/// <summary>
/// A backup that the server runs.
/// </summary>
public class Backup : Calbenex.Interfaces.BusinessLayer.Entities.IBackup
{
    public long ID { get; set; }
    public string TargetURL { get; set; } = string.Empty;
    public string DBPath { get; set; } = string.Empty;
}
