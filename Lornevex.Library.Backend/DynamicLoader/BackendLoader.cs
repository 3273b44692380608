using Lornevex.Library.Backend;
using Lornevex.Library.Interface;

namespace Lornevex.Library.DynamicLoader;

/// <summary>
/// Creates the backend that a URL's scheme names.
/// </summary>
public static class BackendLoader
{
    public static IBackend GetBackend(string url, IDictionary<string, string> options)
        => new Utility.Uri(url).Scheme.ToLowerInvariant() switch
        {
            "ssh" => new SSHv2(url, options),
            var scheme => throw new NotSupportedException($"No backend serves the scheme \"{scheme}\""),
        };
}
