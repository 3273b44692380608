using Lornevex.Library.Common.IO;
using Lornevex.Library.Interface;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Lornevex.Library.Backend;

/// <summary>
/// A backend on an SFTP server, named by a URL <c>ssh://host[:port]/path?options</c>.
/// </summary>
/// <remarks>
/// The options are read from the URL's query and from the options dictionary, which wins:
/// <c>auth-username</c>, <c>auth-password</c> and <c>ssh-keyfile</c> log in, and <c>ssh-fingerprint</c>
/// names the host key that the server must show, as <c>SHA256:</c> and the key's unpadded Base64 hash.
/// </remarks>
public class SSHv2 : IBackend
{
    private const string FINGERPRINT_PREFIX = "SHA256:";

    private readonly string _host;
    private readonly int _port;
    private readonly string _path;
    private readonly string? _username;
    private readonly string? _password;
    private readonly string? _keyfile;
    private readonly string? _fingerprint;
    private SftpClient? _client;

    public SSHv2(string url, IDictionary<string, string> options)
    {
        var uri = new Utility.Uri(url);
        var merged = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in uri.QueryParameters.AllKeys.OfType<string>())
            merged[key] = uri.QueryParameters[key];
        foreach (var (key, value) in options)
            merged[key] = value;

        _host = uri.Host;
        _port = uri.Port > 0 ? uri.Port : 22;
        // An empty path is the login folder; a path without a trailing slash gets one, so that file names append to it.
        _path = uri.Path.Length == 0 || uri.Path.EndsWith('/') ? uri.Path : uri.Path + "/";
        _username = merged.GetValueOrDefault("auth-username") ?? uri.Username;
        _password = merged.GetValueOrDefault("auth-password") ?? uri.Password;
        _keyfile = merged.GetValueOrDefault("ssh-keyfile");
        _fingerprint = merged.GetValueOrDefault("ssh-fingerprint");
    }

    /// <summary>
    /// Lists the folder.
    /// </summary>
    /// <exception cref="FolderMissingException">The folder does not exist.</exception>
    /// <exception cref="HostKeyException">The server's host key is not the one that the options name.</exception>
    public void Test() => List();

    public void CreateFolder() => Client.CreateDirectory(_path.TrimEnd('/'));

    public IEnumerable<IFileEntry> List()
    {
        try
        {
            return Client.ListDirectory(_path.Length == 0 ? "." : _path)
                .Where(f => f.Name is not "." and not "..")
                .Select(f => new FileEntry(f.Name, f.Length, f.LastAccessTimeUtc, f.LastWriteTimeUtc, f.IsDirectory, false))
                .ToList();
        }
        catch (SftpPathNotFoundException ex)
        {
            throw new FolderMissingException($"The folder \"{_path}\" does not exist on {_host}", ex);
        }
    }

    public void Get(string remotename, Stream stream) => Client.DownloadFile(_path + remotename, stream);

    public Task PutAsync(string remotename, Stream stream, CancellationToken cancellationToken)
        => Client.UploadFileAsync(stream, _path + remotename, cancellationToken);

    public void Delete(string remotename) => Client.DeleteFile(_path + remotename);

    public void Dispose() => _client?.Dispose();

    /// <summary>
    /// The connected client; the first use connects and checks the host key.
    /// </summary>
    private SftpClient Client
    {
        get
        {
            if (_client is { IsConnected: true })
                return _client;

            var methods = new List<AuthenticationMethod>();
            if (!string.IsNullOrEmpty(_keyfile))
                methods.Add(new PrivateKeyAuthenticationMethod(_username, new PrivateKeyFile(_keyfile)));
            if (!string.IsNullOrEmpty(_password))
                methods.Add(new PasswordAuthenticationMethod(_username, _password));

            var client = new SftpClient(new ConnectionInfo(_host, _port, _username, [.. methods]));
            string? reported = null;
            client.HostKeyReceived += (_, e) =>
            {
                reported = FINGERPRINT_PREFIX + e.FingerPrintSHA256;
                e.CanTrust = string.Equals(reported, _fingerprint, StringComparison.Ordinal);
            };

            try
            {
                client.Connect();
            }
            catch (SshConnectionException) when (reported is not null && reported != _fingerprint)
            {
                client.Dispose();
                throw new HostKeyException(string.IsNullOrEmpty(_fingerprint)
                    ? $"The host key of {_host} is not known; it is {reported}"
                    : $"The host key of {_host} is {reported}, not {_fingerprint}", reported);
            }
            catch
            {
                client.Dispose();
                throw;
            }

            return _client = client;
        }
    }
}
