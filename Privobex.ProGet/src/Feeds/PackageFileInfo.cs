using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Privobex.IO;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Base type for information about a file contained within a package.
/// </summary>
public abstract class PackageFileInfo : IDisposable
{
    /// <summary>
    /// The private constructor means only the nested entry types can derive from this class.
    /// </summary>
    private PackageFileInfo()
    {
    }

    public abstract string FullName { get; }
    public abstract long Length { get; }

    public abstract Stream Open();

    public void Dispose() => this.Dispose(true);

    /// <summary>
    /// Opens a ZIP archive entry.
    /// </summary>
    /// <param name="stream">ZIP archive stream.</param>
    /// <param name="fileName">Name of the file in the archive.</param>
    /// <returns>An entry, or <see langword="null"/> if the file does not exist, or value that needs to be disposed.</returns>
    /// <exception cref="System.ArgumentException"><paramref name="stream"/> is closed.</exception>
    public static PackageFileInfo? OpenZipEntry(Stream stream, string fileName)
    {
        // A seekable stream is read through ZipArchive, which searches the central directory. A
        // forward-only stream is scanned entry by entry with SharpZipLib instead.
        if (stream.CanSeek)
        {
            // need to dispose the ZipArchive and underlying stream in error cases
            var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            try
            {
                // Leading and trailing slashes are removed and backslashes become forward slashes,
                // so "\lib\a.dll" matches the entry "lib/a.dll" case-insensitively.
                var normalizedFileName = fileName.Trim('/', '\\').Replace('\\', '/');
                var entry = zip.Entries.FirstOrDefault(e => e.NormalizedFullName().Equals(normalizedFileName, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    // When nothing matches, the archive is disposed here. On success the returned
                    // ZipArchiveFile owns it.
                    zip.Dispose();
                    return null;
                }

                return new ZipArchiveFile(entry);
            }
            catch
            {
                zip?.Dispose();
                throw;
            }
        }
        else
        {
            // IsStreamOwner is false, so disposing the reader leaves the caller's stream open. On
            // the forward-only path the comparison is exact and case-sensitive, with no slash
            // normalization.
            var input = new ZipInputStream(stream)
            {
                IsStreamOwner = false
            };
            try
            {
                // Stopping at the first match leaves the reader positioned on that entry's data.
                // The entry then reads straight from it.
                while (input.GetNextEntry() is ZipEntry entry)
                {
                    if (entry.Name == fileName)
                        return new ZipInputStreamEntry(input, entry);
                }
            }
            catch
            {
                input.Dispose();
                throw;
            }

            // When the scan runs out without a match, input is not disposed here. Because it is
            // not the stream owner, the caller's stream stays open either way.
            return null;
        }
    }
    /// <summary>
    /// Opens a TAR archive entry.
    /// </summary>
    /// <param name="stream">TAR archive stream.</param>
    /// <param name="fileName">Name of the file in the archive.</param>
    /// <returns>An entry, or <see langword="null"/> if the file does not exist, or value that needs to be disposed.</returns>
    public static PackageFileInfo? OpenTarEntry(Stream stream, string fileName)
    {
        // The reader is left open on success because the returned entry reads its data lazily from
        // it. It is disposed only on failure or when the entry is disposed.
        var tar = new TarReader(stream, leaveOpen: true);
        try
        {
            // copyData is false, so entry data is not buffered. The DataStream is only valid until
            // the next GetNextEntry call, which is why the scan stops at the match.
            while (tar.GetNextEntry(copyData: false) is TarEntry entry)
            {
                if (entry.Name == fileName)
                    return new TarFileEntry(tar, entry);
            }
        }
        catch
        {
            tar.Dispose();
            throw;
        }

        return null;
    }
    /// <summary>
    /// Opens a GZIP-compressed TAR archive entry.
    /// </summary>
    /// <param name="stream">TAR archive stream.</param>
    /// <param name="fileName">Name of the file in the archive.</param>
    /// <returns>An entry, or <see langword="null"/> if the file does not exist, or value that needs to be disposed.</returns>
    public static PackageFileInfo? OpenTgzEntry(Stream stream, string fileName)
    {
        // The GZipStream owns the caller's stream, so disposing it closes that stream as well.
        var gzip = new GZipStream(stream, CompressionMode.Decompress);
        try
        {
            // The TAR reader opened on gzip keeps it open. On success the gzip stream stays alive
            // as long as the entry needs it.
            var entry = OpenTarEntry(gzip, fileName);
            if (entry == null)
                gzip.Dispose();
            return entry;
        }
        catch 
        {
            gzip?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Lists entries contained within a ZIP archive.
    /// </summary>
    /// <param name="stream">ZIP archive stream.</param>
    /// <returns>File and directory system info.</returns>
    /// <exception cref="ArgumentException"><paramref name="stream"/> is closed.</exception>
    public static IEnumerable<SlimFileSystemInfo> ListZipEntries(Stream stream)
    {
        if (stream.CanSeek)
        {
            // The archive is disposed only when enumeration completes or the enumerator is
            // disposed, because of the yield returns.
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            foreach (var e in zip.Entries)
            {
                // IsDirectory here is an extension method on ZipArchiveEntry, while the
                // forward-only path uses SharpZipLib's own property.
                if (e.IsDirectory())
                {
                    yield return new SlimDirectoryInfo(e.FullName, e.LastWriteTime.UtcDateTime, FileAttributes.Directory);
                }
                else
                {
                    yield return new SlimFileInfo(e.FullName, e.LastWriteTime.UtcDateTime, e.Length, FileAttributes.Normal);
                }
            }
        }
        else
        {
            using var input = new ZipInputStream(stream)
            {
                IsStreamOwner = false
            };

            while (input.GetNextEntry() is ZipEntry e)
            {
                if (e.IsDirectory)
                {
                    yield return new SlimDirectoryInfo(e.Name, e.DateTime, FileAttributes.Directory);
                }
                else
                {
                    yield return new SlimFileInfo(e.Name, e.DateTime, e.Size, FileAttributes.Normal);
                }
            }
        }
    }
    /// <summary>
    /// Lists entries contained within a TAR archive.
    /// </summary>
    /// <param name="stream">TAR archive stream.</param>
    /// <returns>File and directory entries.</returns>
    /// <exception cref="ArgumentException"><paramref name="stream"/> is closed.</exception>
    public static IEnumerable<SlimFileSystemInfo> ListTarEntries(Stream stream)
    {
        using var tar = new TarReader(stream, leaveOpen: true);
        // Without copied data, only the headers are read. Every entry type other than Directory,
        // links included, is reported as a normal file.
        while (tar.GetNextEntry(copyData: false) is TarEntry entry)
        {
            if (entry.EntryType == TarEntryType.Directory)
            {
                yield return new SlimDirectoryInfo(entry.Name, entry.ModificationTime.UtcDateTime, FileAttributes.Directory);
            }
            else
            {
                yield return new SlimFileInfo(entry.Name, entry.ModificationTime.UtcDateTime, entry.Length, FileAttributes.Normal);
            }
        }
    }
    /// <summary>
    /// Lists entries contained within a TAR-GZIP archive.
    /// </summary>
    /// <param name="stream">TAR-GZIP archive stream.</param>
    /// <returns>File and directory entries.</returns>
    /// <exception cref="ArgumentException"><paramref name="stream"/> is closed.</exception>
    public static IEnumerable<SlimFileSystemInfo> ListTgzEntries(Stream stream)
    {
        // The gzip stream is disposed, and the caller's stream with it, when the inner enumeration
        // ends or is abandoned.
        using var gzip = new GZipStream(stream, CompressionMode.Decompress);
        using var tar = ListTarEntries(gzip).GetEnumerator();
        while (tar.MoveNext())
        {
            yield return tar.Current;
        }
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    private sealed class TarFileEntry : PackageFileInfo
    {
        private readonly TarReader tarReader;
        private readonly TarEntry entry;

        private bool disposed;

        public TarFileEntry(TarReader tarReader, TarEntry entry)
        {
            this.tarReader = tarReader;
            this.entry = entry;
        }

        public override string FullName => this.entry.Name;
        public override long Length => this.entry.Length;

        /// <summary>
        /// An entry with no data, such as an empty file, returns Stream.Null instead of null.
        /// </summary>
        public override Stream Open() => this.entry.DataStream ?? Stream.Null;

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Disposing the entry disposes the TarReader it was read from. For tgz
                    // archives the gzip stream is not disposed by this call.
                    this.tarReader!.Dispose();
                }

                base.Dispose(disposing);

                this.disposed = true;
            }
        }
    }
    private sealed class ZipInputStreamEntry : PackageFileInfo
    {
        private readonly ZipInputStream zipInputStream;
        private readonly ZipEntry entry;

        private bool disposed;

        public ZipInputStreamEntry(ZipInputStream zipInputStream, ZipEntry entry)
        {
            this.zipInputStream = zipInputStream;
            this.entry = entry;
        }

        public override string FullName => this.entry.Name.Trim('/', '\\').Replace('\\', '/');
        public override long Length => this.entry.Size;

        /// <summary>
        /// This returns the shared input stream, which is positioned at this entry's data. It
        /// should be read once only, and disposing it also ends the entry.
        /// </summary>
        public override Stream Open() => this.zipInputStream;

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.zipInputStream.Dispose();
                }

                base.Dispose(disposing);

                this.disposed = true;
            }
        }
    }
    private sealed class ZipArchiveFile : PackageFileInfo
    {
        private readonly ZipArchiveEntry entry;

        private bool disposed;

        public ZipArchiveFile(ZipArchiveEntry entry)
        {
            this.entry = entry;
        }

        public override string FullName => this.entry.NormalizedFullName();
        public override long Length => this.entry.Length;

        public override Stream Open() => this.entry.Open();

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // The entry owns its whole archive, so disposing it closes the ZipArchive and
                    // the stream beneath it.
                    this.entry.Archive.Dispose();
                }

                base.Dispose(disposing);

                this.disposed = true;
            }
        }
    }
}
