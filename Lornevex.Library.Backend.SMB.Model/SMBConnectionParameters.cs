// ReSharper disable once CheckNamespace
namespace Lornevex.Library.Backend.SMB.Model;

/// <summary>
/// Represents the connection parameters for an SMB connection.
/// </summary>
/// <param name="ServerName">The name of the SMB server.</param>
/// <param name="TransportType">The transport type used for the SMB connection.</param>
/// <param name="ShareName">The name of the SMB share.</param>
/// <param name="Path">The path to the content within the SMB share.</param>
/// <param name="AuthDomain">The authentication domain.</param>
/// <param name="AuthUser">The authentication user.</param>
/// <param name="AuthPassword">The authentication password.</param>
/// <param name="ReadBufferSize">The size of the read buffer.</param>
/// <param name="WriteBufferSize">The size of the write buffer.</param>
/// <param name="EnableSMB311Support">Indicates whether SMB 3.1.1 support is enabled.</param>
public sealed record SMBConnectionParameters(string? ServerName, SMBLibrary.SMBTransportType TransportType,
    string? ShareName, string? Path, string? AuthDomain, string? AuthUser, string? AuthPassword,
    int? ReadBufferSize, int? WriteBufferSize, bool EnableSMB311Support);
