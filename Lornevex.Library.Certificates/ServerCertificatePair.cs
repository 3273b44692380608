using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lornevex.Library.Certificates;

/// <summary>
/// A server certificate and its private key, kept as a separate ECDsa object.
/// </summary>
/// <param name="Certificate">The server certificate, without its key.</param>
/// <param name="PrivateKey">The server certificate's private key.</param>
public record ServerCertificatePair(X509Certificate2 Certificate, ECDsa PrivateKey);
