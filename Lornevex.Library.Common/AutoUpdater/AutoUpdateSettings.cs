namespace Lornevex.Library.AutoUpdater;

/// <summary>
/// The settings of the program's installation.
/// </summary>
public static class AutoUpdateSettings
{
    /// <summary>
    /// The name of the program.
    /// </summary>
    public static string AppName => "Lornevex";
}
