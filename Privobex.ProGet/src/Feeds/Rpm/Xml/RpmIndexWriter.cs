/*
 * Base class for the repodata index writers. The constructor opens an XmlWriter on a temporary
 * stream and writes the root element with a placeholder packages="0" and padding.
 * WriteLocalPackage and WriteRemotePackage hand each package to the subclass and count it.
 * ComputeHashes closes the XML, patches the real count into the placeholder, hashes the
 * uncompressed bytes, and gzips them into a second temporary stream, which it also hashes.
 * WriteCompressed only works once a compressed stream exists. Dispose releases both temporary
 * streams.
 */
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Privobex.IO;

namespace Privobex.ProGet.Feeds.Rpm.Xml;

internal abstract class RpmIndexWriter : IDisposable
{
    protected const string RpmNS = "http://linux.duke.edu/metadata/rpm";
    /// <summary>
    /// Whitespace written after the root start tag leaves room for WritePackageCount to overwrite
    /// the count in place. Example: 1234 writes 1234"&gt; over 0"&gt; plus three padding
    /// characters.
    /// </summary>
    private const string Padding = 
"""
                
""";
    private readonly Stream uncompressedStream;
    private Stream? compressedStream;
    private bool completed;
    private bool disposed;
    private long packageCount;

    protected abstract string RootElementName { get; }
    protected abstract string DefaultNamespace { get; }

    protected RpmIndexWriter()
    {
        this.uncompressedStream = new TemporaryStream();

        this.XmlWriter = XmlWriter.Create(this.uncompressedStream, new XmlWriterSettings
        {
            CloseOutput = false,
            Encoding = PrivobexLib.UTF8Encoding,
            WriteEndDocumentOnClose = true,
            Indent = true,
            NewLineChars = "\n"
        });

        this.WriteRoot();
    }

    public byte[]? UncompressedSHA256 { get; private set; }
    public long UncompressedLength => this.uncompressedStream.Length;
    public byte[]? CompressedSHA256 { get; private set; }
    public long CompressedLength => this.compressedStream?.Length ?? 0;

    protected XmlWriter XmlWriter { get; }
    private static ReadOnlySpan<byte> PackagesAttribute => "packages=\""u8;

    public void WriteLocalPackage(ILocalRpmPackage package)
    {
        this.WritePackage(package);
        // Counted after writing; this total becomes the packages attribute value.
        this.packageCount++;
    }
    public void WriteRemotePackage(string name, PackageVersion<FullRpmVersion> version, string arch, byte[] compressedConnectorPackage)
    {
        this.WritePackage(name, version, arch, compressedConnectorPackage);
        this.packageCount++;
    }
    public bool ComputeHashes(byte[]? previousHash)
    {
        // Any call after the first returns false and does nothing.
        if (this.completed)
            return false;

        // Disposing writes the end of the document and flushes it. CloseOutput=false keeps the
        // underlying stream open for patching and hashing.
        this.XmlWriter.Dispose();
        this.completed = true;

        // The count is patched only after the writer is closed, so every byte has already reached
        // the stream.
        this.WritePackageCount();

        this.uncompressedStream.Position = 0;
        using var algo = HashFactory.GetSHA256();

        this.UncompressedSHA256 = algo.ComputeHash(this.uncompressedStream);
        if (this.UncompressedSHA256 != previousHash)
        {
            this.uncompressedStream.Position = 0;

            this.compressedStream = new TemporaryStream();
            using (var gzip = new GZipStream(this.compressedStream, CompressionLevel.Optimal, true))
            {
                this.uncompressedStream.CopyTo(gzip);
            }

            this.compressedStream.Position = 0;
            this.CompressedSHA256 = algo.ComputeHash(this.compressedStream);
            return true;
        }

        return false;
    }
    public void WriteCompressed(Stream stream)
    {
        if (this.compressedStream == null)
            throw new InvalidOperationException("Index has not been completed.");

        this.compressedStream.Position = 0;
        this.compressedStream.CopyTo(stream);
    }
    public void Dispose()
    {
        if (!this.disposed)
        {
            this.uncompressedStream.Dispose();
            this.compressedStream?.Dispose();
            this.disposed = true;
        }
    }

    protected abstract void WritePackage(ILocalRpmPackage package);
    protected abstract void WritePackage(string name, PackageVersion<FullRpmVersion> version, string arch, byte[] compressedConnectorPackage);

    /// <summary>
    /// Returns whole seconds since the Unix epoch, truncated toward zero, and ignores
    /// DateTime.Kind. Example: 00:01:30 on the epoch day gives "90".
    /// </summary>
    protected static string ConvertTime(DateTime t) => ((t.Ticks - DateTime.UnixEpoch.Ticks) / 10_000_000).ToString();

    private void WriteRoot()
    {
        this.XmlWriter.WriteStartDocument();

        this.XmlWriter.WriteStartElement(this.RootElementName, this.DefaultNamespace);
        this.XmlWriter.WriteAttributeString("xmlns", this.DefaultNamespace);
        // Declares the rpm prefix that the primary writer's format children use.
        this.XmlWriter.WriteAttributeString("xmlns", "rpm", null, RpmNS);
        this.XmlWriter.WriteAttributeString("packages", "0");
        this.XmlWriter.WriteWhitespace(Padding);
    }
    private void WritePackageCount()
    {
        var searcher = new StreamSearcher(PackagesAttribute.ToArray());

        this.uncompressedStream.Position = 0;
        // The first match is the root's placeholder, because the root is written before any
        // package content.
        var pos = searcher.FindNext(this.uncompressedStream);
        if (pos < 0)
            throw new InvalidOperationException("Could not find placeholder packages attribute.");

        Span<byte> buffer = stackalloc byte[18];
        // The 16-byte slice caps the count at 16 digits. A larger value throws.
        if (!Utf8Formatter.TryFormat(this.packageCount, buffer[0..16], out var length))
            throw new InvalidOperationException("Document contains too many packages.");

        // The closing quote and '>' are rewritten after the digits, so the start tag stays well
        // formed.
        buffer[length] = (byte)'"';
        buffer[length + 1] = (byte)'>';

        this.uncompressedStream.Write(buffer[0..(length + 2)]);
    }
}
