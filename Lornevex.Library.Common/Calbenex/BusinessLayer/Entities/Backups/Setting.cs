namespace Calbenex.BusinessLayer.Entities.Backups;

/// <summary>
/// A setting of the server, or a global backup setting.
/// </summary>
public class Setting
{
    public string Name { get; set; } = string.Empty;
    public string? Value { get; set; }
    public string Filter { get; set; } = string.Empty;
}
