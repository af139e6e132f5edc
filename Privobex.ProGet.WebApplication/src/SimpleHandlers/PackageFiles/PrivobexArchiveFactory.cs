/*
 * Opens a package file as an archive by probing its signature. It tries zip, then plain tar, then
 * gzip, bzip2 and xz. Each compressed format is decompressed and its content opened as tar through
 * OpenTar. Anything else throws InvalidOperationException.
 */
using System;
using SharpCompress.Archives;
using SharpCompress.Archives.Tar;
using SharpCompress.Archives.Zip;
using SharpCompress.Readers;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.Deflate;
using SharpCompress.Compressors.Xz;
using SharpCompress.Archives.GZip;
using SharpCompress.Compressors;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.PackageFiles
{
    internal static class PrivobexArchiveFactory
    {
        internal static IArchive Open(System.IO.Stream stream)
        {
            // The stream must be seekable. Each probe reads header bytes, so Position is reset
            // before every probe and before every open; without that reset, later checks would
            // read from the middle of the stream.
            if (ZipArchive.IsZipFile(stream, null))
            {
                stream.Position = 0;
                return ZipArchive.Open(stream);
            }
            stream.Position = 0;
            if (TarArchive.IsTarFile(stream))
            {
                stream.Position = 0;
                return TarArchive.Open(stream);
            }
            stream.Position = 0;
            if (GZipArchive.IsGZipFile(stream))
            {
                stream.Position = 0;
                var gzipStream = new GZipStream(stream, CompressionMode.Decompress);
                return OpenTar(gzipStream);
            }
            stream.Position = 0;
            if (BZip2Stream.IsBZip2(stream))
            {
                stream.Position = 0;
                var gzipStream = new BZip2Stream(stream, CompressionMode.Decompress, decompressConcatenated: false);
                return OpenTar(gzipStream);
            }
            stream.Position = 0;
            if (XZStream.IsXZStream(stream))
            {
                stream.Position = 0;
                var gzipStream = new XZStream(stream);
                return OpenTar(gzipStream);
            }
            else
            {
                // Only reached after every probe has failed.
                throw new InvalidOperationException("unsupported archive type");
            }

        }

        /// <summary>
        /// Copies the whole decompressed content into a temporary stream and rewinds it, so
        /// TarArchive gets a seekable stream from the start. LeaveStreamOpen = false makes
        /// disposing the archive also dispose that temporary stream.
        /// </summary>
        private static TarArchive OpenTar(System.IO.Stream stream)
        {
            var tempStream = Privobex.IO.TemporaryStream.Create();
            stream.CopyTo(tempStream);
            tempStream.Position = 0;
            return TarArchive.Open(tempStream, new ReaderOptions { LeaveStreamOpen = false });
        }
    }
}
