// Stand-in for the maker's extensibility library: the file system abstraction that feeds store
// their files in (Privobex.Extensibility.FileSystems.FileSystem).
using System.Buffers.Binary;
using System.ComponentModel;
using System.Reflection;
using Privobex.Documentation;
using Privobex.Extensions.FileSystems;

namespace Privobex.Extensibility.FileSystems;

/// <summary>
/// A store of files and directories addressed by '/'-separated paths relative to its root.
/// </summary>
public abstract class FileSystem : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// By default the file system's [DisplayName], or else its class name.
    /// </summary>
    public virtual RichDescription GetDescription() => new(this.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.GetType().Name);

    /// <summary>
    /// Whether two names that differ only in case name two different files.
    /// </summary>
    public abstract bool CaseSensitive { get; }

    /// <summary>
    /// Whether downloads may be redirected to an item's <see cref="FileSystemItem.PublicUrl"/>;
    /// false unless a file system with public URLs says otherwise.
    /// </summary>
    public virtual bool UsePublicUrlForDownloads => false;

    /// <summary>
    /// Returns null when the file does not exist.
    /// </summary>
    public abstract Task<Stream?> OpenReadAsync(string fileName, FileAccessHints hints = FileAccessHints.None, CancellationToken cancellationToken = default);
    /// <summary>
    /// Creates the file, or replaces it when it exists; missing directories are created.
    /// </summary>
    public abstract Task<Stream> CreateFileAsync(string fileName, FileAccessHints hints = FileAccessHints.None, CancellationToken cancellationToken = default);
    public abstract Task DeleteFileAsync(string fileName, CancellationToken cancellationToken = default);
    public abstract Task CreateDirectoryAsync(string directoryName, CancellationToken cancellationToken = default);
    public abstract Task DeleteDirectoryAsync(string directoryName, bool recursive, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when nothing exists at the path.
    /// </summary>
    public abstract Task<FileSystemItem?> GetInfoAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// The files and directories directly inside the directory; none when it does not exist.
    /// </summary>
    public abstract IAsyncEnumerable<FileSystemItem> ListContentsAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// The total size of the files in a directory (with <paramref name="recursive"/>, of its
    /// subdirectories too); null when a file's size is unknown.
    /// </summary>
    public virtual async ValueTask<long?> GetDirectoryContentSizeAsync(string path, bool recursive, CancellationToken cancellationToken = default)
    {
        long total = 0;
        await foreach (var item in this.ListContentsAsync(path, cancellationToken).ConfigureAwait(false))
        {
            var size = item.IsDirectory
                ? (recursive ? await this.GetDirectoryContentSizeAsync(path.TrimEnd('/') + "/" + item.Name, true, cancellationToken).ConfigureAwait(false) : 0)
                : item.Size;
            if (size is null)
                return null;
            total += size.Value;
        }

        return total;
    }

    public virtual async ValueTask<bool> FileExistsAsync(string fileName, CancellationToken cancellationToken = default)
    {
        var item = await this.GetInfoAsync(fileName, cancellationToken).ConfigureAwait(false);
        return item != null && !item.IsDirectory;
    }
    public virtual async ValueTask<bool> DirectoryExistsAsync(string directoryName, CancellationToken cancellationToken = default)
    {
        var item = await this.GetInfoAsync(directoryName, cancellationToken).ConfigureAwait(false);
        return item != null && item.IsDirectory;
    }

    public virtual async Task CopyFileAsync(string sourceName, string targetName, bool overwrite, CancellationToken cancellationToken = default)
    {
        if (!overwrite && await this.FileExistsAsync(targetName, cancellationToken).ConfigureAwait(false))
            throw new IOException($"File {targetName} already exists.");

        using var source = await this.OpenReadAsync(sourceName, FileAccessHints.SequentialScan, cancellationToken).ConfigureAwait(false)
            ?? throw new FileNotFoundException($"File {sourceName} was not found.", sourceName);
        using var target = await this.CreateFileAsync(targetName, FileAccessHints.SequentialScan, cancellationToken).ConfigureAwait(false);
        await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
    }
    public virtual async Task MoveFileAsync(string originalName, string newName, bool overwrite, CancellationToken cancellationToken = default)
    {
        await this.CopyFileAsync(originalName, newName, overwrite, cancellationToken).ConfigureAwait(false);
        await this.DeleteFileAsync(originalName, cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteAllBytesAsync(string fileName, byte[] data, CancellationToken cancellationToken = default)
    {
        using var stream = await this.CreateFileAsync(fileName, FileAccessHints.SequentialScan, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts an upload that may be continued by later calls. Each call's data goes to a part file
    /// next to the target; the context returned by <see cref="UploadStream.CommitAsync"/> counts
    /// the parts, and completing the upload joins them into the target file.
    /// </summary>
    public virtual async Task<UploadStream> BeginResumableUploadAsync(string fileName, CancellationToken cancellationToken = default)
    {
        return new PartUploadStream(await this.CreateFileAsync(GetPartName(fileName, 0), FileAccessHints.SequentialScan, cancellationToken).ConfigureAwait(false), 1);
    }
    public virtual async Task<UploadStream> ContinueResumableUploadAsync(string fileName, byte[] context, CancellationToken cancellationToken = default)
    {
        int parts = GetPartCount(context);
        return new PartUploadStream(await this.CreateFileAsync(GetPartName(fileName, parts), FileAccessHints.SequentialScan, cancellationToken).ConfigureAwait(false), parts + 1);
    }
    public virtual async Task CompleteResumableUploadAsync(string fileName, byte[] context, CancellationToken cancellationToken = default)
    {
        int parts = GetPartCount(context);
        using (var target = await this.CreateFileAsync(fileName, FileAccessHints.SequentialScan, cancellationToken).ConfigureAwait(false))
        {
            for (int i = 0; i < parts; i++)
            {
                using var part = await this.OpenReadAsync(GetPartName(fileName, i), FileAccessHints.SequentialScan, cancellationToken).ConfigureAwait(false)
                    ?? throw new FileNotFoundException($"Part {i} of upload {fileName} is missing.");
                await part.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            }
        }

        await this.CancelResumableUploadAsync(fileName, context, cancellationToken).ConfigureAwait(false);
    }
    public virtual async Task CancelResumableUploadAsync(string fileName, byte[] context, CancellationToken cancellationToken = default)
    {
        int parts = GetPartCount(context);
        for (int i = 0; i < parts; i++)
            await this.DeleteFileAsync(GetPartName(fileName, i), cancellationToken).ConfigureAwait(false);
    }

    public virtual void Dispose()
    {
        GC.SuppressFinalize(this);
    }
    public virtual ValueTask DisposeAsync()
    {
        this.Dispose();
        return ValueTask.CompletedTask;
    }

    private static string GetPartName(string fileName, int part) => $"{fileName}.part{part}";
    private static int GetPartCount(byte[]? context) => context is { Length: >= 4 } ? BinaryPrimitives.ReadInt32LittleEndian(context) : 0;

    private sealed class PartUploadStream(Stream part, int partCount) : UploadStream(part)
    {
        public override Task<byte[]> CommitAsync(CancellationToken cancellationToken = default)
        {
            var context = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(context, partCount);
            return Task.FromResult(context);
        }
    }
}

/// <summary>
/// A file or directory of a <see cref="FileSystem"/>.
/// </summary>
public abstract class FileSystemItem
{
    public abstract string Name { get; }
    /// <summary>
    /// Null for directories.
    /// </summary>
    public abstract long? Size { get; }
    public abstract bool IsDirectory { get; }
    /// <summary>
    /// A URL the item can be downloaded from directly, if the file system has one.
    /// </summary>
    public virtual string? PublicUrl => null;
    public abstract DateTimeOffset? LastModifyTime { get; }
}

/// <summary>
/// How a file will be used; a file system may use these to choose how it opens the file.
/// </summary>
[Flags]
public enum FileAccessHints
{
    None = 0,
    Default = None,
    RandomAccess = 1,
    SequentialScan = 2,
    Sequential = SequentialScan,
    SequentialAccess = SequentialScan,
    /// <summary>
    /// The file may be read into memory instead of streamed.
    /// </summary>
    CanUseMemory = 4,
    /// <summary>
    /// The name given (relative to the root) is the item's full name as stored, in the file system's
    /// own case.
    /// </summary>
    FullNameIsPhysicalPath = 8
}
