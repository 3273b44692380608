namespace Calbenex.DAL.Entities
{
    /// <summary>
    /// A maintenance action that the server ran: Created, then Complete or Failed.
    /// </summary>
    public class MaintenanceAction
    {
        public long ID { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string Status { get; set; } = string.Empty;
        public DateTime ExecutionDate { get; set; }
        public string? AppliedByVersion { get; set; }
        public string? ErrorMessage { get; set; }
    }
}

namespace Calbenex.BusinessLayer.Entities.Backups
{
    /// <summary>
    /// A setting of the server, or a global backup setting.
    /// </summary>
    public class Setting
    {
        public string Name { get; set; } = string.Empty;
        public string? Value { get; set; }
        public string Filter { get; set; } = string.Empty;
    }

    /// <summary>
    /// A backup that the server runs.
    /// </summary>
    public class Backup : Calbenex.Interfaces.BusinessLayer.Entities.IBackup
    {
        public long ID { get; set; }
        public string TargetURL { get; set; } = string.Empty;
        public string DBPath { get; set; } = string.Empty;
    }
}
