using System.Security.Cryptography.X509Certificates;

namespace Lornevex.Library.Certificates.Interface;

/// <summary>
/// Installs a CA certificate in a platform's trust store, and removes it.
/// </summary>
public interface ICATrustInstaller
{
    /// <summary>
    /// Installs the CA certificate in the trust store.
    /// </summary>
    /// <param name="caCert">The CA certificate to install.</param>
    /// <returns>The result of the installation.</returns>
    TrustInstallationResult Install(X509Certificate2 caCert);

    /// <summary>
    /// Determines whether the CA certificate is in the trust store.
    /// </summary>
    /// <param name="caCert">The CA certificate to check.</param>
    /// <returns>True if installed; otherwise, false.</returns>
    bool IsInstalled(X509Certificate2 caCert);

    /// <summary>
    /// Removes the CA certificate from the trust store.
    /// </summary>
    /// <param name="caCert">The CA certificate to uninstall.</param>
    /// <returns>The result of the uninstallation.</returns>
    TrustUninstallationResult Uninstall(X509Certificate2 caCert);
}
