using Privobex.Extensibility.FileSystems;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Legacy package store configuration that only wraps a file system; feeds still saved with it
/// read their packages from <see cref="FileSystem"/>.
/// </summary>
public sealed class FileSystemPackageStore
{
    [Persistent]
    public FileSystem? FileSystem { get; set; }
}
