namespace Privobex.ProGet.Feeds;

/// <summary>
/// One repackaging recorded in a package: the package name and version it was made from, who made
/// it and when.
/// </summary>
public sealed record RepackageHistory(string FromName, string? FromVersion, string? User, DateTimeOffset? Date);
