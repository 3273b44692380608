using System.Security.Cryptography.X509Certificates;

namespace Lornevex.Library.Certificates.Interface;

/// <summary>
/// Installs a CA certificate in a platform's trust store, and removes it.
/// </summary>
public interface ICATrustInstaller
{
    TrustInstallationResult Install(X509Certificate2 caCert);
    bool IsInstalled(X509Certificate2 caCert);
    TrustUninstallationResult Uninstall(X509Certificate2 caCert);
}
