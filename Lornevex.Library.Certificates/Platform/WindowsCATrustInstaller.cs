using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lornevex.Library.Certificates.Interface;
using Lornevex.Library.Logging;

namespace Lornevex.Library.Certificates.Platform;

/// <summary>
/// Windows implementation for CA trust installation using certstore API.
/// </summary>
/// <param name="StoreLocation">The Location of the Certificate Store.</param>
[SupportedOSPlatform("windows")]
public class WindowsCATrustInstaller(StoreLocation StoreLocation = StoreLocation.CurrentUser) : ICATrustInstaller
{
    /// <summary>
    /// The log tag for this class.
    /// </summary>
    private static readonly string LOGTAG = Log.LogTagFromType(typeof(WindowsCATrustInstaller));

    /// <summary>
    /// Determines whether the CA certificate is installed in the trusted root certificate authorities.
    /// </summary>
    /// <param name="caCert">The CA certificate to check.</param>
    /// <returns>True if installed; otherwise, false.</returns>
    public bool IsInstalled(X509Certificate2 caCert)
    {
        // Any failure to open or search the store is logged and reported as not installed, so
        // callers such as Install go on to attempt an add rather than stopping.
        try
        {
            // Open the trusted root store in read-only mode
            using var store = new X509Store(StoreName.Root, StoreLocation);
            store.Open(OpenFlags.ReadOnly);

            // Find certificates in the store that match the same hash/thumbprint as our CA
            var foundCerts = store.Certificates.Find(X509FindType.FindByThumbprint, caCert.Thumbprint, validOnly: false);
            
            // A match on thumbprint means the same certificate bytes; a different CA with the same
            // subject is not counted as installed.
            return foundCerts.Count > 0;
        }
        catch (Exception ex)
        {
            Log.WriteWarningMessage(LOGTAG, "WindowsCheckFailed", ex, "Failed to check CA installation status in Windows cert store: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Installs the CA certificate in the trusted root certificate authorities.
    /// </summary>
    /// <param name="caCert">The CA certificate to install.</param>
    /// <returns>The result of the installation.</returns>
    public TrustInstallationResult Install(X509Certificate2 caCert)
    {
        // Checking first lets repeated calls return AlreadyInstalled without opening the store for
        // writing.
        if (IsInstalled(caCert))
        {
            return TrustInstallationResult.AlreadyInstalled;
        }

        try
        {
            Log.WriteInformationMessage(LOGTAG, "WindowsInstalling", $"Installing CA certificate '{caCert.Subject}' to {StoreLocation} cert store...");

            using var store = new X509Store(StoreName.Root, StoreLocation);
            // Opening read-write is the step that can throw UnauthorizedAccessException, for
            // example for LocalMachine without elevation.
            store.Open(OpenFlags.ReadWrite);
            store.Add(caCert);

            Log.WriteInformationMessage(LOGTAG, "WindowsInstalled", "Successfully installed CA certificate to Windows User trust store.");
            return TrustInstallationResult.Success;
        }
        catch (UnauthorizedAccessException ex)
        {
            Log.WriteWarningMessage(LOGTAG, "WindowsInstallAccessDenied", ex, "Access denied when writing to the Windows cert store.");
            return TrustInstallationResult.RequiresElevation;
        }
        catch (Exception ex)
        {
            Log.WriteErrorMessage(LOGTAG, "WindowsInstallFailed", ex, "Error trying to add CA cert to Store:" + ex.Message);
            return TrustInstallationResult.Failed;
        }
    }

    /// <summary>
    /// Removes the CA certificate from the trusted root certificate authorities.
    /// </summary>
    /// <param name="caCert">The CA certificate to uninstall.</param>
    /// <returns>The result of the uninstallation.</returns>
    public TrustUninstallationResult Uninstall(X509Certificate2 caCert)
    {
        try
        {
            using var store = new X509Store(StoreName.Root, StoreLocation);
            store.Open(OpenFlags.ReadWrite);
            // The search ignores validity, so expired or untrusted copies of the same CA are found
            // and removed too.
            var foundCerts = store.Certificates.Find(X509FindType.FindByThumbprint, caCert.Thumbprint, validOnly: false);

            // A missing certificate is reported as NotFound rather than as an error; RemoveCATrust
            // treats that as success.
            if (foundCerts.Count == 0)
            {
                Log.WriteInformationMessage(LOGTAG, "WindowsNotFound", $"Certificate '{caCert.Subject}' was not found in Windows {StoreLocation} trust store.");
                return TrustUninstallationResult.NotFound;
            }

            // Remove matching certs
            store.RemoveRange(foundCerts);
            Log.WriteInformationMessage(LOGTAG, "WindowsRemoved", "Successfully removed CA certificate from Windows User trust store.");
            return TrustUninstallationResult.Success;
        }
        catch (UnauthorizedAccessException ex)
        {
            Log.WriteWarningMessage(LOGTAG, "WindowsUninstallAccessDenied", ex, $"Access denied when removing from {StoreLocation} cert store.");
            return TrustUninstallationResult.RequiresElevation;
        }
        catch (Exception ex)
        {
            Log.WriteErrorMessage(LOGTAG, "WindowsUninstallFailed", ex, "Error trying to remove CA cert from Store:" + ex.Message);
            return TrustUninstallationResult.Failed;
        }
    }
}
