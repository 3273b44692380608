using Lornevex.GUI.TrayIcon;

namespace Lornevex.GUI.TrayIcon.Net10;

/// <summary>
/// Provides application startup for the TrayIcon desktop app.
/// </summary>
public static class Program
{
    /// <summary>
    /// Starts the TrayIcon Desktop Application.
    /// </summary>
    /// <param name="args">Startup parameters.</param>
    public static int Main(string[] args) => Lornevex.GUI.TrayIcon.Program.Main(args);
}
