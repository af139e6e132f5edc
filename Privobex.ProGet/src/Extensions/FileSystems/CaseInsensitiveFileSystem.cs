/*
 * Wraps an inner file system so that paths are matched without regard to letter case. A lookup
 * first asks the inner system for the lower-cased path. If that finds nothing, it walks the path
 * one segment at a time, using ListItemsInternalAsync and DirectoryLister to match each segment
 * case-insensitively. GetBestMatch or GetAmbiguousMatchAsync then picks one item from the case
 * variants found. Newly created names are lower-cased so that later direct probes find them, and
 * CreateFileAsync first removes other case variants of the file. Listings group entries whose
 * names differ only in case and return one entry per group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex;
using Privobex.Extensibility.FileSystems;
using Privobex.Extensions.FileSystems;
using Privobex.IO;

namespace Privobex.ProGet.Extensions.FileSystems
{
    /// <summary>
    /// Wraps an existing file system which may be case-sensitive and provides case insensitive 
    /// read access to the file system.
    /// </summary>
    public class CaseInsensitiveFileSystem : WrappedFileSystem
    {
        public CaseInsensitiveFileSystem(FileSystem inner)
            : base(inner)
        {
        }

        /// <summary>
        /// Reports to callers that this wrapper ignores case, whatever the inner system does.
        /// </summary>
        public override bool CaseSensitive => false;

        public override async Task<Stream> OpenReadAsync(string fileName, FileAccessHints hints = FileAccessHints.None, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException(nameof(fileName));

            var lowerName = fileName.ToLowerInvariant();
            // The listing of case variants is deferred, so the parent directory is only scanned
            // when the lower-cased probe in GetCurrentAsync fails. The Lazy uses no locking
            // because it is only touched sequentially inside this one call.
            var allMatches = new Lazy<Task<List<ItemWithFullPath>>>(() => this.GetAllMatchesAsync(fileName), LazyThreadSafetyMode.None);

            // Resolves the requested name to an actual path on the inner system, or null when no
            // case variant exists.
            var current = await GetCurrentAsync(fileName, lowerName, allMatches).ConfigureAwait(false);
            if (current == null)
                throw new FileNotFoundException();

            // Opens the file by its real, case-exact path rather than by the caller's spelling.
            return await this.InnerFileSystem.OpenReadAsync(current.FullPath, hints, cancellationToken).ConfigureAwait(false);
        }
        public override async Task<Stream> CreateFileAsync(string fileName, FileAccessHints hints = FileAccessHints.None, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException(nameof(fileName));

            var lowerName = fileName.ToLowerInvariant();
            var allMatches = new Lazy<Task<List<ItemWithFullPath>>>(() => this.GetAllMatchesAsync(fileName), LazyThreadSafetyMode.None);

            var current = await GetCurrentAsync(fileName, lowerName, allMatches).ConfigureAwait(false);
            // Reading Value here forces the parent listing even when the quick probe succeeded.
            // ItemWithFullPath does not override equality, so the comparison is by reference and
            // only the same object that was chosen as current is kept out of the deletion list.
            var stale = (await allMatches.Value.ConfigureAwait(false)).Where(i => i != current).ToList();
            foreach (var i in stale)
            {
                // Each remaining file whose name differs only in case is removed from the inner
                // system before the new file is written.
                await this.InnerFileSystem.DeleteFileAsync(i.FullPath, cancellationToken).ConfigureAwait(false);
            }

            // The new file is created under the lower-cased path, which is the spelling the quick
            // probes try first.
            return await this.InnerFileSystem.CreateFileAsync(lowerName, hints, cancellationToken).ConfigureAwait(false);
        }
        public override async Task CreateDirectoryAsync(string directoryName, CancellationToken cancellationToken = default)
        {
            // need to check dirExistence here, since there might be a case-mismatch issue
            var exists = await this.DirectoryExistsAsync(directoryName, cancellationToken);
            // Any case variant counts as existing. An empty name is treated as the root and also
            // returns early.
            if (exists)
                return;

            // The whole path is lower-cased, so "Pkgs/New" is created on the inner system as
            // "pkgs/new".
            await this.InnerFileSystem.CreateDirectoryAsync(directoryName.ToLowerInvariant(), cancellationToken).ConfigureAwait(false);
        }
        public override async Task DeleteDirectoryAsync(string directoryName, bool recursive, CancellationToken cancellationToken = default)
        {
            // An empty name refers to the root, and the root is not deleted here.
            if (string.IsNullOrEmpty(directoryName))
                return;

            var parentPath = PathEx.GetDirectoryName(directoryName);
            var dirName = PathEx.GetFileName(directoryName);

            // The matches are collected into a list before any deletion, so the inner listing is
            // not enumerated while it changes. Because ListItemsInternalAsync follows every parent
            // whose name matches in any case, directories under several case-variant parents can
            // all be deleted.
            var matches = await this.ListItemsInternalAsync(parentPath, cancellationToken)
                .Where(i => i.Item.IsDirectory && i.Item.Name.Equals(dirName, StringComparison.OrdinalIgnoreCase))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            foreach (var dir in matches)
            {
                await this.InnerFileSystem.DeleteDirectoryAsync(dir.FullPath, recursive, cancellationToken).ConfigureAwait(false);
            }
        }

        public override async Task<FileSystemItem> GetInfoAsync(string path, CancellationToken cancellationToken = default)
        {
            // The root or an empty path needs no case resolution and is passed straight through.
            if (string.IsNullOrEmpty(path))
                return await this.InnerFileSystem.GetInfoAsync(path, cancellationToken).ConfigureAwait(false);

            // optimization: try exact match first
            try
            {
                // Any exception from the probe is swallowed, so a missing or unreadable
                // lower-cased path simply falls through to the listing scan.
                var current = await this.InnerFileSystem.GetInfoAsync(path.ToLowerInvariant(), cancellationToken).ConfigureAwait(false);
                if (current != null)
                    return current;
            }
            catch
            {
            }

            var parentPath = PathEx.GetDirectoryName(path);
            var all = await this.ListItemsInternalAsync(parentPath, cancellationToken).ToListAsync(cancellationToken).ConfigureAwait(false);

            // Returns null when no entry in the parent directory matches the last segment in any
            // case.
            return GetBestMatch(all, path)?.Item;
        }

        public override async ValueTask<bool> FileExistsAsync(string fileName, CancellationToken cancellationToken = default)
        {
            // An empty name never counts as a file.
            if (string.IsNullOrEmpty(fileName))
                return false;

            var match = await this.GetFileInfoAsync(fileName, cancellationToken).ConfigureAwait(false);
            return match != null;
        }
        public override async ValueTask<bool> DirectoryExistsAsync(string directoryName, CancellationToken cancellationToken = default)
        {
            // An empty name is the root, which is treated as always existing.
            if (string.IsNullOrEmpty(directoryName))
                return true;

            var match = await this.GetDirectoryInfoAsync(directoryName, cancellationToken).ConfigureAwait(false);
            return match != null;
        }
        public override async Task CopyFileAsync(string sourceName, string targetName, bool overwrite, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(sourceName))
                throw new ArgumentNullException(nameof(sourceName));
            if (string.IsNullOrEmpty(targetName))
                throw new ArgumentNullException(nameof(targetName));

            var srcFile = await this.GetFileInfoAsync(sourceName, cancellationToken).ConfigureAwait(false);
            if (srcFile == null)
                throw new FileNotFoundException();

            // If the target already exists in some case, the copy goes to that real path.
            // Otherwise it goes to the lower-cased name. The overwrite flag is left for the inner
            // system to enforce.
            var fileToOverwrite = await this.GetFileInfoAsync(targetName, cancellationToken).ConfigureAwait(false);

            await this.InnerFileSystem.CopyFileAsync(
                srcFile.FullPath,
                fileToOverwrite?.FullPath ?? targetName.ToLowerInvariant(),
                overwrite,
                cancellationToken
            ).ConfigureAwait(false);
        }
        public override async Task DeleteFileAsync(string fileName, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(fileName))
                return;

            var parentDir = PathEx.GetDirectoryName(fileName);
            var name = PathEx.GetFileName(fileName);

            // Every file whose name matches in any case is deleted, so no differently cased
            // leftover survives.
            var matches = await this.ListItemsInternalAsync(parentDir, cancellationToken)
                .Where(i => !i.Item.IsDirectory && i.Item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            foreach (var file in matches)
            {
                await this.InnerFileSystem.DeleteFileAsync(file.FullPath, cancellationToken).ConfigureAwait(false);
            }
        }
        public override async Task MoveFileAsync(string originalName, string newName, bool overwrite, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(originalName))
                throw new ArgumentNullException(nameof(originalName));
            if (string.IsNullOrEmpty(newName))
                throw new ArgumentNullException(nameof(newName));

            var srcFile = await this.GetFileInfoAsync(originalName, cancellationToken).ConfigureAwait(false);
            if (srcFile == null)
                throw new FileNotFoundException();

            // The existence check is done case-insensitively here. Otherwise a target spelled
            // "Foo.txt" would be missed by the inner system when it checks "foo.txt".
            if (!overwrite && await this.FileExistsAsync(newName, cancellationToken).ConfigureAwait(false))
                throw new IOException($"Move failed. {newName} already exists.");

            // The source is moved by its real path, and the destination is written under the
            // lower-cased name.
            await this.InnerFileSystem.MoveFileAsync(srcFile.FullPath, newName.ToLowerInvariant(), overwrite, cancellationToken).ConfigureAwait(false);
        }

        public override async IAsyncEnumerable<FileSystemItem> ListContentsAsync(string path, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Entries whose names differ only in case are grouped together, so each group yields
            // at most one item.
            await foreach (var item in this.ListItemsInternalAsync(path, cancellationToken).GroupBy(i => i.Item.Name, StringComparer.OrdinalIgnoreCase).ConfigureAwait(false))
            {
                // there can only be one "real" item in the conceptual path
                var match = await GetAmbiguousMatchAsync(item.Select(i => i.Item).ToAsyncEnumerable(), cancellationToken).ConfigureAwait(false);
                if (match != null)
                    yield return match;
            }
        }

        /// <summary>
        /// Upload names are lower-cased, with null passed on as null, before reaching the wrapped
        /// implementation. This keeps them consistent with the names CreateFileAsync produces.
        /// </summary>
        public override Task<UploadStream> BeginResumableUploadAsync(string fileName, CancellationToken cancellationToken = default)
            => base.BeginResumableUploadAsync(fileName?.ToLowerInvariant(), cancellationToken);
        public override Task<UploadStream> ContinueResumableUploadAsync(string fileName, byte[] context, CancellationToken cancellationToken = default)
            => base.ContinueResumableUploadAsync(fileName?.ToLowerInvariant(), context, cancellationToken);
        public override Task CompleteResumableUploadAsync(string fileName, byte[] context, CancellationToken cancellationToken = default)
            => base.CompleteResumableUploadAsync(fileName?.ToLowerInvariant(), context, cancellationToken);
        public override Task CancelResumableUploadAsync(string fileName, byte[] context, CancellationToken cancellationToken = default)
            => base.CancelResumableUploadAsync(fileName?.ToLowerInvariant(), context, cancellationToken);

        private async Task<ItemWithFullPath> GetDirectoryInfoAsync(string directoryName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(directoryName))
            {
                // The root is described by the inner system's own info, paired with an empty full
                // path.
                var root = await this.InnerFileSystem.GetInfoAsync(directoryName, cancellationToken).ConfigureAwait(false);
                return new ItemWithFullPath(root, string.Empty);
            }
            var lowerName = directoryName.ToLowerInvariant();

            // quick test
            try
            {
                var exactMatch = await this.InnerFileSystem.GetInfoAsync(lowerName, cancellationToken).ConfigureAwait(false);
                // A lower-cased hit that turns out to be a file is ignored, and the search falls
                // back to a directory-only listing.
                if (exactMatch != null && exactMatch.IsDirectory)
                    return new ItemWithFullPath(exactMatch, lowerName);
            }
            catch
            {
            }

            var parentPath = PathEx.GetDirectoryName(directoryName);
            var all = await this.ListItemsInternalAsync(parentPath, cancellationToken).ToListAsync(cancellationToken).ConfigureAwait(false);

            return GetBestMatch(all, directoryName, dirsOnly: true);
        }
        private async Task<ItemWithFullPath> GetFileInfoAsync(string fileName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;
            var lowerName = fileName.ToLowerInvariant();

            // quick test
            try
            {
                var exactMatch = await this.InnerFileSystem.GetInfoAsync(lowerName, cancellationToken).ConfigureAwait(false);
                // A lower-cased hit that is a directory is rejected, so only files are returned
                // from here.
                if (exactMatch != null && !exactMatch.IsDirectory)
                    return new ItemWithFullPath(exactMatch, lowerName);
            }
            catch
            {
            }

            var parentPath = PathEx.GetDirectoryName(fileName);
            var all = await this.ListItemsInternalAsync(parentPath, cancellationToken).ToListAsync(cancellationToken).ConfigureAwait(false);

            return GetBestMatch(all, fileName, filesOnly: true);
        }

        /// <summary>
        /// Decides which item should the file represent if there are multiple conflicting items.
        /// </summary>
        /// <param name="items">List of conflicting items.</param>
        /// <returns>The item that should be used as the file.</returns>
        internal static async Task<FileSystemItem> GetAmbiguousMatchAsync(IAsyncEnumerable<FileSystemItem> items, CancellationToken cancellationToken)
        {
            // Picks one item from names that are equal ignoring case, in this order: a lone item,
            // an item spelled entirely in lower case, the newest file when every file has a
            // timestamp, the first file, then the first directory. Empty input makes First throw,
            // so callers pass non-empty groups.
            var all = await items.ToListAsync(cancellationToken).ConfigureAwait(false);
            if (all.Count == 1)
                return all[0];

            var lowerName = all.First().Name.ToLowerInvariant();
            // Every item shares the same lower-cased name, so this finds the all-lower-case
            // spelling if one is present.
            var matchingName = all.FirstOrDefault(i => i.Name == lowerName);
            if (matchingName != null)
                return matchingName;

            var files = all.Where(i => !i.IsDirectory).ToList();
            if (files.Count > 0)
            {
                if (files.All(i => i.LastModifyTime != null))
                {
                    // This keeps the newest file, and on a tie it keeps the earlier one. For
                    // example, "Foo.txt" at time 10 and "FOO.TXT" at time 20 give "FOO.TXT".
                    return files.Aggregate((a, b) => a.LastModifyTime >= b.LastModifyTime ? a : b);
                }
                else
                {
                    return files.FirstOrDefault();
                }
            }
            else
            {
                var directories = all.Where(i => i.IsDirectory).ToList();
                if (directories.Count > 0)
                {
                    return directories.FirstOrDefault();
                }
            }

            return null;
        }

        /// <summary>
        /// Candidates are first narrowed to entries whose last segment matches the name in any
        /// case. The order of preference is an entry whose full path is the lower-cased path, then
        /// the newest file, then an entry whose path has the caller's exact spelling, then the
        /// first entry.
        /// </summary>
        private static ItemWithFullPath GetBestMatch(IEnumerable<ItemWithFullPath> items, string name, bool filesOnly = false, bool dirsOnly = false)
        {
            var nameWithoutPath = PathEx.GetFileName(name);
            var itemsToSearch = items.Where(i => i.Item.Name.Equals(nameWithoutPath, StringComparison.OrdinalIgnoreCase)).ToList();
            if (itemsToSearch.Count == 0)
                return null;

            // The path is made canonical with '/' and stripped of outer slashes so it can equal
            // FullPath values, which are built without a leading slash. For example,
            // "/Foo/Bar.txt" becomes "Foo/Bar.txt", and its lower-cased form is "foo/bar.txt".
            var normalName = PathEx.MakeCanonical(name, '/').Trim('/');
            var lowerNormalName = normalName.ToLowerInvariant();
            var current = itemsToSearch.FirstOrDefault(i => i.FullPath == lowerNormalName);  // returns lower-case, normal name, e.g. myfile.zip if it exists
            if (current != null)
                return current;

            ItemWithFullPath SelectAmbiguousMatch(IEnumerable<ItemWithFullPath> itemsToSearch)
            {
                return itemsToSearch.FirstOrDefault(i => i.FullPath == normalName)  // returns normal name, "foo/bar.exe" if the file was accessed as such, even if foo/Bar.exe exists
                    ?? itemsToSearch.FirstOrDefault();  // just something that matches, whatever the first is
            }

            // Files take priority over directories unless dirsOnly is set. With filesOnly set and
            // no files found, the directory branch is skipped as well and null is returned.
            var files = itemsToSearch.Where(i => !i.Item.IsDirectory).ToList();

            if (!dirsOnly)
            {
                if (filesOnly || files.Count > 0)
                {
                    // The newest-file rule needs every candidate file to have a timestamp. If any
                    // timestamp is missing, the choice falls back to exact spelling and then to
                    // the first entry.
                    if (files.Count > 0 && files.All(i => i.Item.LastModifyTime != null))
                    {
                        return files.Aggregate((a, b) => a.Item.LastModifyTime >= b.Item.LastModifyTime ? a : b);
                    }

                    return SelectAmbiguousMatch(files);
                }
            }

            if (!filesOnly)
            {
                var directories = itemsToSearch.Where(i => i.Item.IsDirectory).ToList();
                if (directories.Count > 0)
                {
                    return SelectAmbiguousMatch(directories);
                }
            }

            return null;
        }

        private async IAsyncEnumerable<ItemWithFullPath> ListItemsInternalAsync(string path, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The root listing is only started when it is enumerated below, and each branch
            // enumerates it afresh.
            var rootItems = this.InnerFileSystem.ListContentsAsync(string.Empty, cancellationToken);
            // A null path, or one made only of slashes, is the root, and its entries use the bare
            // name as their full path.
            if (string.IsNullOrEmpty(path?.Trim('/', '\\')))
            {
                await foreach (var item in rootItems.ConfigureAwait(false))
                    yield return new ItemWithFullPath(item, item.Name);
            }
            else
            {
                var pathParts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                var subPaths = pathParts.Skip(1).ToArray();

                // Files can match the first segment too, but DirectoryLister drops them because
                // they cannot be descended into.
                var matchingItems = rootItems.Where(i => i.Name.Equals(pathParts[0], StringComparison.OrdinalIgnoreCase));

                await foreach (var item in matchingItems.ConfigureAwait(false))
                {
                    // Every root entry matching the first segment in any case is walked, so "A/b"
                    // and "a/b" can both contribute items.
                    var lister = new DirectoryLister(item);
                    await foreach (var subItem in lister.ListItemsRecursiveAsync(this, subPaths, cancellationToken).ConfigureAwait(false))
                        yield return subItem;
                }
            }
        }
        private async Task<ItemWithFullPath> GetCurrentAsync(string fileName, string lowerName, Lazy<Task<List<ItemWithFullPath>>> allMatches)
        {
            // optimization: try exact match first
            if (!allMatches.IsValueCreated)
            {
                try
                {
                    // This probe does not check whether the hit is a directory, and it runs
                    // without a cancellation token.
                    var exactMatch = await this.InnerFileSystem.GetInfoAsync(lowerName).ConfigureAwait(false);
                    if (exactMatch != null)
                        return new ItemWithFullPath(exactMatch, lowerName);
                }
                catch
                {
                }
            }

            var all = await allMatches.Value.ConfigureAwait(false);
            // Falls back to the case-insensitive listing and accepts only files.
            return GetBestMatch(all, fileName, filesOnly: true);
        }
        private async Task<List<ItemWithFullPath>> GetAllMatchesAsync(string fileName)
        {
            var parentDir = PathEx.GetDirectoryName(fileName);
            var name = PathEx.GetFileName(fileName);

            // Runs with no cancellation token, because the Lazy factory that calls it receives
            // none. Only files whose last segment matches the name in any case are kept.
            var matches = await this.ListItemsInternalAsync(parentDir, default)
                .Where(i => !i.Item.IsDirectory && i.Item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                .ToListAsync()
                .ConfigureAwait(false);
            return matches;
        }

        /// <summary>
        /// Helper class represending the name of a file or directory with the full,
        /// file-system-specific path to it on the inner (case-sensitive) file system.
        /// </summary>
        private sealed class ItemWithFullPath
        {
            public ItemWithFullPath(FileSystemItem item, string fullPath)
            {
                this.Item = item;
                this.FullPath = fullPath;
            }
            public FileSystemItem Item { get; }
            public string FullPath { get; }
        }
        /// <summary>
        /// Each node is one directory reached while descending a path, and its Parent chain records
        /// the real-cased route back to the root.
        /// </summary>
        private sealed class DirectoryLister
        {
            public DirectoryLister(FileSystemItem item, DirectoryLister parent = null)
            {
                this.Item = item;
                this.Parent = parent;
            }

            public DirectoryLister Parent { get; }
            public string Name => this.Item.Name;
            public FileSystemItem Item { get; }

            /// <summary>
            /// The remaining path segments are consumed one per level. Listing "a/b/c" starts from
            /// the root entry "A" with remainder ["b","c"], descends into "B" and then "C", and at
            /// the empty remainder yields items such as "A/B/C/x".
            /// </summary>
            public async IAsyncEnumerable<ItemWithFullPath> ListItemsRecursiveAsync(CaseInsensitiveFileSystem fs, string[] remainder, [EnumeratorCancellation] CancellationToken cancellationToken)
            {
                // A matched entry that is a file ends this branch with no results.
                if (!this.Item.IsDirectory)
                    yield break;

                var fullPath = this.GetFullPath();

                if (remainder.Length == 0)
                {
                    await foreach (var item in fs.InnerFileSystem.ListContentsAsync(fullPath, cancellationToken).ConfigureAwait(false))
                        yield return new ItemWithFullPath(item, PathEx.Combine('/', fullPath, item.Name));
                }
                else
                {
                    var matchingItems = fs.InnerFileSystem.ListContentsAsync(fullPath, cancellationToken)
                        .Where(p => p.Name.Equals(remainder[0], StringComparison.OrdinalIgnoreCase));

                    var subPaths = remainder.Skip(1).ToArray();

                    await foreach (var item in matchingItems.ConfigureAwait(false))
                    {
                        // Files that share the next segment's name are skipped, because only
                        // directories can hold the rest of the path.
                        if (!item.IsDirectory)
                            continue;

                        var subLister = new DirectoryLister(item, this);
                        await foreach (var subItem in subLister.ListItemsRecursiveAsync(fs, subPaths, cancellationToken).ConfigureAwait(false))
                            yield return subItem;
                    }
                }
            }

            /// <summary>
            /// Walks from this node up through its parents, collecting names, then reverses them. A
            /// node "C" under "B" under "A" collects ["C","B","A"] and returns "A/B/C".
            /// </summary>
            private string GetFullPath()
            {
                var paths = new List<string>();
                var current = this;
                while (current != null)
                {
                    paths.Add(current.Name);
                    current = current.Parent;
                }

                paths.Reverse();

                return string.Join("/", paths);
            }
        }
    }
}
