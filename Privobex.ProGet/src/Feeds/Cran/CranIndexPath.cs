namespace Privobex.ProGet.Feeds.Cran;

/// <summary>
/// A repository path whose PACKAGES index is mirrored in a CRAN connector's local index, with the
/// validators of its last download (ETag, Last-Modified) and when it was last fetched.
/// </summary>
internal sealed record CranIndexPath(string Path, string? ETag, DateTime? Modified, DateTime? Fetched);
