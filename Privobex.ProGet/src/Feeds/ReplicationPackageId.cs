#nullable enable

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Names a package (or one of its files) as replication and the package file pages pass it
/// around: group, name, version and, when a version has several files, the file type.
/// </summary>
public sealed record ReplicationPackageId(string? Group, string Name, string Version, string? FileType = null);
