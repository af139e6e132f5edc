using System.ComponentModel;
using System.Runtime.CompilerServices;
using Privobex.Extensibility.FileSystems;

namespace Privobex.ProGet.Extensions.FileSystems;

/// <summary>
/// File system on a local or network directory: "a/b.txt" is the file b.txt in the folder a under
/// <see cref="RootDirectory"/>.
/// </summary>
[DisplayName("Disk Path")]
[Description("Stores files in a directory on this server or on a network share.")]
public sealed class DirectoryFileSystem(string rootDirectory) : FileSystem
{
    public string RootDirectory { get; } = rootDirectory;

    /// <summary>
    /// Follows the operating system: names differ by case on Linux but not on Windows or macOS.
    /// </summary>
    public override bool CaseSensitive => !OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS();

    public override Task<Stream?> OpenReadAsync(string fileName, FileAccessHints hints = FileAccessHints.None, CancellationToken cancellationToken = default)
    {
        var path = this.GetFullPath(fileName, hints);
        if (!File.Exists(path))
            return Task.FromResult<Stream?>(null);

        // FileShare.Delete lets another caller delete or replace the file while this stream is
        // still open for reading.
        return Task.FromResult<Stream?>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, GetOptions(hints)));
    }
    public override Task<Stream> CreateFileAsync(string fileName, FileAccessHints hints = FileAccessHints.None, CancellationToken cancellationToken = default)
    {
        var path = this.GetFullPath(fileName, hints);
        // Creates missing parent folders so nested names work on first write. FileMode.Create
        // truncates an existing file, and FileShare.None keeps others out until the stream is
        // disposed.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return Task.FromResult<Stream>(new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, GetOptions(hints)));
    }
    public override Task DeleteFileAsync(string fileName, CancellationToken cancellationToken = default)
    {
        // A missing file is not an error here.
        File.Delete(this.GetFullPath(fileName));
        return Task.CompletedTask;
    }
    public override Task CreateDirectoryAsync(string directoryName, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(this.GetFullPath(directoryName));
        return Task.CompletedTask;
    }
    public override Task DeleteDirectoryAsync(string directoryName, bool recursive, CancellationToken cancellationToken = default)
    {
        var path = this.GetFullPath(directoryName);
        // A missing directory is not an error. Without recursive, a non-empty directory makes
        // Directory.Delete throw.
        if (Directory.Exists(path))
            Directory.Delete(path, recursive);
        return Task.CompletedTask;
    }
    public override Task<FileSystemItem?> GetInfoAsync(string path, CancellationToken cancellationToken = default)
    {
        var fullPath = this.GetFullPath(path);
        // Files are checked before directories, so a path that is neither gives null.
        FileSystemInfo? info = File.Exists(fullPath) ? new FileInfo(fullPath) : Directory.Exists(fullPath) ? new DirectoryInfo(fullPath) : null;
        return Task.FromResult<FileSystemItem?>(info is null ? null : new Item(info));
    }
    public override async IAsyncEnumerable<FileSystemItem> ListContentsAsync(string path, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Lists only the direct children. A missing directory yields nothing instead of throwing.
        var directory = new DirectoryInfo(this.GetFullPath(path));
        if (!directory.Exists)
            yield break;

        foreach (var info in directory.EnumerateFileSystemInfos())
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return new Item(info);
        }

        // The listing runs synchronously. This await only keeps the method an async iterator.
        await Task.CompletedTask.ConfigureAwait(false);
    }
    public override Task CopyFileAsync(string sourceName, string targetName, bool overwrite, CancellationToken cancellationToken = default)
    {
        var target = this.GetFullPath(targetName);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(this.GetFullPath(sourceName), target, overwrite);
        return Task.CompletedTask;
    }
    public override Task MoveFileAsync(string originalName, string newName, bool overwrite, CancellationToken cancellationToken = default)
    {
        var target = this.GetFullPath(newName);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Move(this.GetFullPath(originalName), target, overwrite);
        return Task.CompletedTask;
    }

    private string GetFullPath(string name, FileAccessHints hints = FileAccessHints.None)
    {
        // Leading separators are stripped because Path.Combine would return a rooted second
        // argument unchanged. For example, "/a/b.txt" becomes RootDirectory + "a" + separator +
        // "b.txt". A null or empty name gives the root itself.
        return Path.Combine(this.RootDirectory, (name ?? string.Empty).TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar));
    }

    private static FileOptions GetOptions(FileAccessHints hints)
    {
        // When both hints are set, RandomAccess wins over SequentialScan.
        var options = FileOptions.Asynchronous;
        if (hints.HasFlag(FileAccessHints.RandomAccess))
            options |= FileOptions.RandomAccess;
        else if (hints.HasFlag(FileAccessHints.SequentialScan))
            options |= FileOptions.SequentialScan;
        return options;
    }

    private sealed class Item(FileSystemInfo info) : FileSystemItem
    {
        public override string Name => info.Name;
        /// <summary>
        /// Directories report no size.
        /// </summary>
        public override long? Size => info is FileInfo f ? f.Length : null;
        public override bool IsDirectory => info is DirectoryInfo;
        public override DateTimeOffset? LastModifyTime => info.LastWriteTimeUtc;
    }
}
