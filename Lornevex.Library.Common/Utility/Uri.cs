using System.Collections.Specialized;
using System.Text;

namespace Lornevex.Library.Utility;

/// <summary>
/// A backend URL of the form <c>scheme://[user[:password]@]host[:port]/path[?query]</c>.
/// </summary>
/// <remarks>
/// Unlike <see cref="System.Uri"/>, the path is kept as written, without its first slash, so that
/// <c>ssh://host//abs/path</c> names the absolute path <c>/abs/path</c>, and <c>ssh://host/rel</c> a
/// path relative to the login folder.
/// </remarks>
public class Uri
{
    public string Scheme { get; }
    public string Host { get; }
    /// <summary>The port, or -1 when the URL names none.</summary>
    public int Port { get; }
    public string Path { get; }
    /// <summary>The query as written, without the question mark.</summary>
    public string Query { get; }
    public string? Username { get; }
    public string? Password { get; }

    /// <summary>The query's parameters, decoded.</summary>
    public NameValueCollection QueryParameters { get; }

    public Uri(string url)
    {
        var schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd <= 0)
            throw new UriFormatException($"The URL \"{url}\" has no scheme");

        Scheme = url[..schemeEnd];
        var rest = url[(schemeEnd + 3)..];

        var queryStart = rest.IndexOf('?');
        Query = queryStart < 0 ? string.Empty : rest[(queryStart + 1)..];
        if (queryStart >= 0)
            rest = rest[..queryStart];

        var pathStart = rest.IndexOf('/');
        Path = pathStart < 0 ? string.Empty : rest[(pathStart + 1)..];
        var authority = pathStart < 0 ? rest : rest[..pathStart];

        var at = authority.LastIndexOf('@');
        if (at >= 0)
        {
            var userInfo = authority[..at].Split(':', 2);
            Username = System.Uri.UnescapeDataString(userInfo[0]);
            Password = userInfo.Length > 1 ? System.Uri.UnescapeDataString(userInfo[1]) : null;
            authority = authority[(at + 1)..];
        }

        // A port follows the last colon, unless that colon lies inside a bracketed IPv6 address.
        var colon = authority.LastIndexOf(':');
        Port = -1;
        if (colon >= 0 && colon > authority.LastIndexOf(']'))
        {
            Port = int.Parse(authority[(colon + 1)..]);
            authority = authority[..colon];
        }
        Host = authority;
        QueryParameters = ParseQuery(Query);
    }

    public Uri(string scheme, string host, string path, string? query, string? username, string? password, int port)
    {
        Scheme = scheme;
        Host = host;
        Path = path;
        Query = query ?? string.Empty;
        Username = username;
        Password = password;
        Port = port;
        QueryParameters = ParseQuery(Query);
    }

    /// <summary>
    /// Writes the parameters of a query, each name and value encoded, joined by the separator.
    /// </summary>
    public static string BuildUriQuery(NameValueCollection parameters, string separator)
        => string.Join(separator, parameters.AllKeys
            .Select(k => System.Uri.EscapeDataString(k ?? string.Empty) + "=" + System.Uri.EscapeDataString(parameters[k] ?? string.Empty)));

    private static NameValueCollection ParseQuery(string query)
    {
        var result = new NameValueCollection();
        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            result[System.Uri.UnescapeDataString(pair[0])] = pair.Length > 1 ? System.Uri.UnescapeDataString(pair[1]) : string.Empty;
        }
        return result;
    }

    public override string ToString()
    {
        var sb = new StringBuilder(Scheme).Append("://");
        if (!string.IsNullOrEmpty(Username))
        {
            sb.Append(System.Uri.EscapeDataString(Username));
            if (!string.IsNullOrEmpty(Password))
                sb.Append(':').Append(System.Uri.EscapeDataString(Password));
            sb.Append('@');
        }
        sb.Append(Host);
        if (Port > 0)
            sb.Append(':').Append(Port);
        sb.Append('/').Append(Path);
        if (!string.IsNullOrEmpty(Query))
            sb.Append('?').Append(Query);
        return sb.ToString();
    }
}
