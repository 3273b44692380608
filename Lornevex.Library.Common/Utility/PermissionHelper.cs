using System.Runtime.Versioning;
using System.Security.Principal;

namespace Lornevex.Library.Utility;

/// <summary>
/// Tells with which privileges the process runs.
/// </summary>
public static class PermissionHelper
{
    /// <summary>
    /// True when the process runs elevated as an administrator, or as the LocalSystem account.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool IsRunningAsAdministratorOrLocalSystem()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
