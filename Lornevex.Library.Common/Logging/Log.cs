namespace Lornevex.Library.Logging;

/// <summary>
/// Writes the program's log messages, one line each, to standard error.
/// </summary>
public static class Log
{
    /// <summary>
    /// Gets the log tag for a type.
    /// </summary>
    public static string LogTagFromType(Type type) => type.Name;

    /// <summary>
    /// Gets the log tag for a type.
    /// </summary>
    public static string LogTagFromType<T>() => LogTagFromType(typeof(T));

    public static void WriteVerboseMessage(string tag, string id, string message, params object?[] args)
        => Write("Verbose", tag, id, null, message, args);

    public static void WriteVerboseMessage(string tag, string id, Exception? ex, string message, params object?[] args)
        => Write("Verbose", tag, id, ex, message, args);

    public static void WriteInformationMessage(string tag, string id, string message, params object?[] args)
        => Write("Information", tag, id, null, message, args);

    public static void WriteWarningMessage(string tag, string id, Exception? ex, string message, params object?[] args)
        => Write("Warning", tag, id, ex, message, args);

    public static void WriteErrorMessage(string tag, string id, Exception? ex, string message, params object?[] args)
        => Write("Error", tag, id, ex, message, args);

    private static void Write(string level, string tag, string id, Exception? ex, string message, object?[] args)
    {
        // Messages without arguments are written as they are, so that braces in them need no escaping.
        var text = args.Length == 0 ? message : string.Format(message, args);
        Console.Error.WriteLine(ex is null ? $"{level}: [{tag}-{id}]: {text}" : $"{level}: [{tag}-{id}]: {text} ({ex.GetType().Name}: {ex.Message})");
    }
}
