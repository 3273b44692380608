using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lornevex.Library.Certificates;

/// <summary>
/// The private key is kept as a separate ECDsa object, and each owner disposes it on its own.
/// </summary>
public record CACertificatePair(X509Certificate2 Certificate, ECDsa PrivateKey);
public record ServerCertificatePair(X509Certificate2 Certificate, ECDsa PrivateKey);
