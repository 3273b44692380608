using Calbenex.Interfaces.Database;

namespace Calbenex.Interfaces;

/// <summary>
/// The settings with which the server was started.
/// </summary>
public interface IApplicationSettings
{
    IDatabaseInfo Database { get; }
    string DataFolder { get; }
    string StartupPath { get; }
    Version Version { get; }
}
