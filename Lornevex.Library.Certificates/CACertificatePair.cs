using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lornevex.Library.Certificates;

/// <summary>
/// A CA certificate and its private key. The private key is kept as a separate ECDsa object, and each
/// owner disposes it on its own.
/// </summary>
/// <param name="Certificate">The CA certificate, without its key.</param>
/// <param name="PrivateKey">The CA's private key.</param>
public record CACertificatePair(X509Certificate2 Certificate, ECDsa PrivateKey);
