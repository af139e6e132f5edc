/*
 * Presents an inner file system as case-sensitive by storing any name that collides
 * case-insensitively with an existing sibling under a native name with a ".progetCS" plus counter
 * suffix. Each public operation first resolves the caller's path through ParsePathAsync. That
 * method walks the inner tree from the root one segment at a time and uses FindPartAsync to pick
 * an exact item, an exactly matching suffixed item, or a new suffixed name. The resulting
 * MappedPath holds both the caller-facing and native names, and only the native full path is
 * passed to the inner file system. Listings strip the suffix so callers see the names they used.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Privobex.Extensibility.FileSystems;

namespace Privobex.ProGet.Extensions.FileSystems;

/// <summary>
/// File system wrapper to ensure paths are always case-sensitive
/// </summary>
public class CaseSensitiveFileSystem(FileSystem inner) : WrappedFileSystem(inner)
{
    /// <summary>
    /// Resolved segments in root-to-leaf order, where the last segment describes the target.
    /// Segments after the first missing one carry neither an item nor a mangled name.
    /// </summary>
    private readonly struct MappedPath(ArraySegment<PathPart> parts)
    {
        private readonly ArraySegment<PathPart> parts = parts;

        public string TranslatedFullName => string.Join('/', this.parts.Select(p => p.Name));
        /// <summary>
        /// Uses mangled names where present: segments "a" and "A" stored as "A.progetCS1" give
        /// TranslatedFullName "a/A" but NativeFullName "a/A.progetCS1".
        /// </summary>
        public string NativeFullName => string.Join('/', this.parts.Select(p => p.NativeName));
        public string? TranslatedName => this.parts.LastOrDefault()?.Name;
        public string? NativeName => this.parts.LastOrDefault()?.NativeName;
        public FileSystemItem? Item => this.parts.LastOrDefault()?.Item;
        public bool Exists => this.Item != null;

        public MappedPath(PathPart[] parts) : this(new ArraySegment<PathPart>(parts))
        {
        }

        /// <summary>
        /// Narrows the segment over the same backing array to drop the last part; an empty path is
        /// returned as is.
        /// </summary>
        public MappedPath GetParent()
        {
            if (this.parts.Count > 0)
            {
                return new MappedPath(new ArraySegment<PathPart>(this.parts.Array!, this.parts.Offset, this.parts.Count - 1));
            }
            else
            {
                return this;
            }
        }
    }
    /// <summary>
    /// One segment: the caller's name, the native mangled name when it differs, and the inner item
    /// when one was found.
    /// </summary>
    private sealed class PathPart(string name, string? mangledName, FileSystemItem? item)
    {
        public FileSystemItem? Item { get; } = item;
        public string Name { get; } = name;
        public string? MangledName { get; } = mangledName;
        public string NativeName => this.MangledName ?? this.Name;
        public bool Exists => this.Item != null;
    }
    /// <summary>
    /// Shows an inner item under its caller-facing name while keeping RawPath, the native path, so
    /// later reads and deletes can address the inner file system without re-resolving.
    /// </summary>
    private sealed class WrappedItem : FileSystemItem
    {
        private readonly FileSystemItem item;

        public WrappedItem(FileSystemItem item, string name, string rawPath)
        {
            this.item = item;
            this.Name = name;
            this.RawPath = rawPath;
        }
        /// <summary>
        /// Requires mapped.Item to be non-null; GetInfoAsync checks this before calling.
        /// </summary>
        public WrappedItem(MappedPath mapped)
        {
            this.item = mapped.Item!;
            this.Name = mapped.TranslatedName!;
            this.RawPath = mapped.NativeFullName;
        }

        public override string Name { get; }
        public override long? Size => this.item.Size;
        public override bool IsDirectory => this.item.IsDirectory;
        public override DateTimeOffset? LastModifyTime => this.item.LastModifyTime;
        public string RawPath { get; }
    }

    /// <summary>
    /// Matches the suffix only at the end of a name and captures its counter in group 1, so
    /// "readme.progetCS2" strips to "readme" with counter "2".
    /// </summary>
    private static readonly LazyRegex NameRegex = new("\\.progetCS(?<1>\\d+)$", RegexOptions.Compiled);
    public override bool CaseSensitive => true;

    /// <summary>
    /// Returns null whenever the last segment was not found, including when a directory above it is
    /// missing.
    /// </summary>
    public override async Task<FileSystemItem?> GetInfoAsync(string path, CancellationToken cancellationToken = default)
    {
        var mapped = await this.ParsePathAsync(path, cancellationToken).ConfigureAwait(false);
        if (mapped.Item == null)
        {
            return null;
        }

        return new WrappedItem(mapped);
    }
    /// <summary>
    /// An empty name and an existing directory both give false.
    /// </summary>
    public override async ValueTask<bool> FileExistsAsync(string fileName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        var item = await this.GetInfoAsync(fileName, cancellationToken).ConfigureAwait(false);
        return item != null && !item.IsDirectory;
    }
    /// <summary>
    /// An empty name means the root, which is treated as always present.
    /// </summary>
    public override async ValueTask<bool> DirectoryExistsAsync(string directoryName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(directoryName))
        {
            return true;
        }

        var item = await this.GetInfoAsync(directoryName, cancellationToken).ConfigureAwait(false);
        return item != null && item.IsDirectory;
    }
    /// <summary>
    /// The root is listed directly; a path that does not resolve yields an empty sequence instead
    /// of an error.
    /// </summary>
    public override async IAsyncEnumerable<FileSystemItem> ListContentsAsync(string path, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var items = AsyncEnumerable.Empty<FileSystemItem>();
        if (string.IsNullOrEmpty(path))
        {
            items = FilterItems(this.InnerFileSystem.ListContentsAsync(string.Empty, cancellationToken), string.Empty, string.Empty);
        }
        else
        {
            var mapped = await this.ParsePathAsync(path, cancellationToken).ConfigureAwait(false);
            if (mapped.Exists)
            {
                items = FilterItems(this.InnerFileSystem.ListContentsAsync(mapped.NativeFullName, cancellationToken), mapped.TranslatedFullName, mapped.NativeFullName);
            }
        }

        await foreach (var item in items.ConfigureAwait(false))
        {
            yield return item;
        }
    }
    /// <summary>
    /// Does nothing if any item, file or directory, already resolves at this path. Segments below
    /// the first missing one were not listed, so they are created under their plain names.
    /// </summary>
    public override async Task CreateDirectoryAsync(string directoryName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(directoryName))
        {
            await this.InnerFileSystem.CreateDirectoryAsync(string.Empty, cancellationToken).ConfigureAwait(false);
            return;
        }

        var mapped = await this.ParsePathAsync(directoryName, cancellationToken).ConfigureAwait(false);
        if (!mapped.Exists)
        {
            await this.InnerFileSystem.CreateDirectoryAsync(mapped.NativeFullName, cancellationToken).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Items from GetInfoAsync are WrappedItem, so the native RawPath is used; the caller path is
    /// only a fallback for other item types.
    /// </summary>
    public override async Task DeleteDirectoryAsync(string directoryName, bool recursive, CancellationToken cancellationToken = default)
    {
        var directory = await this.GetInfoAsync(directoryName, cancellationToken).ConfigureAwait(false);
        if (directory != null)
        {
            await this.InnerFileSystem.DeleteDirectoryAsync(GetNativePath(directory, directoryName), recursive, cancellationToken).ConfigureAwait(false);
        }
    }
    public override async Task DeleteFileAsync(string fileName, CancellationToken cancellationToken = default)
    {
        var file = await this.GetInfoAsync(fileName, cancellationToken).ConfigureAwait(false);
        if (file != null)
        {
            await this.InnerFileSystem.DeleteFileAsync(GetNativePath(file, fileName), cancellationToken).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Source and target are resolved independently, so the target may get a new suffixed name when
    /// it differs only in case from an existing sibling. Whether the source exists is left to the
    /// inner file system.
    /// </summary>
    public override async Task CopyFileAsync(string sourceName, string targetName, bool overwrite, CancellationToken cancellationToken = default)
    {
        var sourcePath = await this.ParsePathAsync(sourceName, cancellationToken).ConfigureAwait(false);
        var targetPath = await this.ParsePathAsync(targetName, cancellationToken).ConfigureAwait(false);
        await this.InnerFileSystem.CopyFileAsync(sourcePath.NativeFullName, targetPath.NativeFullName, overwrite, cancellationToken).ConfigureAwait(false);
    }
    public override async Task MoveFileAsync(string originalName, string newName, bool overwrite, CancellationToken cancellationToken = default)
    {
        var sourcePath = await this.ParsePathAsync(originalName, cancellationToken).ConfigureAwait(false);
        var targetPath = await this.ParsePathAsync(newName, cancellationToken).ConfigureAwait(false);
        await this.InnerFileSystem.MoveFileAsync(sourcePath.NativeFullName, targetPath.NativeFullName, overwrite, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Directories are reported as missing here rather than opened.
    /// </summary>
    public override async Task<Stream?> OpenReadAsync(string fileName, FileAccessHints hints = FileAccessHints.None, CancellationToken cancellationToken = default)
    {
        var file = await this.GetInfoAsync(fileName, cancellationToken).ConfigureAwait(false);
        if (file == null || file.IsDirectory)
        {
            return null;
        }

        return await this.InnerFileSystem.OpenReadAsync(GetNativePath(file, fileName), hints, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// An exact or suffixed match reuses that native name, so the inner file system is asked to
    /// create at the existing path.
    /// </summary>
    public override async Task<Stream> CreateFileAsync(string fileName, FileAccessHints hints = FileAccessHints.None, CancellationToken cancellationToken = default)
    {
        var mapped = await this.ParsePathAsync(fileName, cancellationToken).ConfigureAwait(false);
        return await this.InnerFileSystem.CreateFileAsync(mapped.NativeFullName, hints, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Strips the suffix from each listed name for display, while RawPath is built from the native
    /// containing path and the inner item's unmodified name.
    /// </summary>
    private static async IAsyncEnumerable<FileSystemItem> FilterItems(IAsyncEnumerable<FileSystemItem> items, string containingPath, string containingNativePath)
    {
        await foreach (var item in items.ConfigureAwait(false))
        {
            var name = FormatMangledName(item.Name);
            yield return new WrappedItem(item, name, Privobex.IO.PathEx.Combine(containingNativePath, item.Name));
        }
    }

    /// <summary>
    /// Leading and trailing slashes are trimmed, and an empty path gives zero segments. Each level
    /// lists its parent by joining the native names already resolved. Listing stops at the first
    /// missing segment.
    /// </summary>
    private async ValueTask<MappedPath> ParsePathAsync(string path, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(path))
        {
            return new MappedPath(Array.Empty<PathPart>());
        }

        IAsyncEnumerable<FileSystemItem> items;
        try
        {
            items = this.InnerFileSystem.ListContentsAsync(string.Empty, cancellationToken);
        }
        catch (DirectoryNotFoundException)
        {
            items = AsyncEnumerable.Empty<FileSystemItem>();
        }
        var parts = path.Trim('/').Split('/');

        var results = new PathPart[parts.Length];
        results[0] = await FindPartAsync(items, parts[0]).ConfigureAwait(false);
        for (var i = 1; i < results.Length; i++)
        {
            if (!results[i - 1].Exists)
            {
                break;
            }

            // Native names of segments 0 through i-1 form the parent directory to list for segment
            // i.
            var nextPath = string.Join("/", results.Select(r => r.NativeName).Take(i));
            results[i] = await FindPartAsync(this.InnerFileSystem.ListContentsAsync(nextPath, cancellationToken), parts[i]).ConfigureAwait(false);
        }

        for (var i = 0; i < results.Length; i++)
        {
            // A ref is needed so that ??= writes the placeholder back into the array; filling
            // unresolved slots keeps every segment non-null.
            ref var result = ref results[i];
            result ??= new(parts[i], null, null);
        }

        return new MappedPath(results);
    }
    /// <summary>
    /// Names without the suffix are returned unchanged.
    /// </summary>
    private static string FormatMangledName(string name)
    {
        var match = NameRegex.Match(name);
        return match.Success
            ? name[..^match.Length]
            : name;
    }
    private static string GetNativePath(FileSystemItem item, string path) => item switch
    {
        WrappedItem i => i.RawPath,
        _ => path
    };

    /// <summary>
    /// Uses two passes. The first streams the listing and returns on the first exact name match,
    /// buffering every item seen before it. The second checks only the buffered items for suffixed
    /// or case-insensitive matches.
    /// </summary>
    private static async ValueTask<PathPart> FindPartAsync(IAsyncEnumerable<FileSystemItem> items, string name)
    {
        var allItems = new List<FileSystemItem>();
        await foreach (var item in items.ConfigureAwait(false))
        {
            if (item.Name == name)
            {
                return new(name, null, item);
            }

            allItems.Add(item);
        }

        // Holds the highest counter among case-insensitive collisions: -1 for none, 0 for a
        // plain-name collision. For example, with "Foo" and "foo.progetCS2" present, a request for
        // "FOO" gives m = 2 and the new name "FOO.progetCS3". A request for "foo" instead returns
        // the existing "foo.progetCS2" at the exact suffixed match.
        int m = -1;

        foreach (var item in allItems)
        {
            var match = NameRegex.Match(item.Name);
            if (match.Success)
            {
                var actualName = item.Name[..^match.Value.Length];
                if (actualName == name)
                {
                    return new(name, item.Name, item);
                }
                else if (actualName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    m = Math.Max(m, int.Parse(match.Groups[1].Value));
                }
            }
            else if (item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                m = Math.Max(m, 0);
            }
        }

        // no exact match: when the name collides case-insensitively with existing items, use an unused mangled name
        return new(
            name,
            m >= 0 ? $"{name}.progetCS{m + 1}" : null,
            null
        );
    }
}
