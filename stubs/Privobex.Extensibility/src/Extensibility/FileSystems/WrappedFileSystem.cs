// Stand-in for the maker's extensibility library: a file system that passes every call on to
// another one, for subclasses to change some of them.
using Privobex.Extensions.FileSystems;

namespace Privobex.Extensibility.FileSystems;

public abstract class WrappedFileSystem(FileSystem inner) : FileSystem
{
    public FileSystem InnerFileSystem { get; } = inner;

    public override bool CaseSensitive => this.InnerFileSystem.CaseSensitive;

    public override Task<Stream?> OpenReadAsync(string fileName, FileAccessHints hints = FileAccessHints.None, CancellationToken cancellationToken = default) => this.InnerFileSystem.OpenReadAsync(fileName, hints, cancellationToken);
    public override Task<Stream> CreateFileAsync(string fileName, FileAccessHints hints = FileAccessHints.None, CancellationToken cancellationToken = default) => this.InnerFileSystem.CreateFileAsync(fileName, hints, cancellationToken);
    public override Task DeleteFileAsync(string fileName, CancellationToken cancellationToken = default) => this.InnerFileSystem.DeleteFileAsync(fileName, cancellationToken);
    public override Task CreateDirectoryAsync(string directoryName, CancellationToken cancellationToken = default) => this.InnerFileSystem.CreateDirectoryAsync(directoryName, cancellationToken);
    public override Task DeleteDirectoryAsync(string directoryName, bool recursive, CancellationToken cancellationToken = default) => this.InnerFileSystem.DeleteDirectoryAsync(directoryName, recursive, cancellationToken);
    public override Task<FileSystemItem?> GetInfoAsync(string path, CancellationToken cancellationToken = default) => this.InnerFileSystem.GetInfoAsync(path, cancellationToken);
    public override IAsyncEnumerable<FileSystemItem> ListContentsAsync(string path, CancellationToken cancellationToken = default) => this.InnerFileSystem.ListContentsAsync(path, cancellationToken);
    public override ValueTask<bool> FileExistsAsync(string fileName, CancellationToken cancellationToken = default) => this.InnerFileSystem.FileExistsAsync(fileName, cancellationToken);
    public override ValueTask<bool> DirectoryExistsAsync(string directoryName, CancellationToken cancellationToken = default) => this.InnerFileSystem.DirectoryExistsAsync(directoryName, cancellationToken);
    public override Task CopyFileAsync(string sourceName, string targetName, bool overwrite, CancellationToken cancellationToken = default) => this.InnerFileSystem.CopyFileAsync(sourceName, targetName, overwrite, cancellationToken);
    public override Task MoveFileAsync(string originalName, string newName, bool overwrite, CancellationToken cancellationToken = default) => this.InnerFileSystem.MoveFileAsync(originalName, newName, overwrite, cancellationToken);
    public override Task<UploadStream> BeginResumableUploadAsync(string fileName, CancellationToken cancellationToken = default) => this.InnerFileSystem.BeginResumableUploadAsync(fileName, cancellationToken);
    public override Task<UploadStream> ContinueResumableUploadAsync(string fileName, byte[] context, CancellationToken cancellationToken = default) => this.InnerFileSystem.ContinueResumableUploadAsync(fileName, context, cancellationToken);
    public override Task CompleteResumableUploadAsync(string fileName, byte[] context, CancellationToken cancellationToken = default) => this.InnerFileSystem.CompleteResumableUploadAsync(fileName, context, cancellationToken);
    public override Task CancelResumableUploadAsync(string fileName, byte[] context, CancellationToken cancellationToken = default) => this.InnerFileSystem.CancelResumableUploadAsync(fileName, context, cancellationToken);

    public override void Dispose()
    {
        this.InnerFileSystem.Dispose();
        base.Dispose();
    }
}
