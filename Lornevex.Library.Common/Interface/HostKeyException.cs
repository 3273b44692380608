namespace Lornevex.Library.Interface;

/// <summary>
/// Thrown when the host key of a server is not the one that the options name.
/// </summary>
/// <param name="ReportedHostKey">The server's host key, in the format of the <c>ssh-fingerprint</c> option.</param>
public class HostKeyException(string message, string ReportedHostKey) : Exception(message)
{
    public string ReportedHostKey { get; } = ReportedHostKey;
}
