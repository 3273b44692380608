using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Lornevex.Library.Certificates.Interface;
using Lornevex.Library.Certificates.Platform;
using Lornevex.Library.Utility;

namespace Lornevex.Library.Certificates;

public static class CATrustInstallerFactory
{
    /// <summary>
    /// Creates a platform-specific CA trust installer.
    /// </summary>
    /// <param name="storeLocation">The Location of the Certificate Store.</param>
    /// <param name="linuxCertDirectory">The directory where certificates should be stored on Linux (optional).</param>
    /// <param name="macOSKeychainPath">The path to the macOS keychain (optional).</param>
    /// <returns>A platform-specific ICATrustInstaller implementation, or null if not supported.</returns>
    public static ICATrustInstaller? CreateInstaller(StoreLocation? storeLocation, string? linuxCertDirectory, string? macOSKeychainPath)
    {
        if (OperatingSystem.IsWindows())
        {
            // Without an explicit location, the store follows the process privileges: LocalMachine
            // when elevated, CurrentUser otherwise.
            return new WindowsCATrustInstaller(storeLocation ?? GetDefaultWindowsStoreLocation());
        }
        else if (OperatingSystem.IsMacOS())
        {
            var installer = new MacOSCATrustInstaller();
            // Blank or whitespace-only paths are ignored, so the installer keeps its own default
            // keychain or directory.
            if (!string.IsNullOrWhiteSpace(macOSKeychainPath))
            {
                installer.KeychainPath = macOSKeychainPath;
            }
            return installer;
        }
        else if (OperatingSystem.IsLinux())
        {
            var installer = new LinuxCATrustInstaller();
            if (!string.IsNullOrWhiteSpace(linuxCertDirectory))
            {
                installer.CertDirectory = linuxCertDirectory;
            }
            return installer;
        }
        // Any other platform gets no installer; callers map null to NotSupported or to false.
        return null;
    }

    [SupportedOSPlatform("windows")]
    public static StoreLocation GetDefaultWindowsStoreLocation()
    {
        if (PermissionHelper.IsRunningAsAdministratorOrLocalSystem())
        {
            return StoreLocation.LocalMachine;
        }
        else
        {
            return StoreLocation.CurrentUser;
        }
    }

    /// <summary>
    /// Determines whether the CA trust installation is supported on current platform.
    /// </summary>
    public static bool IsPlatformSupported()
    {
        // This must list the same three platforms as CreateInstaller; otherwise it would report
        // support that the factory cannot provide.
        return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
            || System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)
            || System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux);
    }
}
