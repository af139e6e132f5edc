// Stands in for Privobex.IO.SlimFileSystemInfo, SlimFileInfo and SlimDirectoryInfo from the maker's
// core library: a file or directory entry (of a disk, or inside an archive) as plain values.
namespace Privobex.IO;

public abstract class SlimFileSystemInfo(string fullName, DateTime lastWriteTimeUtc, FileAttributes attributes)
{
    /// <summary>
    /// The path as given, for example "lib/net8.0/a.dll" inside a package.
    /// </summary>
    public string FullName { get; } = fullName;
    /// <summary>
    /// The last part of the path.
    /// </summary>
    public string Name => PathEx.GetFileName(this.FullName.TrimEnd('/', '\\'))!;
    /// <summary>
    /// The path before the last part (empty for an entry at the root).
    /// </summary>
    public string DirectoryName => PathEx.GetDirectoryName(this.FullName)!;
    public DateTime LastWriteTimeUtc { get; } = lastWriteTimeUtc;
    public FileAttributes Attributes { get; } = attributes;
}

public sealed class SlimFileInfo(string fullName, DateTime lastWriteTimeUtc, long size, FileAttributes attributes) : SlimFileSystemInfo(fullName, lastWriteTimeUtc, attributes)
{
    public long Size { get; } = size;
}

public sealed class SlimDirectoryInfo(string fullName, DateTime lastWriteTimeUtc, FileAttributes attributes) : SlimFileSystemInfo(fullName, lastWriteTimeUtc, attributes | FileAttributes.Directory);
