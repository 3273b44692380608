namespace Lornevex.Library.Utility;

/// <summary>
/// Helpers shared by the parts of the program.
/// </summary>
public static class Utility
{
    /// <summary>
    /// Compares file names the way the client's file system does: without case on Windows, with case elsewhere.
    /// </summary>
    public static StringComparer ClientFilenameStringComparer { get; }
        = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
}
