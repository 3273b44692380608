/*
 * Installs, checks and removes a CA certificate in a macOS keychain by running the security
 * command-line tool. Presence is found by searching the listing of all certificates for the CA's
 * thumbprint. Install and Uninstall consult that check first, so repeated calls return
 * AlreadyInstalled or NotFound. A nonzero exit from the tool is logged, and output that mentions
 * authorization is reported as needing elevation rather than as a plain failure.
 */
using System.Security.Cryptography.X509Certificates;
using Lornevex.Library.Certificates.Interface;
using Lornevex.Library.Logging;

namespace Lornevex.Library.Certificates.Platform;

/// <summary>
/// macOS implementation for CA trust installation, through the <c>security</c> tool and a keychain.
/// </summary>
public class MacOSCATrustInstaller : ICATrustInstaller
{
    private static readonly string LOGTAG = Log.LogTagFromType(typeof(MacOSCATrustInstaller));

    /// <summary>
    /// The keychain in which the CA is trusted.
    /// </summary>
    public string KeychainPath { get; set; } = "/Library/Keychains/System.keychain";

    /// <inheritdoc/>
    public bool IsInstalled(X509Certificate2 caCert)
    {
        // Lists the SHA-1 hash of every certificate in the keychain, which is the thumbprint.
        var (exitCode, output) = CommandRunner.Run("security", "find-certificate", "-a", "-Z", KeychainPath);
        // A failed listing counts as not installed. The search ignores case, so the tool's hex
        // case need not match the thumbprint's.
        return exitCode == 0 && output.Contains($"SHA-1 hash: {caCert.Thumbprint}", StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc/>
    public TrustInstallationResult Install(X509Certificate2 caCert)
    {
        if (IsInstalled(caCert))
        {
            return TrustInstallationResult.AlreadyInstalled;
        }

        Log.WriteInformationMessage(LOGTAG, "MacOSInstalling", $"Installing CA certificate '{caCert.Subject}' to {KeychainPath}...");
        // The tool takes a file path, so the PEM goes to a temporary file named by thumbprint. The
        // finally block deletes it on every path, including success and exceptions.
        var file = Path.Combine(Path.GetTempPath(), $"{caCert.Thumbprint}.pem");
        try
        {
            File.WriteAllText(file, caCert.ExportCertificatePem() + "\n");
            var (exitCode, output) = CommandRunner.Run("security", "add-trusted-cert", "-d", "-r", "trustRoot", "-k", KeychainPath, file);
            // Only exit code 0 is success; on failure the tool's output decides between
            // RequiresElevation and Failed.
            if (exitCode == 0)
            {
                return TrustInstallationResult.Success;
            }

            Log.WriteWarningMessage(LOGTAG, "MacOSInstallFailed", null, $"security add-trusted-cert failed ({exitCode}): {output}");
            return AuthorizationDenied(output)
                ? TrustInstallationResult.RequiresElevation
                : TrustInstallationResult.Failed;
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <inheritdoc/>
    public TrustUninstallationResult Uninstall(X509Certificate2 caCert)
    {
        if (!IsInstalled(caCert))
        {
            return TrustUninstallationResult.NotFound;
        }

        // The certificate is deleted by the same SHA-1 hash, passed with -Z, that IsInstalled
        // searched for.
        var (exitCode, output) = CommandRunner.Run("security", "delete-certificate", "-Z", caCert.Thumbprint, KeychainPath);
        if (exitCode == 0)
        {
            return TrustUninstallationResult.Success;
        }

        Log.WriteWarningMessage(LOGTAG, "MacOSUninstallFailed", null, $"security delete-certificate failed ({exitCode}): {output}");
        return AuthorizationDenied(output)
            ? TrustUninstallationResult.RequiresElevation
            : TrustUninstallationResult.Failed;
    }

    /// <summary>
    /// Without administrator rights, the tool reports that the authorization was denied.
    /// </summary>
    private static bool AuthorizationDenied(string output)
        => output.Contains("authorization", StringComparison.OrdinalIgnoreCase);
}
