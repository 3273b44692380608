namespace Calbenex.DAL.Entities;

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
