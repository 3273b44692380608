namespace Lornevex.Library.Backend;

/// <summary>
/// One version of an object in a versioned bucket listing.
/// </summary>
/// <param name="StorageClass">The storage class, from which the caller tells whether the version is archived.</param>
internal sealed record ObjectVersion(string Key, string VersionId, DateTime LastModifiedUtc, bool IsDeleteMarker, long Size, string StorageClass);
