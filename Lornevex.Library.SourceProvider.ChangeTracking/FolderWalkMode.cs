namespace Lornevex.Library.SourceProvider.ChangeTracking;

/// <summary>
/// How a folder is walked.
/// </summary>
public enum FolderWalkMode
{
    /// <summary>Only the changes below the folder are listed.</summary>
    Incremental,

    /// <summary>The folder, walked incrementally before, is listed in full.</summary>
    Reset,
}
