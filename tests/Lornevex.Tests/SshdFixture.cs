using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Lornevex.Tests;

/// <summary>
/// Runs Debian's OpenSSH server on a free loopback port, with a temporary host key and a key login
/// for the current user, and serves SFTP from the file system.
/// </summary>
public sealed class SshdFixture : IDisposable
{
    private readonly Process _sshd;

    public string Root { get; } = Directory.CreateTempSubdirectory("lornevex-sshd-").FullName;
    public int Port { get; } = FreePort();
    public string KeyFile => Path.Combine(Root, "client_key");
    public string User { get; } = Environment.UserName;

    /// <summary>The server's host key, in the format of the <c>ssh-fingerprint</c> option.</summary>
    public string Fingerprint { get; }

    public SshdFixture()
    {
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(Root, "host_key"));
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", KeyFile);
        File.Copy(KeyFile + ".pub", Path.Combine(Root, "authorized_keys"));
        Fingerprint = Run("ssh-keygen", "-l", "-E", "sha256", "-f", Path.Combine(Root, "host_key.pub")).Split(' ')[1];

        var config = Path.Combine(Root, "sshd_config");
        File.WriteAllText(config, $"""
            Port {Port}
            ListenAddress 127.0.0.1
            HostKey {Root}/host_key
            PidFile {Root}/sshd.pid
            AuthorizedKeysFile {Root}/authorized_keys
            StrictModes no
            UsePAM no
            PasswordAuthentication no
            KbdInteractiveAuthentication no
            PermitRootLogin prohibit-password
            Subsystem sftp internal-sftp

            """);
        // The privilege separation folder that Debian's sshd expects.
        Directory.CreateDirectory("/run/sshd");
        _sshd = Process.Start("/usr/sbin/sshd", ["-D", "-E", Path.Combine(Root, "sshd.log"), "-f", config]);

        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_sshd.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// A URL of a path below the fixture's root, with the login in its query.
    /// </summary>
    public string Url(string path, string fingerprint = null)
        => $"ssh://127.0.0.1:{Port}/{Root}/{path}?auth-username={User}&ssh-keyfile={Uri.EscapeDataString(KeyFile)}"
            + (fingerprint is null ? "" : "&ssh-fingerprint=" + Uri.EscapeDataString(fingerprint));

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string Run(string file, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException($"{file} failed with {process.ExitCode}");
    }

    public void Dispose()
    {
        // A session still open ends with the server.
        _sshd.Kill(entireProcessTree: true);
        _sshd.WaitForExit();
        Directory.Delete(Root, true);
    }
}

[CollectionDefinition("sshd")]
public class SshdCollection : ICollectionFixture<SshdFixture>;
