/*
 * Installs and removes a CA certificate in the Linux system trust store by writing or deleting PEM
 * files in a folder, then rebuilding the bundle with update-ca-certificates. Presence is decided
 * by loading every .crt file in the folder and comparing thumbprints, so a copy under any file
 * name counts, and Uninstall deletes every match. Install and Uninstall both check that state
 * first and turn access errors into a RequiresElevation result. They also report failure when the
 * refresh command exits with a nonzero code.
 */
using System.Security.Cryptography.X509Certificates;
using Lornevex.Library.AutoUpdater;
using Lornevex.Library.Certificates.Interface;
using Lornevex.Library.Logging;

namespace Lornevex.Library.Certificates.Platform;

/// <summary>
/// Linux implementation for CA trust installation: a PEM file in the local CA folder, and the system
/// bundle refreshed with <c>update-ca-certificates</c>.
/// </summary>
public class LinuxCATrustInstaller : ICATrustInstaller
{
    private static readonly string LOGTAG = Log.LogTagFromType(typeof(LinuxCATrustInstaller));

    /// <summary>
    /// The folder of the locally added CA certificates.
    /// </summary>
    public string CertDirectory { get; set; } = "/usr/local/share/ca-certificates";

    /// <summary>
    /// The file that holds the CA, named after its thumbprint.
    /// </summary>
    private string CertPath(X509Certificate2 caCert)
        => Path.Combine(CertDirectory, $"{AutoUpdateSettings.AppName.ToLowerInvariant()}-{caCert.Thumbprint}.crt");

    /// <inheritdoc/>
    public bool IsInstalled(X509Certificate2 caCert) => FindInstalled(caCert).Count > 0;

    /// <summary>
    /// The certificate files in the folder whose certificate has the CA's thumbprint.
    /// </summary>
    private List<string> FindInstalled(X509Certificate2 caCert)
    {
        // A missing folder means nothing is installed rather than an error; Install creates the
        // folder when it writes.
        if (!Directory.Exists(CertDirectory))
        {
            return [];
        }

        var found = new List<string>();
        foreach (var file in Directory.EnumerateFiles(CertDirectory, "*.crt"))
        {
            try
            {
                // Each file is loaded and disposed inside the loop. Thumbprints are compared
                // ignoring case, so hex letters in either case still match.
                using var cert = X509CertificateLoader.LoadCertificateFromFile(file);
                if (string.Equals(cert.Thumbprint, caCert.Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(file);
                }
            }
            catch (Exception ex)
            {
                // A file that fails to load is logged at verbose level and skipped, so one bad
                // file does not stop the search.
                Log.WriteVerboseMessage(LOGTAG, "LinuxUnreadableCert", ex, "Skipping unreadable certificate file {0}", file);
            }
        }
        return found;
    }

    /// <inheritdoc/>
    public TrustInstallationResult Install(X509Certificate2 caCert)
    {
        // A copy already present under any file name makes Install return at once, without writing
        // or rerunning the refresh.
        if (IsInstalled(caCert))
        {
            return TrustInstallationResult.AlreadyInstalled;
        }

        try
        {
            Log.WriteInformationMessage(LOGTAG, "LinuxInstalling", $"Installing CA certificate '{caCert.Subject}' to {CertDirectory}...");
            Directory.CreateDirectory(CertDirectory);
            // The PEM text is written with a trailing newline, under the thumbprint-based name
            // from CertPath.
            File.WriteAllText(CertPath(caCert), caCert.ExportCertificatePem() + "\n");
        }
        catch (UnauthorizedAccessException ex)
        {
            Log.WriteWarningMessage(LOGTAG, "LinuxInstallAccessDenied", ex, $"Access denied when writing to {CertDirectory}.");
            // Missing write rights are kept apart from other errors: they give RequiresElevation,
            // and anything else gives Failed.
            return TrustInstallationResult.RequiresElevation;
        }
        catch (Exception ex)
        {
            Log.WriteErrorMessage(LOGTAG, "LinuxInstallFailed", ex, "Error trying to write the CA certificate: " + ex.Message);
            return TrustInstallationResult.Failed;
        }

        // The file is already on disk at this point, so a failed refresh returns Failed while the
        // file stays in the folder.
        return RefreshBundle() ? TrustInstallationResult.Success : TrustInstallationResult.Failed;
    }

    /// <inheritdoc/>
    public TrustUninstallationResult Uninstall(X509Certificate2 caCert)
    {
        var files = FindInstalled(caCert);
        if (files.Count == 0)
        {
            Log.WriteInformationMessage(LOGTAG, "LinuxNotFound", $"Certificate '{caCert.Subject}' was not found in {CertDirectory}.");
            return TrustUninstallationResult.NotFound;
        }

        try
        {
            // Files are deleted in list order. An exception stops at that file, leaving earlier
            // files deleted and later ones in place, and the refresh is not run.
            files.ForEach(File.Delete);
        }
        catch (UnauthorizedAccessException ex)
        {
            Log.WriteWarningMessage(LOGTAG, "LinuxUninstallAccessDenied", ex, $"Access denied when removing from {CertDirectory}.");
            return TrustUninstallationResult.RequiresElevation;
        }
        catch (Exception ex)
        {
            Log.WriteErrorMessage(LOGTAG, "LinuxUninstallFailed", ex, "Error trying to remove the CA certificate: " + ex.Message);
            return TrustUninstallationResult.Failed;
        }

        return RefreshBundle() ? TrustUninstallationResult.Success : TrustUninstallationResult.Failed;
    }

    /// <summary>
    /// Rebuilds the system's CA bundle from the certificate folders.
    /// </summary>
    private static bool RefreshBundle()
    {
        // Only exit code 0 counts as success; the command's output is kept only for the warning.
        var (exitCode, output) = CommandRunner.Run("update-ca-certificates");
        if (exitCode == 0)
        {
            return true;
        }

        Log.WriteWarningMessage(LOGTAG, "LinuxRefreshFailed", null, $"update-ca-certificates failed ({exitCode}): {output}");
        return false;
    }
}
